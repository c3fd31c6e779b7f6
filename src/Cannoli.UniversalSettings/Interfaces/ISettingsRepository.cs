namespace Cannoli.UniversalSettings.Interfaces
{
    #region


    #endregion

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
