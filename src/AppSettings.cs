/*
 * The settings the program keeps: the shop address, the device key, the sound switch and the
 * printer stations, stored as settings.json in the settings folder with the JavaScriptSerializer
 * that done.json uses. WriteAtomic is shared by every file the program writes there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace BelreVan
{
    public class AppSettings
    {
        public string ShopUrl { get; set; } = "";
        public string Key { get; set; } = "";
        public bool Sound { get; set; } = true;
        public List<Station> Stations { get; set; } = new List<Station>();

        // BelreVan under the user's application data, created when missing.
        public static string Folder
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelreVan");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        private static string FilePath { get { return Path.Combine(Folder, "settings.json"); } }

        public string DeviceKey() { return (Key ?? "").Trim(); }

        [ScriptIgnore]
        public bool Paired { get { return !string.IsNullOrWhiteSpace(ShopUrl) && DeviceKey() != ""; } }

        // The paper width of the station printing on this printer, 80 mm when none does.
        public int WidthOf(string printer)
        {
            var st = Stations.FirstOrDefault(s => s != null && string.Equals(s.Printer, printer, StringComparison.OrdinalIgnoreCase));
            return st != null ? st.Width : 80;
        }

        // A missing or unreadable file gives the defaults.
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch (Exception ex) { Log.Write("settings.json: " + ex.Message); }
            return new AppSettings();
        }

        public void Save()
        {
            WriteAtomic(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        // The text goes to a temporary file first, then takes the place of the old one, so a crash never leaves half a file.
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
