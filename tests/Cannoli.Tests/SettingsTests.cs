/*
 * Tests the static Settings over several providers. Each fact begins with Intialize, which
 * replaces the whole provider list, because Settings keeps state between facts. The facts cover
 * finding providers by name in any case, listing and removing them, and sending an unnamed Set to
 * the provider that already holds the name or else to the first. They also cover the overloads
 * that take a provider name, naming settings by property expression, and Load and Save across a
 * list where one provider fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cannoli.UniversalSettings;
using Cannoli.UniversalSettings.Interfaces;
using Xunit;

namespace Cannoli.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Read only through property expressions, which name the setting "Volume" after this
        /// property.
        /// </summary>
        public static int Volume { get; set; }

        /// <summary>
        /// The tests pass rooted temp paths, so each provider's file lands exactly at that path,
        /// whatever the company and product.
        /// </summary>
        private static XmlSettingsProvider XmlProvider(string i_Name, string i_FileName)
        {
            return new XmlSettingsProvider { Name = i_Name, Repository = new LocalRepository("Acme", "Demo", i_FileName) };
        }

        [Fact]
        public void ProvidersAreAddedFoundByNameInAnyCaseListedAndRemoved()
        {
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            XmlSettingsProvider saved = XmlProvider("xml", fileName);
            saved.Set("theme", "dark");
            saved.Save();

            // Written by one provider and read through another with the same file, named "Xml";
            // the Get right after Intialize expects Intialize to have loaded it.
            Settings.Intialize(XmlProvider("Xml", fileName));
            Assert.Equal("dark", Settings.Get<string>("theme"));
            MemorySettingsProvider memory = new MemorySettingsProvider { Name = "mem" };
            Settings.AddProvider(memory);
            Assert.Same(memory, Settings.GetProvider("MEM"));
            // Expected format: each provider's full type name and quoted name, then for XML a
            // colon and its file name, with every line ending in "\n".
            Assert.Equal(String.Format("{0} 'Xml':{1}\n{2} 'mem'\n", typeof(XmlSettingsProvider), fileName, typeof(MemorySettingsProvider)), Settings.ToString());

            // The duplicate check ignores case: "Mem" clashes with the "mem" already added.
            Exception duplicate = Assert.Throws<Exception>(() => Settings.AddProvider(new MemorySettingsProvider { Name = "Mem" }));
            Assert.Equal("A provider with the name (Mem) already exists!", duplicate.Message);
            // A list that holds two providers with the same name is refused by Intialize as well.
            Assert.Throws<Exception>(() => Settings.Intialize(new List<ISettingsProvider> { new MemorySettingsProvider { Name = "a" }, new MemorySettingsProvider { Name = "a" } }));

            Settings.RemoveProvider(memory);
            Assert.Null(Settings.GetProvider("mem"));
        }

        [Fact]
        public void SettingsGoToTheProviderHoldingThemElseToTheFirst()
        {
            MemorySettingsProvider first = new MemorySettingsProvider { Name = "first" };
            MemorySettingsProvider second = new MemorySettingsProvider { Name = "second" };
            Settings.Intialize(new List<ISettingsProvider> { first, second });
            // second already holds "theme", so Settings.Set("Theme") is expected to go there;
            // "Volume" is held by no provider and goes to first.
            second.Set("theme", "dark");

            Settings.Set("Theme", "light");
            Settings.Set("Volume", 4);
            Assert.Equal("light", second.Get<string>("theme"));
            Assert.Equal(4, first.Get<int>("volume"));
            Assert.Equal("light", Settings.Get<string>("Theme"));
            // A missing name gives default(int), 0, unless a default is passed, as with 9.
            Assert.Equal(0, Settings.Get<int>("missing"));
            Assert.Equal(9, Settings.Get("missing", 9));
            Assert.Same(second, Settings.FindSettingInProvider("theme"));
            first.Set("theme", "blue");
            // Once both hold "theme", every holder is listed, in the order they were registered.
            Assert.Equal(new List<ISettingsProvider> { first, second }, Settings.FindSettingInAllProviders("theme"));

            Settings.Remove("Volume");
            Assert.False(first.Contains("volume"));

            // After an empty list, both Get and Set throw with "No providers loaded".
            Settings.Intialize(new List<ISettingsProvider>());
            Assert.Equal("No providers loaded", Assert.Throws<Exception>(() => Settings.Get<string>("theme")).Message);
            Assert.Throws<Exception>(() => Settings.Set("theme", "x"));
        }

        [Fact]
        public void SettingsAreNamedByPropertyExpressions()
        {
            Settings.Intialize(new MemorySettingsProvider { Name = "mem" });
            Volume = 3;
            // Stores the property's current value, 3, under the name taken from the expression;
            // the next Set passes 8 explicitly.
            Settings.Set(() => Volume);
            Assert.Equal(3, Settings.Get(() => Volume, 0));
            Settings.Set(() => Volume, 8);
            Assert.Equal(8, Settings.Get<int>("volume"));
            Assert.Equal(8, Settings.Get("mem", () => Volume, 0));
        }

        [Fact]
        public void SettingsGoToANamedProvider()
        {
            MemorySettingsProvider second = new MemorySettingsProvider { Name = "second" };
            Settings.Intialize(new List<ISettingsProvider> { new MemorySettingsProvider { Name = "first" }, second });

            // "Second" matches the provider named "second" in any case, and only that provider
            // gets the value.
            Settings.Set("Second", "Theme", "dark");
            Assert.Equal("dark", second.Get<string>("theme"));
            Assert.Equal("dark", Settings.Get("second", "theme", "none"));
            Assert.False(Settings.GetProvider("first").Contains("theme"));
            Settings.Remove("second", "Theme");
            Assert.Equal("none", Settings.Get("second", "theme", "none"));

            // An unknown provider name throws for Get, Set and Remove alike.
            Exception unknown = Assert.Throws<Exception>(() => Settings.Get("third", "theme", "none"));
            Assert.Equal("Settings provider named:(third) not found in provider list", unknown.Message);
            Assert.Throws<Exception>(() => Settings.Set("third", "theme", "dark"));
            Assert.Throws<Exception>(() => Settings.Remove("third", "theme"));
        }

        [Fact]
        public void LoadAndSaveReachEveryProviderThenThrow()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string blocker = Path.Combine(folder, "file");
            // blocker is a file, so the bad provider's path runs through a file as if it were a
            // folder, and its save cannot write there.
            File.WriteAllText(blocker, "");
            XmlSettingsProvider good = XmlProvider("good", Path.Combine(folder, "Settings.xml"));
            Settings.Intialize(new List<ISettingsProvider> { XmlProvider("bad", Path.Combine(blocker, "Settings.xml")), good });
            good.Set("theme", "dark");

            // The bad provider comes first in the list; the test then expects the good provider's
            // file to exist, so Save is expected to reach it before the error surfaces.
            Assert.ThrowsAny<IOException>(() => Settings.Save());
            // A brand-new provider reads the good file, which shows the data reached disk rather
            // than staying in memory.
            Settings.Intialize(new List<ISettingsProvider> { XmlProvider("good", Path.Combine(folder, "Settings.xml")) });
            Settings.Load();
            Assert.Equal("dark", Settings.Get<string>("theme"));
        }
    }
}
