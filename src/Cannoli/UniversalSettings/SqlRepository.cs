/*
 * Holds the connection string and user token the SQL providers use to select one user's settings.
 */
using Cannoli.UniversalSettings.Interfaces;

namespace Cannoli.UniversalSettings
{
    public class SqlRepository :ISettingsRepository
    {
        public Scope Scope { get; set; }
        public string FileName { get; set; }
        public string ConnectionString { get; set; }
        public string UserToken { get; set; }
    }
}
