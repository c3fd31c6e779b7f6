/*
 * Contract for a named settings store backed by a repository, loaded and saved as a whole, with
 * typed values addressed by element name.
 */
namespace Cannoli.UniversalSettings.Interfaces
{
    public interface ISettingsProvider
    {
        string Name { get; set; }
        ISettingsRepository Repository { get; set; }

        void Load();
        void Save();

        T Get<T>(string i_ElementName, T i_Default = default(T));
        void Set<T>(string i_ElementName, T i_Value);

        bool Contains(string i_ElementName);
        bool Remove(string i_ElementName);
    }
}
