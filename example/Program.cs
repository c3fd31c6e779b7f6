/*
 * Writes sample settings of several kinds (text, number, enum, object) through the static
 * Settings, which holds an XML provider first and a named in-memory provider second, then saves
 * and reads the XML back through a new provider. The new provider shares the first one's
 * repository, so it opens the file that Save just wrote. The order matters: Intialize comes before
 * AddProvider and any Set, and Save comes before the reload. With a connection string argument, it
 * also registers a SQL provider and a cached SQL provider, writes one value to each by provider
 * name, saves, and reloads the cached value through a third provider.
 */
using System;
using Cannoli.UniversalSettings;

namespace Cannoli.Example
{
    public enum Theme
    {
        Light, Dark
    }

    public class Window
    {
        public string Title { get; set; }
        public int Width { get; set; }
    }

    public static class Program
    {
        // Usage: Example [SQL Server connection string]
        public static void Main(string[] i_Args)
        {
            XmlSettingsProvider xml = new XmlSettingsProvider { Name = "xml", Repository = new LocalRepository() };
            Settings.Intialize(xml);
            Settings.AddProvider(new MemorySettingsProvider { Name = "memory" });
            Settings.Set("Greeting", "hello");
            Settings.Set("Volume", 7);
            Settings.Set("Theme", Theme.Dark);
            Settings.Set("Window", new Window { Title = "Main", Width = 640 });
            Settings.Set("memory", "Session", "kept in memory");
            Settings.Save();
            Console.Write(Settings.ToString());

            // This provider is never added to Settings, so Load is what fills it, from the
            // repository the first provider saved to.
            XmlSettingsProvider reloaded = new XmlSettingsProvider { Name = "xml", Repository = xml.Repository };
            reloaded.Load();
            Window window = reloaded.Get<Window>("Window");
            Console.WriteLine("xml: {0}, {1}, {2}, {3} {4}", reloaded.Get<string>("Greeting"), reloaded.Get<int>("Volume"), reloaded.Get<Theme>("Theme"), window.Title, window.Width);
            Console.WriteLine("memory: {0}", Settings.Get("memory", "Session", ""));
            if (i_Args.Length == 0) return;

            // The cached provider gets its own user token, so its rows stay apart from the plain
            // SQL provider's rows in the same database.
            SqlWithCacheSettingsProvider cache = new SqlWithCacheSettingsProvider(new SqlRepository { ConnectionString = i_Args[0], UserToken = "example-cache" }) { Name = "sqlcache" };
            using (SqlSettingsProvider sql = new SqlSettingsProvider(new SqlRepository { ConnectionString = i_Args[0], UserToken = "example" }) { Name = "sql" })
            {
                Settings.AddProvider(sql);
                Settings.AddProvider(cache);
                Settings.Set("sql", "Greeting", "hello from SQL");
                Settings.Set("sqlcache", "Volume", 11);
                Settings.Save();
                Console.WriteLine("sql: {0}", Settings.Get("sql", "Greeting", ""));
            }
            // Same connection string and token as the cached provider, but no name and no
            // registration; the lowercase "volume" still finds the value saved as "Volume".
            SqlWithCacheSettingsProvider cacheReloaded = new SqlWithCacheSettingsProvider(new SqlRepository { ConnectionString = i_Args[0], UserToken = "example-cache" });
            cacheReloaded.Load();
            Console.WriteLine("sql with cache: {0}", cacheReloaded.Get<int>("volume"));
        }
    }
}
