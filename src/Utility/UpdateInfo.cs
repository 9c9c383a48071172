using System.Collections;
using System.Collections.Generic;
using System.Resources;

namespace PelraNex.Utility
{
    /// <summary>
    /// A bundled firmware package: a .NET resources file holding, for each set n, an NXP image
    /// and/or a flash image. An image is stored as its version ("NxpFW{n}.Version", a text such as
    /// "1.03.00") and its Intel HEX lines ("NxpFW{n}.Line0", "NxpFW{n}.Line1", ...); the flash
    /// image likewise under "FlashFW{n}". The properties hold what was read from the device.
    /// </summary>
    public class UpdateInfo
    {
        private const string Nxp = "NxpFW";
        private const string Flash = "FlashFW";
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>();

        public string ActDevFWVer { get; set; }
        public string ActFlashFWVer { get; set; }
        public int DevSameVer { get; set; }
        public int FlashSameVer { get; set; }

        public UpdateInfo(string path)
        {
            using (ResourceReader reader = new ResourceReader(path))
            {
                foreach (DictionaryEntry entry in reader)
                {
                    _entries[(string)entry.Key] = entry.Value as string;
                }
            }
        }

        public bool IsUpdateNxpFW(int n)
        {
            return _entries.ContainsKey(Nxp + n + ".Version");
        }

        public bool IsUpdateFlashFW(int n)
        {
            return _entries.ContainsKey(Flash + n + ".Version");
        }

        public string GetDevFWVer(int n)
        {
            return Get(Nxp + n + ".Version");
        }

        public string GetFlashFWVer(int n)
        {
            return Get(Flash + n + ".Version");
        }

        public uint GetDevFWLineNum(int n)
        {
            return LineNum(Nxp + n);
        }

        public uint GetFlashFWLineNum(int n)
        {
            return LineNum(Flash + n);
        }

        public string GetDevFWLine(int n, int i)
        {
            return Get(Nxp + n + ".Line" + i);
        }

        public string GetFlashFWLine(int n, int i)
        {
            return Get(Flash + n + ".Line" + i);
        }

        private string Get(string key)
        {
            string value;
            return _entries.TryGetValue(key, out value) ? value : null;
        }

        private uint LineNum(string image)
        {
            uint count = 0;
            while (_entries.ContainsKey(image + ".Line" + count))
            {
                count++;
            }
            return count;
        }
    }
}
