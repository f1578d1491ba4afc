// Stand-in runtime for Mono.Android's resources (not Android API): ids from the app's generated Resource class, files and values from its embedded Resources/*.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.StandIn
{
    internal static class ResourceTable
    {
        static readonly Dictionary<string, string> refKinds = new Dictionary<string, string>
        {
            { "layout", "Layout" }, { "id", "Id" }, { "drawable", "Drawable" }, { "mipmap", "Mipmap" }, { "anim", "Animation" }, { "animator", "Animator" },
            { "raw", "Raw" }, { "xml", "Xml" }, { "font", "Font" }, { "menu", "Menu" }, { "color", "Color" }, { "string", "String" }, { "style", "Style" },
            { "dimen", "Dimension" }, { "array", "Array" }, { "bool", "Boolean" }, { "integer", "Integer" }, { "plurals", "Plurals" }
        };
        static readonly Dictionary<string, int> framework = new Dictionary<string, int>
        {
            { "Id/content", Android.Resource.Id.Content }, { "Id/message", Android.Resource.Id.Message }, { "Id/button1", Android.Resource.Id.Button1 },
            { "Id/button2", Android.Resource.Id.Button2 }, { "Id/button3", Android.Resource.Id.Button3 }, { "Id/custom", Android.Resource.Id.Custom },
            { "Id/alertTitle", Android.App.AlertController.AlertTitleId }, { "Id/datePicker", Android.App.DatePickerDialog.DatePickerId }, { "Color/black", Android.Resource.Color.Black }, { "Color/transparent", Android.Resource.Color.Transparent },
            { "Color/background_dark", Android.Resource.Color.BackgroundDark }, { "Color/holo_red_dark", Android.Resource.Color.HoloRedDark }, { "Drawable/star_big_on", Android.Resource.Drawable.StarBigOn }
        };
        static readonly Dictionary<int, string> frameworkColors = new Dictionary<int, string> { { Android.Resource.Color.Black, "#FF000000" }, { Android.Resource.Color.Transparent, "#00000000" }, { Android.Resource.Color.BackgroundDark, "#FF000000" }, { Android.Resource.Color.HoloRedDark, "#FFCC0000" } };

        static Assembly app;
        static readonly Dictionary<string, Dictionary<string, int>> byKind = new Dictionary<string, Dictionary<string, int>>();
        static readonly Dictionary<int, (string Kind, string Name)> byId = new Dictionary<int, (string, string)>();
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();
        static readonly Dictionary<string, string[]> arrays = new Dictionary<string, string[]>();
        static readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Assembly App => app;

        public static void Load(Assembly assembly)
        {
            app = assembly;
            var res = assembly.GetTypes().Where(t => t.Name == "Resource" && t.GetNestedTypes().Length > 0)
                .OrderBy(t => t.Namespace == assembly.GetName().Name ? 0 : 1).FirstOrDefault();
            if (res != null)
                foreach (var nested in res.GetNestedTypes())
                {
                    var map = byKind[nested.Name] = new Dictionary<string, int>();
                    foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                    {
                        var v = (int)f.GetValue(null);
                        map[f.Name] = v;
                        byId[v] = (nested.Name, f.Name);
                    }
                }
            foreach (var n in assembly.GetManifestResourceNames()) files[n.Replace('\\', '/')] = n;
            // Only files directly under values/ are read, so qualified folders such as values-land
            // are never consulted, unlike Android, which picks the folder that matches the device
            // configuration.
            foreach (var n in files.Keys.Where(k => k.StartsWith("values/")).ToList()) LoadValues(n);
        }

        static void LoadValues(string file)
        {
            XDocument doc;
            try { doc = XDocument.Load(app.GetManifestResourceStream(files[file])); } catch (Exception) { return; }
            foreach (var e in doc.Root.Elements())
            {
                var name = (string)e.Attribute("name");
                if (name == null) continue;
                var tag = e.Name.LocalName == "item" ? (string)e.Attribute("type") ?? "" : e.Name.LocalName;
                name = name.Replace('.', '_').Replace('-', '_');
                if (tag.EndsWith("array")) arrays["Array/" + name] = e.Elements("item").Select(i => Unescape(i.Value)).ToArray();
                else if (refKinds.TryGetValue(tag, out var kind)) values[kind + "/" + name] = tag == "string" ? Unescape(e.Value) : e.Value.Trim();
            }
        }

        static string Unescape(string s)
        {
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\t", "\t").Replace("\\@", "@");
        }

        public static int Id(string kind, string name)
        {
            name = name.Replace('.', '_').Replace('-', '_');
            return byKind.TryGetValue(kind, out var m) && m.TryGetValue(name, out var v) ? v : 0;
        }
        public static string Name(int id) => byId.TryGetValue(id, out var k) ? k.Name : framework.FirstOrDefault(f => f.Value == id).Key?.Split('/')[1];
        public static string Kind(int id) => byId.TryGetValue(id, out var k) ? k.Kind : framework.FirstOrDefault(f => f.Value == id).Key?.Split('/')[0];
        public static IEnumerable<KeyValuePair<string, int>> All(string kind) => byKind.TryGetValue(kind, out var m) ? m : Enumerable.Empty<KeyValuePair<string, int>>();

        // "@+id/x", "@id/x", "@drawable/x", "@android:id/x" -> id; anything else -> 0.
        public static int Resolve(string reference)
        {
            if (string.IsNullOrEmpty(reference) || reference[0] != '@') return 0;
            var r = reference.Substring(1).TrimStart('+');
            bool android = r.StartsWith("android:");
            if (android) r = r.Substring(8);
            var slash = r.IndexOf('/');
            if (slash < 0 || !refKinds.TryGetValue(r.Substring(0, slash), out var kind)) return 0;
            var name = r.Substring(slash + 1);
            if (android) return framework.TryGetValue(kind + "/" + name, out var f) ? f : 0;
            return Id(kind, name);
        }

        public static int GetIdentifier(string name, string defType, string defPackage)
        {
            if (name.Contains("/")) { var parts = name.Split('/'); defType = parts[0].Split(':').Last(); name = parts[1]; }
            if (!refKinds.TryGetValue(defType ?? "", out var kind)) return 0;
            if (defPackage == "android") return framework.TryGetValue(kind + "/" + name, out var f) ? f : 0;
            return Id(kind, name);
        }

        static string Value(string kind, string name, int depth = 0)
        {
            if (!values.TryGetValue(kind + "/" + name, out var v)) return null;
            if (depth < 8 && v.StartsWith("@") && !v.StartsWith("@android:"))
            {
                var r = v.Substring(1).Split('/');
                if (r.Length == 2 && refKinds.TryGetValue(r[0], out var k)) return Value(k, r[1], depth + 1);
            }
            return v;
        }

        public static string GetValue(int id) => byId.TryGetValue(id, out var k) ? Value(k.Kind, k.Name) : null;
        /// <summary>
        /// An id that is not a known string gives null here, and an unknown id gives an empty array
        /// from GetStringArray and opaque black from GetColor, where Android's Resources throws
        /// NotFoundException.
        /// </summary>
        public static string GetString(int id) => byId.TryGetValue(id, out var k) && k.Kind == "String" ? Value("String", k.Name) ?? "" : null;
        public static string[] GetStringArray(int id) => byId.TryGetValue(id, out var k) && arrays.TryGetValue("Array/" + k.Name, out var a) ? a : new string[0];

        public static string ResolveText(string text)
        {
            if (text != null && text.StartsWith("@string/")) return Value("String", text.Substring(8)) ?? "";
            return text == null ? null : Unescape(text);
        }

        public static int GetColor(int id)
        {
            string v = frameworkColors.TryGetValue(id, out var fc) ? fc : GetValue(id);
            return ParseColor(v);
        }
        public static int ParseColor(string v)
        {
            if (string.IsNullOrEmpty(v) || v[0] != '#') return unchecked((int)0xFF000000);
            var hex = v.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6) hex = "FF" + hex;
            return uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u) ? unchecked((int)u) : unchecked((int)0xFF000000);
        }

        public static float GetDimension(int id, Android.Util.DisplayMetrics m) => Dimension(GetValue(id), m);
        public static float Dimension(string v, Android.Util.DisplayMetrics m)
        {
            if (string.IsNullOrEmpty(v)) return 0;
            if (v.StartsWith("@dimen/")) return Dimension(Value("Dimension", v.Substring(7)), m);
            var num = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            if (!float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return 0;
            var unit = v.Substring(num.Length);
            // Units other than dp, dip and sp, such as pt, in and mm, come back as plain numbers
            // here, whereas Android converts them using the display's xdpi.
            return unit == "dp" || unit == "dip" ? f * m.Density : unit == "sp" ? f * m.ScaledDensity : f;
        }

        static string FindFile(string folder, string name)
        {
            var exact = folder + "/" + name + ".xml";
            if (files.TryGetValue(exact, out var n)) return n;
            // Without an exact match, any folder whose name starts with the given one, such as
            // layout-land, may supply the file, and the shortest path wins, instead of a choice by
            // device configuration.
            return files.Where(kv => kv.Key.StartsWith(folder) && kv.Key.IndexOf('/') > 0 && Path.GetFileNameWithoutExtension(kv.Key).Replace('.', '_').Replace('-', '_') == name)
                .OrderBy(kv => kv.Key.Length).Select(kv => kv.Value).FirstOrDefault();
        }

        public static XDocument LayoutXml(int id)
        {
            if (!byId.TryGetValue(id, out var k) || k.Kind != "Layout") return null;
            var file = FindFile("layout", k.Name);
            if (file == null) return null;
            using (var s = app.GetManifestResourceStream(file)) return XDocument.Load(s);
        }

        public static string DrawableRoot(int id)
        {
            if (!byId.TryGetValue(id, out var k) || (k.Kind != "Drawable" && k.Kind != "Mipmap")) return null;
            var file = FindFile(k.Kind == "Drawable" ? "drawable" : "mipmap", k.Name);
            if (file == null) return null;
            try { using (var s = app.GetManifestResourceStream(file)) return XDocument.Load(s).Root.Name.LocalName; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Every raw id, known or not, gives an empty stream, assets open as null and list as
        /// empty, while Android returns the real contents and throws for a missing resource or
        /// asset.
        /// </summary>
        public static Stream OpenRaw(int id) => new MemoryStream();
        public static Stream OpenAsset(string fileName) => null;
        public static string[] ListAssets(string path) => new string[0];
    }
}
