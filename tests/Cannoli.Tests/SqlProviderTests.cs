using System;
using System.IO;
using Cannoli.Stubs;
using Cannoli.UniversalSettings;
using Xunit;

// Settings is static: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cannoli.Tests
{
    public class SqlProviderTests
    {
        // One stand-in for the test run, its Settings table made from the schema that ships with the library
        private static readonly Lazy<string> _connectionString = new Lazy<string>(() => String.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=stand-in;Encrypt=false",
            SqlServerStandIn.Start(0, Path.Combine(AppContext.BaseDirectory, "UniversalSettings", "Settings.sql"))));

        private static SqlRepository Repository(string i_UserToken)
        {
            return new SqlRepository { ConnectionString = _connectionString.Value, UserToken = i_UserToken };
        }

        [Fact]
        public void SqlProviderInsertsThenUpdatesEachUsersRows()
        {
            // alice and bob use the same table with different user tokens; only alice is
            // registered with Settings, and bob is loaded by hand.
            using (SqlSettingsProvider alice = new SqlSettingsProvider(Repository("alice")) { Name = "sql" })
            using (SqlSettingsProvider bob = new SqlSettingsProvider(Repository("bob")))
            {
                Settings.Intialize(alice);
                bob.Load();
                Settings.Set("Volume", 3);
                // A second Set on the same name is expected to update alice's row rather than
                // insert another, and bob's write must not touch it.
                Settings.Set("Volume", 7);
                bob.Set("volume", 1);

                Assert.Equal(7, Settings.Get<int>("Volume"));
                Assert.Equal(1, bob.Get<int>("Volume"));
                Assert.True(alice.Contains("volume"));
                Assert.False(alice.Contains("missing"));
                Assert.Equal("none", Settings.Get("missing", "none"));
                // The plain SQL provider is expected to refuse Remove with NotSupportedException.
                Assert.Throws<NotSupportedException>(() => alice.Remove("volume"));
            }
        }

        [Fact]
        public void CacheProviderSavesWithBulkCopyAndLoadsInANewProvider()
        {
            Settings.Intialize(new SqlWithCacheSettingsProvider(Repository("carol")));
            Settings.Set("Theme", "light");
            Assert.Equal("light", Settings.Get<string>("Theme"));
            Settings.Save();

            // A new provider with the same token is expected to find "light" right after
            // Intialize, with no explicit Load.
            Settings.Intialize(new SqlWithCacheSettingsProvider(Repository("carol")));
            Assert.Equal("light", Settings.Get<string>("Theme"));
            Settings.Set("Theme", "dark");
            Settings.Save();

            SqlWithCacheSettingsProvider reloaded = new SqlWithCacheSettingsProvider(Repository("carol"));
            reloaded.Load();
            Assert.Equal("dark", reloaded.Get<string>("theme"));
            // "dave" never saved anything, so his provider finds no "theme".
            Assert.False(new SqlWithCacheSettingsProvider(Repository("dave")).Contains("theme"));

            // a failed bulk copy leaves the saved rows in place
            reloaded.Set("Theme", new string('x', 4001));
            Assert.ThrowsAny<Exception>(() => reloaded.Save());
            reloaded.Load();
            Assert.Equal("dark", reloaded.Get<string>("theme"));

            // without a user token the rows are saved and found under the empty one
            Settings.Intialize(new SqlWithCacheSettingsProvider(Repository(null)));
            Settings.Set("Theme", "plain");
            Settings.Save();
            Settings.Intialize(new SqlWithCacheSettingsProvider(Repository(null)));
            Assert.Equal("plain", Settings.Get<string>("Theme"));
        }
    }
}
