/*
 * Tests AppSettings saving and loading its JSON file, falling back to defaults on a broken file,
 * replacing files through WriteAtomic, how stations choose categories by food mode, and starting
 * the log afresh once it grows too large. Every test works on real files in AppSettings.Folder.
 * Each test that reads a file writes it first, so the results do not depend on the order xUnit
 * runs the tests in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelreVan.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadAgain()
        {
            // The key carries spaces, so the round trip also checks that DeviceKey comes back
            // trimmed, and that Paired reads true once a key is set.
            var s = new AppSettings { ShopUrl = "http://127.0.0.1:5000", Key = " abc ", Sound = false };
            s.Stations.Add(new Station { Name = "Bar", Printer = "P1", Width = 58, Food = "only", Categories = { "Drinks" } });
            s.Save();
            var back = AppSettings.Load();
            Assert.Equal("http://127.0.0.1:5000", back.ShopUrl);
            Assert.Equal("abc", back.DeviceKey());
            Assert.True(back.Paired);
            Assert.False(back.Sound);
            Assert.Equal("Drinks", back.Stations.Single().Categories.Single());
            // Width lookup by printer ignores case: "p1" finds the station whose printer is "P1"
            // and gets 58, while a printer no station names gets 80.
            Assert.Equal(58, back.WidthOf("p1"));
            Assert.Equal(80, back.WidthOf("other"));
        }

        [Fact]
        public void BrokenFileGivesDefaults()
        {
            // Invalid JSON is written straight into the settings file, so Load must recover and
            // return unpaired defaults with no stations.
            AppSettings.WriteAtomic(Path.Combine(AppSettings.Folder, "settings.json"), "{ not json");
            var s = AppSettings.Load();
            Assert.False(s.Paired);
            Assert.Empty(s.Stations);
        }

        [Fact]
        public void WriteAtomicReplacesFile()
        {
            string path = Path.Combine(AppSettings.Folder, "atomic.txt");
            AppSettings.WriteAtomic(path, "one");
            AppSettings.WriteAtomic(path, "two");
            Assert.Equal("two", File.ReadAllText(path));
            // Neither write may leave a path + ".tmp" file behind.
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void StationsTakeFoodByMode()
        {
            // " drinks " still matches "Drinks", so matching ignores case and surrounding spaces.
            // In the asserts, rest declines Drinks, which bar claims, and takes Pizza, all takes
            // both, and an unknown mode such as "odd" takes Drinks too.
            var bar = new Station { Food = "only", Categories = { " drinks " } };
            var kitchen = new Station { Food = "rest" };
            var all = new List<Station> { bar, kitchen, new Station { Food = "all" } };
            Assert.True(bar.TakesCategory("Drinks", all));
            Assert.False(bar.TakesCategory("Pizza", all));
            Assert.False(kitchen.TakesCategory("Drinks", all));
            Assert.True(kitchen.TakesCategory("Pizza", all));
            Assert.True(all[2].TakesCategory("Drinks", all));
            Assert.True(new Station { Food = "odd" }.TakesCategory("Drinks", all));
        }

        [Fact]
        public void LogStartsAfreshPastOneMegabyte()
        {
            string path = Path.Combine(AppSettings.Folder, "desktop.log");
            // 1048577 is one byte over 1048576, so the next Write must start the file over and not
            // append.
            File.WriteAllText(path, new string('x', 1048577));
            Log.Write("fresh");
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("xxx", text);
            Assert.Contains("fresh", text);
        }
    }
}
