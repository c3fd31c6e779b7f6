/*
 * xUnit facts that check single providers and helpers apart from the static Settings. They cover
 * case-insensitive typed get, set and remove in the memory provider, and an XML round trip through
 * a LocalRepository file into a second provider. They also check how LocalRepository builds its
 * path for each scope, and TConverter conversions including a registered custom TypeConverter.
 * Color, Window, Size and SizeConverter are fixtures; Size and SizeConverter form a pair, with
 * Size.ToString writing "3x4" and the converter reading it back.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Cannoli.UniversalSettings;
using Cannoli.UniversalSettings.Helpers;
using Cannoli.UniversalSettings.Interfaces;
using Xunit;

namespace Cannoli.Tests
{
    public enum Color
    {
        Red, Green
    }

    public class Window
    {
        public string Title { get; set; }
        public int Width { get; set; }
    }

    public struct Size
    {
        public int Width;
        public int Height;

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }

    public class SizeConverter : TypeConverter
    {
        /// <summary>
        /// Reverses Size.ToString: "3x4" splits on 'x' into Width 3 and Height 4. A value that is
        /// not a string of two integers joined by 'x' throws, either at the cast or in int.Parse.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext i_Context, CultureInfo i_Culture, object i_Value)
        {
            string[] parts = ((string)i_Value).Split('x');
            return new Size { Width = int.Parse(parts[0]), Height = int.Parse(parts[1]) };
        }
    }

    public class ProviderTests
    {
        [Fact]
        public void MemoryProviderKeepsTypedSettingsByNameInAnyCase()
        {
            MemorySettingsProvider provider = new MemorySettingsProvider();
            provider.Set("Theme", "dark");
            provider.Set("VOLUME", 7);
            provider.Set("color", Color.Green);

            Assert.Equal("dark", provider.Get<string>("theme"));
            Assert.Equal(7, provider.Get<int>("Volume"));
            Assert.Equal(Color.Green, provider.Get<Color>("Color"));
            // The name was never set, so the default given, 5, comes back.
            Assert.Equal(5, provider.Get("missing", 5));
            Assert.True(provider.Contains("THEME"));
            provider.Remove("Theme");
            Assert.False(provider.Contains("theme"));
        }

        [Fact]
        public void XmlProviderSavesAndReadsBackInANewProvider()
        {
            // A fresh GUID folder under the temp path gives each run its own file, so settings
            // from earlier runs cannot leak into the reload.
            LocalRepository repository = new LocalRepository("Acme", "Demo", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Settings.xml"));
            XmlSettingsProvider provider = new XmlSettingsProvider { Repository = repository };
            provider.Set("Theme", "dark");
            provider.Set("Volume", 7);
            provider.Set("Color", Color.Green);
            provider.Set("Window", new Window { Title = "first", Width = 1 });
            // The second Set on the same name replaces the first; the reload expects only the
            // second object, and "café" checks that non-ASCII text survives the file.
            provider.Set("Window", new Window { Title = "main café", Width = 640 });
            provider.Save();

            XmlSettingsProvider reloaded = new XmlSettingsProvider { Repository = repository };
            reloaded.Load();
            Assert.Equal("dark", reloaded.Get<string>("theme"));
            Assert.Equal(7, reloaded.Get<int>("volume"));
            Assert.Equal(Color.Green, reloaded.Get<Color>("color"));
            Window window = reloaded.Get<Window>("window");
            Assert.Equal("main café", window.Title);
            Assert.Equal(640, window.Width);

            // a stored object that does not read back gives the default and keeps its element
            File.WriteAllText(repository.FileName, "<config><window><Width>wide</Width></window></config>");
            reloaded.Load();
            Assert.Null(reloaded.Get<Window>("window"));
            Assert.True(reloaded.Contains("window"));
        }

        [Fact]
        public void LocalRepositoryPlacesTheFileUnderItsScopesFolder()
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string machine = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            LocalRepository fromAssembly = new LocalRepository("Beta");
            // With only a name given, the path is LocalApplicationData, then the assembly name,
            // then the assembly name and the name joined by a space, then Settings.xml; the scope
            // is User.
            Assert.Equal(Path.Combine(user, "Cannoli.Tests", "Cannoli.Tests Beta", "Settings.xml"), fromAssembly.FileName);
            Assert.Equal(Scope.User, fromAssembly.Scope);
            Assert.Equal(Path.Combine(user, "Cannoli.Tests", "Gamma Beta", "Settings.xml"), new LocalRepository(typeof(ProviderTests).Assembly, "Gamma", "Beta").FileName);
            LocalRepository onMachine = new LocalRepository("Acme", "Demo", "Demo.xml", Scope.Machine);
            Assert.Equal(Path.Combine(machine, "Acme", "Demo", "Demo.xml"), onMachine.FileName);
            Assert.Equal(Scope.Machine, onMachine.Scope);
            string rooted = Path.Combine(Path.GetTempPath(), "Demo.xml");
            // A rooted file name is expected to be used as is, ignoring the company, product and
            // scope folders.
            Assert.Equal(rooted, new LocalRepository("Acme", "Demo", rooted, Scope.Machine).FileName);
            Assert.Equal("ProductName cannot be null or empty", Assert.Throws<Exception>(() => new LocalRepository("Acme", "", "Demo.xml")).Message);
        }

        [Fact]
        public void TConverterChangesTypesAndReadsRegisteredTypes()
        {
            Assert.Equal(42, TConverter.ChangeType<int>("42"));
            // The non-generic overload returns object, so the boxed decimal 2.5 is what gets
            // compared.
            Assert.Equal(2.5m, TConverter.ChangeType(typeof(decimal), "2.5"));
            // SafeString turns null into an empty string and also works as an extension method, as
            // 7.SafeString() shows.
            Assert.Equal(string.Empty, TConverter.SafeString(null));
            Assert.Equal("7", 7.SafeString());

            // Registered before the provider is used, so that conversion of Size values can go
            // through SizeConverter; the test expects Height 4 back from the 3x4 value.
            TConverter.RegisterTypeConverter<Size, SizeConverter>();
            MemorySettingsProvider provider = new MemorySettingsProvider();
            provider.Set("size", new Size { Width = 3, Height = 4 });
            Assert.Equal(4, provider.Get<Size>("size").Height);
        }
    }
}
