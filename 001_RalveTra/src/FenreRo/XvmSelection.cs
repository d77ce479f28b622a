/*
 * Decides whether the add-on may switch off the rival display mod's overlapping panels, and plans
 * the file writes that do or undo it. Inspect finds the mod's packages and hashes them. Only for a
 * single known package with its expected digest does it walk the config tree from xvm.xc and build
 * patched copies of five section files. Package and config hashes together form the probe key, so
 * a stored choice stops matching once anything changes. Apply checks the choice against that key,
 * then queues patched files with a base64 backup of the originals or hands off to Restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FenreRo
{
    internal static class XvmSelection
    {
        /// <summary>
        /// Marks the entries in the choices dictionary that belong to this selection; the full key
        /// is this prefix plus a SHA-256 over the probe facts.
        /// </summary>
        internal const string Prefix = "xvm-display|";
        /// <summary>
        /// Root-relative JSON list of Change records, one per patched file.
        /// </summary>
        internal const string Backup = "mods\\configs\\valtaren-index\\xvm-display-backup.json";
        /// <summary>
        /// Root-relative config folder; Files and Patched keys start with it and use backslashes.
        /// </summary>
        private const string Config = "res_mods\\configs\\xvm\\";
        /// <summary>
        /// No BOM is written and invalid bytes throw, so a malformed config makes Read fail with an
        /// ArgumentException subclass that Inspect catches.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly string[] Surfaces = {
            "show_team_panel", "show_tab", "show_markers", "show_loading"
        };
        /// <summary>
        /// Package file names, matched case-insensitively, with the SHA-256 each must have before
        /// patching is offered.
        /// </summary>
        private static readonly Dictionary<string, string> Known =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "com.modxvm.xvm_14.0.0.0020.wotmod", "6dd56de085b84e5c06e117f3b06acdc0c88069621eab8885d2ebd14347183538" },
            { "com.modxvm.xvm_14.0.0.0021.wotmod", "4c5f0324cbf44e63216c5bea2d0c89b21143ea3a4e022e5fcd4b2ad486ff8478" }
        };
        /// <summary>
        /// Top-level keys of the entry file; each must be a single reference into a separate file
        /// holding an object of the same name.
        /// </summary>
        private static readonly string[] Sections = { "playersPanel", "markers", "battleLoading", "battleLoadingTips", "statisticForm" };
        /// <summary>
        /// Splits the relaxed-JSON config into comments, quoted strings, ${...} references,
        /// punctuation and bare runs such as numbers; whitespace and U+FEFF match nothing and are
        /// skipped.
        /// </summary>
        private static readonly Regex Token = new Regex(
            "//[^\\r\\n]*|/\\*[\\s\\S]*?\\*/|\"(?:\\\\.|[^\"\\\\])*\"|\\$\\{[^{}\\r\\n]*\\}|[{}\\[\\]:,]|[^\\s\\uFEFF{}\\[\\]:,\"/]+",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts a whole reference token ${"path.xc":"name"}, capturing the path and either a dot
        /// or a key name.
        /// </summary>
        private static readonly Regex Link = new Regex(
            "^\\$\\{\\s*\"([A-Za-z0-9_@./-]+\\.xc)\"\\s*:\\s*\"(\\.|[A-Za-z][A-Za-z0-9]*)\"\\s*\\}$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Drops comment tokens; each Match keeps its Index into the original text for later
        /// splicing.
        /// </summary>
        private static List<Match> Tokens(string source)
        {
            return Token.Matches(source).Cast<Match>()
                .Where(m => !m.Value.StartsWith("//", StringComparison.Ordinal) && !m.Value.StartsWith("/*", StringComparison.Ordinal))
                .ToList();
        }
        /// <summary>
        /// Parses the object opened by ts[first] and closed by ts[end - 1]. Each key has its quotes
        /// stripped. For { "a" : 1 , "b" : [ 2 ] } the spans are a First 3 Last 4 and b First 7
        /// Last 10. A repeated key makes Add throw.
        /// </summary>
        private static Dictionary<string, Span> Properties(List<Match> ts, int first, int end)
        {
            Dictionary<string, Span> found = new Dictionary<string, Span>(StringComparer.Ordinal);
            if (first < 0 || first >= end || ts[first].Value != "{")
                throw new FormatException();
            int i = first + 1;
            while (i < end && ts[i].Value != "}")
            {
                string name = ts[i++].Value;
                // Keys must be quoted strings followed by a colon, with room left for a value.
                if (!name.StartsWith("\"", StringComparison.Ordinal) || i + 1 >= end || ts[i++].Value != ":")
                    throw new FormatException();
                int beginValue = i, depth = 0;
                // Stops at the comma or brace ending this value at depth zero, so nested objects
                // and arrays stay inside one span.
                while (i < end)
                {
                    string v = ts[i].Value;
                    if (depth == 0 && (v == "," || v == "}")) break;
                    if (v == "{" || v == "[") depth++;
                    if (v == "}" || v == "]") depth--;
                    if (depth < 0) throw new FormatException();
                    i++;
                }
                // Rejects an empty value, unbalanced brackets, or running off the range without a
                // terminator.
                if (i == beginValue || depth != 0 || i >= end) throw new FormatException();
                found.Add(name.Substring(1, name.Length - 2), new Span {
                    Start = ts[beginValue].Index,
                    End = ts[i - 1].Index + ts[i - 1].Length,
                    First = beginValue, Last = i
                });
                if (ts[i].Value == ",") i++;
            }
            // The loop must end exactly on the range's last token, so anything after the closing
            // brace is rejected.
            if (i != end - 1 || ts[i].Value != "}") throw new FormatException();
            return found;
        }
        /// <summary>
        /// Rejects absolute links and empty, dot or dot-dot segments; parent "sub" with link
        /// "panels.xc" gives "sub/panels.xc".
        /// </summary>
        private static string Relative(string parent, string link)
        {
            if (link.StartsWith("/", StringComparison.Ordinal) ||
                link.Split('/').Any(s => s == ".." || s == "." || s.Length == 0))
                throw new FormatException();
            return (parent.Length == 0 ? "" : parent + "/") + link;
        }
        private static string Folder(string file)
        {
            int slash = file.LastIndexOf('/');
            return slash < 0 ? "" : file.Substring(0, slash);
        }
        /// <summary>
        /// Reads each config file once per probe and caches it in p.Files, so the key hash and the
        /// patch use identical bytes. Missing, empty or over-256 KiB files are rejected.
        /// </summary>
        private static string Read(string root, string name, Probe p)
        {
            string rel = Config + name.Replace('/', '\\'), path = Installation.SafePath(root, rel);
            byte[] bytes;
            if (!p.Files.TryGetValue(rel, out bytes))
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length < 1L || info.Length > 262144L) throw new FormatException();
                bytes = File.ReadAllBytes(path);
                p.Files.Add(rel, bytes);
            }
            return Utf8.GetString(bytes);
        }
        /// <summary>
        /// Returns null when no matching package exists; only the first three matches enter the
        /// facts.
        /// </summary>
        internal static Probe Inspect(string root, string version)
        {
            string mods = Installation.SafePath(root, Path.Combine("mods", version));
            string[] installed = ModConflicts.Packages(mods)
                .Where(f => Path.GetFileName(f).StartsWith("com.modxvm.xvm", StringComparison.OrdinalIgnoreCase))
                .Take(3).ToArray();
            if (installed.Length == 0) return null;
            Probe p = new Probe();
            List<string> facts = new List<string>(installed.Select(f => Path.GetFileName(f) + ":" + ModConflicts.FileSha(f)));
            string expected;
            // Patching is planned only for exactly one known package with matching hash; otherwise
            // CanValtaren stays false and no config is read.
            if (installed.Length == 1 && Known.TryGetValue(Path.GetFileName(installed[0]), out expected) &&
                facts[0].EndsWith(":" + expected, StringComparison.OrdinalIgnoreCase))
            {
                try { PlanProfile(root, p); p.CanValtaren = true; }
                catch (Exception ex)
                {
                    // Expected parse and access failures only disable the valtaren option; other
                    // exceptions propagate. Patched is cleared so no partial plan remains, while
                    // files already read still count in the key.
                    if (!(ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
                        ex is FormatException || ex is SetupError || ex is KeyNotFoundException)) throw;
                    p.Patched.Clear();
                }
            }
            // Sorted by path so the key does not depend on reading order.
            facts.AddRange(p.Files.OrderBy(f => f.Key).Select(f => f.Key + ":" + Installation.Sha256(f.Value)));
            p.Key = Prefix + Installation.Sha256(Utf8.GetBytes(string.Join("\n", facts)));
            return p;
        }
        private static void PlanProfile(string root, Probe p)
        {
            string entry = "xvm.xc";
            List<Match> before = Tokens(Read(root, entry, p));
            // An entry file that is only a ${"file.xc":"."} reference redirects to another file,
            // followed one level only.
            if (before.Count == 1)
            {
                Match link = Link.Match(before[0].Value);
                if (!link.Success || link.Groups[2].Value != ".") throw new FormatException();
                entry = Relative("", link.Groups[1].Value);
                before = Tokens(Read(root, entry, p));
            }
            Dictionary<string, Span> top = Properties(before, 0, before.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string section in Sections)
            {
                // A missing section throws KeyNotFoundException, which Inspect treats as an
                // unsupported layout.
                Span span = top[section];
                // The value must be exactly one token, the reference to the section's file.
                if (span.Last != span.First + 1) throw new FormatException();
                Match link = Link.Match(before[span.First].Value);
                if (!link.Success || link.Groups[2].Value != section) throw new FormatException();
                string file = Relative(Folder(entry), link.Groups[1].Value);
                // Two sections in one file are refused, since each patch is built from that file's
                // unpatched text alone.
                if (!seen.Add(file)) throw new FormatException();
                string text = Read(root, file, p);
                List<Match> tokens = Tokens(text);
                // body.Last is the token after the object's closing brace, matching the end
                // that Properties expects.
                Span body = Properties(tokens, 0, tokens.Count)[section];
                Dictionary<string, Span> keys = Properties(tokens, body.First, body.Last);
                Dictionary<string, string> edits = new Dictionary<string, string>();
                if (section == "playersPanel" || section == "markers")
                {
                    edits.Add("enabled", "false");
                }
                else
                {
                    // The format and extraFields keys must exist or the lookup below throws; the
                    // offset keys are zeroed only when present.
                    foreach (string side in new[] { "Left", "Right" })
                    {
                        edits.Add("format" + side + "Nick", "\"{{name}}{{clan}}\"");
                        edits.Add("format" + side + "Vehicle", "\"{{vehicle}}\"");
                        edits.Add("extraFields" + side, "[]");
                        foreach (string hidden in new[] {
                            "nameFieldOffsetX", "nameFieldWidthDelta", "vehicleFieldOffsetX",
                            "vehicleFieldWidthDelta", "vehicleIconOffsetX", "squadIconOffsetX"})
                            if (keys.ContainsKey(hidden + side)) edits.Add(hidden + side, "0");
                    }
                }
                // Splices from the last value back to the first, so a length change cannot shift
                // offsets not yet used; with values at 40 and 100, a longer value written at 40
                // first would move the second past 100.
                foreach (KeyValuePair<string, string> edit in edits.OrderByDescending(item => keys[item.Key].Start))
                {
                    Span target = keys[edit.Key];
                    text = text.Substring(0, target.Start) + edit.Value + text.Substring(target.End);
                }
                // Keyed exactly like p.Files, so Apply can pair each patched file with its
                // original bytes.
                p.Patched.Add(Config + file.Replace('/', '\\'), Utf8.GetBytes(text));
            }
        }
        /// <summary>
        /// A missing file means no backups; over 3 MiB is treated as foreign; a JSON null is
        /// rejected.
        /// </summary>
        private static List<Change> Saved(string path)
        {
            if (!File.Exists(path)) return new List<Change>();
            if (new FileInfo(path).Length > 3145728L) throw new SetupError("foreign", path);
            List<Change> v = Json().Deserialize<List<Change>>(File.ReadAllText(path));
            if (v == null) throw new FormatException();
            return v;
        }
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 3145728 };
        }
        /// <summary>
        /// Path is root-relative, Original is the base64 unpatched bytes, Patched the SHA-256 of
        /// the written content.
        /// </summary>
        internal sealed class Change { public string Path { get; set; } public string Original { get; set; } public string Patched { get; set; } }
        /// <summary>
        /// Key identifies the installation state; CanValtaren means planning succeeded. Files and
        /// Patched hold original and new bytes by root-relative path.
        /// </summary>
        internal sealed class Probe
        {
            internal string Key;
            internal bool CanValtaren;
            internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, byte[]> Patched = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Start and End are character offsets, End exclusive; First is the value's first token and
        /// Last the token after it.
        /// </summary>
        private sealed class Span { internal int Start, End, First, Last; }
        /// <summary>
        /// Recomputes the probe so an earlier choice is honoured only if the installation still
        /// hashes to the same key; returns null when no choice of this kind exists.
        /// </summary>
        internal static string Apply(string root, string version, IDictionary<string, string> choices, List<Installation.FileChange> plan)
        {
            Probe p = Inspect(root, version);
            string selected;
            bool exists = choices != null && choices.Keys.Any(k => k.StartsWith(Prefix, StringComparison.Ordinal));
            if (!exists) return null;
            if (p == null || !choices.TryGetValue(p.Key, out selected) ||
                (selected != "valtaren" && selected != "xvm") || (selected == "valtaren" && !p.CanValtaren))
                throw new SetupError("xvmChanged", null);
            if (selected == "xvm") { Restore(root, plan); return selected; }
            string backup = Installation.SafePath(root, Backup);
            List<Change> saved = Saved(backup);
            foreach (KeyValuePair<string, byte[]> item in p.Patched)
            {
                byte[] original = p.Files[item.Key];
                string actual = Installation.Sha256(original), expected = Installation.Sha256(item.Value);
                Change previous = saved.SingleOrDefault(x => x.Path == item.Key);
                // A backed-up file must still hold what was written last time; otherwise it
                // changed since, and the run stops instead of overwriting it.
                if (previous != null && previous.Patched != actual) throw new SetupError("xvmChanged", null);
                // Already patched, so nothing to write or record.
                if (actual == expected) continue;
                // Original bytes are saved only the first time, keeping the very first unpatched
                // content across runs.
                if (previous == null) { previous = new Change { Path = item.Key, Original = Convert.ToBase64String(original) }; saved.Add(previous); }
                previous.Patched = expected;
                // Queues the write together with the hash the file has now.
                plan.Add(new Installation.FileChange(Installation.SafePath(root, item.Key), item.Value, actual));
            }
            if (saved.Count != 0)
                plan.Add(new Installation.FileChange(backup, Utf8.GetBytes(Json().Serialize(saved)), File.Exists(backup) ? ModConflicts.FileSha(backup) : null));
            return selected;
        }
        internal static bool SetValtarenConfig(Dictionary<string, object> config, string selected)
        {
            // Leaves config untouched when no choice was made; otherwise the flags become true for
            // valtaren and false for anything else.
            if (selected == null) return false;
            foreach (string surface in Surfaces) config[surface] = selected == "valtaren";
            return true;
        }
        internal static void Restore(string root, List<Installation.FileChange> plan)
        {
            string backup = Installation.SafePath(root, Backup);
            if (!File.Exists(backup)) return;
            List<Change> keep = new List<Change>();
            foreach (Change c in Saved(backup))
            {
                // Each entry must name a .xc file under res_mods\configs\xvm\ with plain segments,
                // or the whole backup counts as foreign.
                if (c == null || !Regex.IsMatch(c.Path ?? "", "^res_mods\\\\configs\\\\xvm\\\\(?:[A-Za-z0-9_@-]+\\\\)*[A-Za-z0-9_@-]+\\.xc$", RegexOptions.IgnoreCase))
                    throw new SetupError("foreign", backup);
                string path = Installation.SafePath(root, c.Path);
                // A missing file or changed hash means it was edited after patching; it is left
                // alone and its entry kept.
                if (!File.Exists(path) || ModConflicts.FileSha(path) != c.Patched) keep.Add(c);
                else plan.Add(new Installation.FileChange(path, Convert.FromBase64String(c.Original), c.Patched));
            }
            // Rewrites the backup with the kept entries, or null contents when every file was
            // restored.
            plan.Add(new Installation.FileChange(backup, keep.Count != 0 ? Utf8.GetBytes(Json().Serialize(keep)) : null, ModConflicts.FileSha(backup)));
        }
    }
}
