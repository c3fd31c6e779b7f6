/*
 * Reads and writes settings directly in a Settings table over one SqlConnection, which Load opens
 * and Dispose closes, so Load must run before any Get, Set or Contains. Every query matches both
 * the key and the repository's UserToken. Save does nothing because each Set is written at once.
 */
using System;
using System.Data.SqlClient;
using Cannoli.UniversalSettings.Helpers;
using Cannoli.UniversalSettings.Interfaces;

namespace Cannoli.UniversalSettings
{
    public class SqlSettingsProvider : ISettingsProvider, IDisposable
    {
        private readonly SqlRepository _sqlRepository;
        private readonly SqlConnection _db;

        public SqlSettingsProvider(SqlRepository i_SqlRepository)
        {
            _sqlRepository = i_SqlRepository;
            _db = new SqlConnection(i_SqlRepository.ConnectionString);
        }

        public string Name { get; set; }
        public ISettingsRepository Repository { get; set; }
        public void Load()
        {
            // A second Load on the already open connection makes SqlConnection.Open throw
            // InvalidOperationException.
            _db.Open();
        }

        public void Save()
        {
        }

        public void Dispose()
        {
            _db.Dispose();
        }


        public T Get<T>(string i_ElementName, T i_Default = default(T))
        {
            SqlCommand cmd = new SqlCommand("SELECT settingValue from Settings WHERE settingKey = @key AND userIdentifier = @id", _db);
            cmd.Parameters.AddWithValue("@key", i_ElementName);
            cmd.Parameters.AddWithValue("@id", _sqlRepository.UserToken);
            object obj = cmd.ExecuteScalar();
            // ExecuteScalar returns null when no row matches, so a missing key yields i_Default; a
            // found value is converted through TConverter.ChangeType.
            if (obj == null) return i_Default;
            return (T)TConverter.ChangeType(typeof(T), obj);
        }



        public void Set<T>(string i_ElementName, T i_Value)
        {
            SqlCommand exists = new SqlCommand("SELECT count(*) from Settings WHERE settingKey = @key AND userIdentifier = @id", _db);
            exists.Parameters.AddWithValue("@key", i_ElementName);
            exists.Parameters.AddWithValue("@id", _sqlRepository.UserToken);


            // A count above zero means the row exists and is updated; otherwise a new row is
            // inserted, so repeated Set calls for one key update the same row.
            SqlCommand cmd = (int)exists.ExecuteScalar() > 0 ? new SqlCommand("UPDATE Settings SET settingValue = @value WHERE settingKey = @key AND userIdentifier = @id", _db) : new SqlCommand("INSERT into Settings (settingKey, settingValue, userIdentifier) VALUES (@key, @value, @id)", _db);
            cmd.Parameters.AddWithValue("@key", i_ElementName);
            // The value is stored as its ToString text, so Get must be able to convert that text
            // back to T.
            cmd.Parameters.AddWithValue("@value", i_Value.ToString());
            cmd.Parameters.AddWithValue("@id", _sqlRepository.UserToken);
            cmd.ExecuteScalar();
        }

        public bool Contains(string i_ElementName)
        {
            SqlCommand cmd = new SqlCommand("SELECT settingValue from Settings WHERE settingKey = @key AND userIdentifier = @id", _db);
            cmd.Parameters.AddWithValue("@key", i_ElementName);
            cmd.Parameters.AddWithValue("@id", _sqlRepository.UserToken);
            // Uses the same query as Get, so a key counts as present when at least one matching
            // row exists.
            return cmd.ExecuteScalar()!=null;
        }

        public bool Remove(string i_ElementName)
        {
            throw new NotSupportedException("Removing settings is not supported by this provider");
        }
    }
}
