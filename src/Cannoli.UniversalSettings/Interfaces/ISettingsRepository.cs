/*
 * Describes settings storage: a file name and a family, machine or user scope.
 */
namespace Cannoli.UniversalSettings.Interfaces
{
    public enum Scope
    {
        Family, Machine, User
    }

    public interface ISettingsRepository
    {
        Scope Scope { get; set; }
        string FileName { get; set; }
    }
}
