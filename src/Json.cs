using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ValriTro
{
    /// <summary>Small config.json helpers (atomic write, dictionary-based).</summary>
    internal static class Json
    {
        private static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        public static Dictionary<string, object> Load(string file)
        {
            try
            {
                if (File.Exists(file))
                    return S.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8)) ?? new Dictionary<string, object>();
            }
            catch { }
            return new Dictionary<string, object>();
        }

        public static void Save(string file, Dictionary<string, object> data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, S.Serialize(data), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        public static Dictionary<string, object> Parse(string text)
        {
            try { return S.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            return Convert.ToString(v);
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return null;
            return v as Dictionary<string, object>;
        }

        public static string Js(string s)
        {
            // JSON string literal usable inside JS
            return S.Serialize(s ?? "");
        }
    }
}
