/*
 * Keeps one user's settings in a case-insensitive dictionary. Load replaces the dictionary with
 * every Settings row whose userIdentifier matches the repository's UserToken; Get, Set and
 * Contains touch only the dictionary, and Save writes it back. Save runs only after a Set has
 * marked the cache dirty, and then, inside one transaction, deletes all of that user's rows and
 * bulk-copies the whole cache in their place. A null UserToken is treated as the empty string both
 * when reading and when writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Cannoli.UniversalSettings.Helpers;
using Cannoli.UniversalSettings.Interfaces;

namespace Cannoli.UniversalSettings
{
    public class SqlWithCacheSettingsProvider : ISettingsProvider
    {
        /// <summary>
        /// Keys match ignoring case, so "Theme" and "theme" are one setting; table rows whose keys
        /// differ only in case make Add in Load throw ArgumentException.
        /// </summary>
        private readonly Dictionary<string, string> _cache=new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        private readonly SqlRepository _sqlRepository;
        /// <summary>
        /// Set raises this flag and a completed Save clears it.
        /// </summary>
        private bool _isDirty;

        public SqlWithCacheSettingsProvider(SqlRepository i_SqlRepository)
        {
            _sqlRepository = i_SqlRepository;
        }

        public string Name { get; set; }
        public ISettingsRepository Repository { get; set; }
        public void Load()
        {
            _cache.Clear();
            using (SqlConnection cn = new SqlConnection(_sqlRepository.ConnectionString))
            {
                cn.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Settings WHERE userIdentifier = @id", cn))
                {
                    cmd.Parameters.AddWithValue("@id", _sqlRepository.UserToken ?? "");
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            _cache.Add(reader["settingKey"].ToString(), reader["settingValue"].ToString());
                    }
                }
            }
        }

        public void Save()
        {
            // Nothing is written unless a Set has happened since the last successful Save.
            if (!_isDirty) return;
            
                DataTable dataTable = new DataTable();
            dataTable.Columns.Add(new DataColumn("settingKey", typeof(string)));
            dataTable.Columns.Add(new DataColumn("settingValue", typeof(string)));
            dataTable.Columns.Add(new DataColumn("userIdentifier", typeof(string)));
            foreach (KeyValuePair<string, string> keyValuePair in _cache)
            {
                dataTable.Rows.Add(new object[]
                {
                    keyValuePair.Key,
                    keyValuePair.Value,
                     _sqlRepository.UserToken ?? ""
                });
            }
            using (SqlConnection cn = new SqlConnection(_sqlRepository.ConnectionString))
            {
                cn.Open();
                using (SqlTransaction transaction = cn.BeginTransaction())
                {
                    using (SqlCommand cmd = new SqlCommand("DELETE FROM Settings WHERE userIdentifier = @id", cn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@id", _sqlRepository.UserToken ?? "");
                        cmd.ExecuteNonQuery();
                    }
                    // With no column mappings, SqlBulkCopy maps the three DataTable columns by
                    // position, so they must line up with the Settings table's column order.
                    using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, transaction))
                    {
                        sqlBulkCopy.BulkCopyTimeout = 600;
                        sqlBulkCopy.DestinationTableName = "Settings";
                        sqlBulkCopy.WriteToServer(dataTable);
                    }
                    // If the delete or the copy throws, disposing the uncommitted transaction
                    // rolls it back and _isDirty stays true, so a later Save retries with the full
                    // cache.
                    transaction.Commit();
                }
            }
            _isDirty = false;
        }

        public T Get<T>(string i_ElementName, T i_Default = default(T))
        {
            string val = (_cache.ContainsKey(i_ElementName))?_cache[i_ElementName]:null;
            if (val==null) return i_Default;
            return (T)TConverter.ChangeType(typeof(T), val);
        }




        public void Set<T>(string i_ElementName, T i_Value)
        {
            // Values are kept as ToString text and reach the database only when Save runs.
            _cache[i_ElementName] = i_Value.ToString();
            _isDirty=true;
        }

        public bool Contains(string i_ElementName)
        {
            string val = (_cache.ContainsKey(i_ElementName)) ? _cache[i_ElementName] : null;
            return val!=null;
        }

        public bool Remove(string i_ElementName)
        {
            throw new NotSupportedException("Removing settings is not supported by this provider");
        }
    }
}
