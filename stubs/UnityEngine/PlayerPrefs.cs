// Stands in for the engine's PlayerPrefs: float and string settings kept in a file under Application.persistentDataPath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        // Each key holds either a float or a string; setting one kind replaces the other.
        static Dictionary<string, object> values;
        static bool dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetFloat(string key, float value) { Values[key] = value; dirty = true; }
        public static void SetString(string key, string value) { Values[key] = value ?? ""; dirty = true; }

        public static void Save()
        {
            // One line per key: kind (f or s), escaped key, tab, then the float or the escaped string.
            var sb = new StringBuilder();
            foreach (var pair in Values)
                sb.Append(pair.Value is float ? 'f' : 's').Append(Escape(pair.Key)).Append('\t')
                  .Append(pair.Value is float f ? f.ToString(CultureInfo.InvariantCulture) : Escape((string)pair.Value)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, sb.ToString());
            File.Move(temp, FilePath, true);
            dirty = false;
        }

        /// <summary>Writes unsaved changes; the host calls it when the application quits.</summary>
        internal static void Flush()
        {
            if (dirty) Save();
        }

        /// <summary>Drops what is in memory; the next use reads the file again.</summary>
        internal static void ResetState()
        {
            values = null;
            dirty = false;
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab < 1) continue;
                        string key = Unescape(line.Substring(1, tab - 1)), value = line.Substring(tab + 1);
                        if (line[0] == 'f') values[key] = float.Parse(value, CultureInfo.InvariantCulture);
                        else values[key] = Unescape(value);
                    }
                return values;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    c = s[++i];
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
