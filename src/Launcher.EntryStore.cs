/*
 * Loads, validates and saves a JSON list of folder entries, along with their names, groups and a
 * category list. Key turns a path into a rooted, normalized key. Validate uses that key to reject
 * null and duplicate entries and to fill in default names and groups. Categories merges the
 * explicit category names with the groups the entries use. ReadConfig hashes the raw bytes into a
 * stamp before parsing. Save validates the entries, writes them to a temporary file, re-reads that
 * file through Read, and only then swaps it over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace FolderLaunch {
    class Entry { public string name { get; set; } public string path { get; set; } public string group { get; set; } }
    class Config {
        public string title { get; set; }
        public List<Entry> folders { get; set; }
        public List<string> categories { get; set; }
    }
    static class Store {
        /// <summary>
        /// Trims spaces and quotes, then expands environment variables. Empty, relative and
        /// drive-relative paths are rejected, and so is a rooted path with no drive, such as "\x".
        /// UNC paths pass. GetFullPath then resolves the remaining path, so "C:\Data\..\Work\"
        /// becomes "C:\Work".
        /// </summary>
        public static string Key(string p) {
            p = Environment.ExpandEnvironmentVariables((p ?? "").Trim().Trim('"'));
            bool unc = p.StartsWith("\\\\");
            // The second clause catches "C:" and "C:x", which are rooted but relative to the
            // drive's current directory.
            if(p.Length == 0 || !Path.IsPathRooted(p) ||
               p[0] == '\\' && !unc || p.Length >= 2 && p[1] == ':' && (p.Length < 3 || p[2] != '\\' && p[2] != '/'))
                throw new ArgumentException("请输入绝对文件夹路径");
            p = Path.GetFullPath(p);
            var root = Path.GetPathRoot(p);
            // A root is returned untouched, so "C:\" keeps its separator, because "C:" alone would
            // be drive-relative.
            if(p.Length <= root.Length) return root;
            return p.TrimEnd('\\', '/');
        }
        /// <summary>
        /// Keys are compared ignoring case, so "C:\A" and "c:\a\" are duplicates. Any bad entry
        /// fails the whole list. The trimmed original path is stored, not the key, so environment
        /// variables stay unexpanded.
        /// </summary>
        public static List<Entry> Validate(IEnumerable<Entry> source) {
            var output = new List<Entry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var e in source) {
                if(e == null) throw new InvalidDataException("清单包含空条目");
                var k = Key(e.path);
                if(!seen.Add(k)) throw new InvalidDataException("重复路径：" + k);
                var name = (e.name ?? "").Trim();
                // The name defaults to the key's last folder. A drive root has no file name, so
                // the next line falls back to the whole key.
                if(name.Length == 0) name = Path.GetFileName(k.TrimEnd('\\'));
                if(name.Length == 0) name = k;
                var group = (e.group ?? "").Trim();
                if(group.Length == 0) group = "其他";
                output.Add(new Entry { name = name, path = e.path.Trim(), group = group });
            }
            return output;
        }
        public static string CategoryName(string n) {
            n = (n ?? "").Trim();
            if(n.Length == 0 || n.Length > 12 || n == "全部分组" || n.Any(char.IsControl))
                throw new InvalidDataException("请输入有效分类名称（1–12字）");
            return n;
        }
        /// <summary>
        /// Explicit names keep their order and come first, followed by entry groups. Duplicates are
        /// removed with case-sensitive comparison, and the names themselves are not trimmed or
        /// checked here.
        /// </summary>
        public static List<string> Categories(IEnumerable<string> names, IEnumerable<Entry> entries) {
            var output = new List<string>();
            foreach(var n in (names ?? Enumerable.Empty<string>()).Concat(entries.Select(x => x.group)))
                if(!output.Contains(n)) output.Add(n);
            if(output.Count == 0) output.Add("其他");
            return output;
        }
        public static Config ReadConfig(string file) { string ignored; return ReadConfig(file, out ignored); }
        /// <summary>
        /// A missing file gives an empty config, an empty stamp and the default group. The stamp is
        /// a Base64 SHA-256 of the exact bytes read, taken before the byte-order mark is stripped.
        /// </summary>
        public static Config ReadConfig(string file, out string stamp) {
            stamp = "";
            if(!File.Exists(file)) return new Config { folders = new List<Entry>(), categories = new List<string> { "其他" } };
            byte[] bytes = File.ReadAllBytes(file);
            using(var hash = SHA256.Create()) stamp = Convert.ToBase64String(hash.ComputeHash(bytes));
            string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
            var config = new JavaScriptSerializer().Deserialize<Config>(text);
            if(config == null || config.folders == null) throw new InvalidDataException("配置缺少 folders 字段");
            config.folders = Validate(config.folders);
            config.categories = Categories(config.categories, config.folders);
            return config;
        }
        public static List<Entry> Read(string file) { return ReadConfig(file).folders; }
        /// <summary>
        /// If validation or the re-read of the temporary file throws, the target is left untouched,
        /// and the finally block removes the leftover temporary file.
        /// </summary>
        public static void Save(string file, List<Entry> items, List<string> categories = null) {
            items = Validate(items);
            string json = new JavaScriptSerializer().Serialize(new Config { title = "一键文件夹", folders = items, categories = Categories(categories, items) });
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The GUID suffix together with CreateNew guarantees a fresh file. An existing target
            // is replaced with its previous content kept in ".bak".
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using(var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                Read(temp);
                if(File.Exists(file)) File.Replace(temp, file, file + ".bak", true);
                else File.Move(temp, file);
            }
            finally { if(File.Exists(temp)) File.Delete(temp); }
        }
    }
}
