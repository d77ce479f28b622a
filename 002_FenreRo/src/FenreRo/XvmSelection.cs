/*
 * Detects the statistics display mod's packages, lets the user choose between that mod's display
 * and this installer's own, and turns the choice into planned file changes. Inspect hashes the
 * packages it finds. When exactly one package matches a known hash, PlanProfile walks the mod's
 * config entry file and its section files. It records every file it reads in Probe.Files and every
 * rewritten copy in Probe.Patched. Apply honours a choice only while the probe key still matches,
 * and it either queues the patched files plus a JSON backup of the originals, or hands off to
 * Restore, which queues the originals back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Design = ValtarenDesign.Design;

namespace FenreRo {
    internal sealed class XvmChoice : TableLayoutPanel {
        private readonly RadioButton valtaren;
        /// <summary>
        /// Only the first button is read, so any state other than it being checked yields "xvm".
        /// </summary>
        internal string Choice => valtaren.Checked ? "valtaren" : "xvm";
        /// <summary>
        /// Explanation labels collected by Explain, so that Fit can re-wrap them after a resize.
        /// </summary>
        private readonly List<Label> details = new List<Label>();

        internal XvmChoice(string language, bool supported) {
            Dock = DockStyle.Top;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ColumnCount = 1;
            Margin = new Padding(0, 0, 0, 6);
            BackColor = Color.Transparent;
            var title = ConflictList.TextLabel(Texts.Get(language, "xvmTitle"), Design.Text);
            title.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            Controls.Add(title);
            valtaren = new RadioButton { Text = Texts.Get(language, "conflictValtaren"), AutoSize = true, Enabled = supported,
                ForeColor = Design.Text, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
            var xvm = new RadioButton { Text = Texts.Get(language, "xvmKeep"), AutoSize = true, ForeColor = Design.Text,
                BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
            Controls.Add(valtaren);
            Controls.Add(Explain(Texts.Get(language, supported ? "xvmValtarenInfo" : "xvmUnsupported")));
            Controls.Add(xvm);
            Controls.Add(Explain(Texts.Get(language, "xvmKeepInfo")));
            // When supported is false the first button is disabled and the second starts checked,
            // so Choice can only return "xvm".
            if (supported) valtaren.Checked = true; else xvm.Checked = true;
        }

        /// <summary>
        /// Sets each label's wrap width to the given width minus 26 and its left margin, never
        /// below 240; for example, a width of 400 with margin 20 gives 354. A height of 0 leaves
        /// the height unbounded.
        /// </summary>
        internal void Fit(int width) { foreach (var d in details) d.MaximumSize = new Size(Math.Max(240, width - 26 - d.Margin.Left), 0); }

        private Label Explain(string text) {
            var label = ConflictList.TextLabel(text, Design.TextSecondary);
            label.Margin = new Padding(20, 0, 0, 4);
            // Initial wrap width, used until Fit is first called.
            label.MaximumSize = new Size(520, 0);
            details.Add(label);
            return label;
        }
    }

    internal static class XvmSelection {
        internal const string Prefix = "xvm-display|";
        /// <summary>
        /// Path relative to the game root, holding the original bytes of every file this class has
        /// patched.
        /// </summary>
        internal const string Backup = "mods\\configs\\valtaren-index\\xvm-display-backup.json";
        /// <summary>
        /// Emits no byte order mark and throws on invalid UTF-8. The resulting
        /// DecoderFallbackException derives from ArgumentException, so Inspect's filter catches it.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private const string Config = "res_mods\\configs\\xvm\\";
        /// <summary>
        /// Settings that SetValtarenConfig switches together.
        /// </summary>
        private static readonly string[] Surfaces = { "show_team_panel", "show_tab", "show_markers", "show_loading" };
        /// <summary>
        /// Package file names mapped to SHA-256 hex digests. Patching is offered only for a single
        /// package whose name and content hash both match an entry.
        /// </summary>
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "com.modxvm.xvm_14.0.0.0020.wotmod", "6dd56de085b84e5c06e117f3b06acdc0c88069621eab8885d2ebd14347183538" },
            { "com.modxvm.xvm_14.0.0.0021.wotmod", "4c5f0324cbf44e63216c5bea2d0c89b21143ea3a4e022e5fcd4b2ad486ff8478" }
        };
        /// <summary>
        /// Sections of the profile, each of which must link to its own file.
        /// </summary>
        private static readonly string[] Sections = { "playersPanel", "markers", "battleLoading", "battleLoadingTips", "statisticForm" };
        /// <summary>
        /// Splits text into line comments, block comments, quoted strings with escapes, ${...}
        /// references, single structural characters, and runs of other characters. Whitespace and a
        /// byte order mark are skipped.
        /// </summary>
        private static readonly Regex Token = new Regex("//[^\\r\\n]*|/\\*[\\s\\S]*?\\*/|\"(?:\\\\.|[^\"\\\\])*\"|\\$\\{[^{}\\r\\n]*\\}|[{}\\[\\]:,]|[^\\s\\uFEFF{}\\[\\]:,\"/]+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a whole ${"file.xc":"name"} reference. Group 1 is a path ending in .xc, and
        /// group 2 is either "." or an identifier.
        /// </summary>
        private static readonly Regex Link = new Regex(@"^\$\{\s*""([A-Za-z0-9_@./-]+\.xc)""\s*:\s*""(\.|[A-Za-z][A-Za-z0-9]*)""\s*\}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Drops comments but keeps each match's Index, which points into the original text.
        /// </summary>
        private static List<Match> Tokens(string source) { return Token.Matches(source).Cast<Match>().Where(m => !m.Value.StartsWith("//") && !m.Value.StartsWith("/*")).ToList(); }

        /// <summary>
        /// Parses the object whose "{" is token first and whose "}" must be token end-1. Start and
        /// End are the value's character offsets, while First and Last are token indices, with Last
        /// at the following "," or "}". It throws FormatException on malformed input and
        /// ArgumentException on duplicate keys.
        /// </summary>
        private static Dictionary<string, Span> Properties(List<Match> ts, int first, int end) {
            var values = new Dictionary<string, Span>(StringComparer.Ordinal);
            if (first < 0 || first >= end || ts[first].Value != "{") throw new FormatException();
            int index = first + 1;
            while (index < end && ts[index].Value != "}") {
                string key = ts[index++].Value;
                if (!key.StartsWith("\"") || index + 1 >= end || ts[index++].Value != ":") throw new FormatException();
                int start = index; int depth = 0;
                for (; index < end; index++) {
                    string token = ts[index].Value;
                    // A comma or closing brace ends the value only at depth 0; nested brackets
                    // move the depth.
                    if (depth == 0 && (token == "," || token == "}")) break;
                    if (token == "{" || token == "[") depth++;
                    if (token == "}" || token == "]") depth--;
                    if (depth < 0) throw new FormatException();
                }
                // Example: for the tokens { "a" : 1 } with first 0 and end 5, the loop stops at
                // index 4, so "a" gets First 3 and Last 4, and index 4 equals end-1.
                if (index == start || depth != 0 || index >= end) throw new FormatException();
                values.Add(key.Substring(1, key.Length - 2), new Span { Start = ts[start].Index, End = ts[index - 1].Index + ts[index - 1].Length,
                    First = start, Last = index });
                // Also accepts a trailing comma before "}".
                if (ts[index].Value == ",") index++;
            }
            if (index != end - 1 || ts[index].Value != "}") throw new FormatException();
            return values;
        }

        /// <summary>
        /// Rejects absolute paths and empty, "." or ".." segments, so a link cannot leave the
        /// config tree. For example, ("sub", "a.xc") gives "sub/a.xc".
        /// </summary>
        private static string Relative(string parent, string link) {
            if (link.StartsWith("/") || link.Split('/').Any(s => s == ".." || s == "." || s.Length == 0)) throw new FormatException();
            return (parent.Length == 0 ? "" : parent + "/") + link;
        }

        private static string Folder(string file) { int i = file.LastIndexOf('/'); return i < 0 ? "" : file.Substring(0, i); }

        /// <summary>
        /// Caches the bytes under the backslash path, so each file is read once and the same bytes
        /// are later hashed and backed up. Missing, empty or larger-than-262144-byte files throw.
        /// </summary>
        private static string Read(string root, string name, Probe p) {
            string relative = Config + name.Replace('/', '\\');
            string path = Installation.SafePath(root, relative);
            byte[] data;
            if (!p.Files.TryGetValue(relative, out data)) {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < 1 || info.Length > 262144) throw new FormatException();
                data = File.ReadAllBytes(path); p.Files.Add(relative, data);
            }
            return Utf8.GetString(data);
        }

        /// <summary>
        /// Returns null when no matching package exists. At most three packages are listed, and the
        /// known-hash check then requires exactly one.
        /// </summary>
        internal static Probe Inspect(string root, string version) {
            string mods = Installation.SafePath(root, Path.Combine("mods", version));
            string[] packages = ModConflicts.Packages(mods).Where(f => Path.GetFileName(f).StartsWith("com.modxvm.xvm", StringComparison.OrdinalIgnoreCase)).Take(3).ToArray();
            if (packages.Length == 0) return null;
            var probe = new Probe();
            var parts = new List<string>(packages.Select(f => Path.GetFileName(f) + ":" + ModConflicts.FileSha(f)));
            string id;
            if (packages.Length == 1 && Known.TryGetValue(Path.GetFileName(packages[0]), out id)
                && parts[0].EndsWith(":" + id, StringComparison.OrdinalIgnoreCase)) {
                try { PlanProfile(root, probe); probe.CanValtaren = true; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException || ex is SetupError || ex is KeyNotFoundException) { probe.Patched.Clear(); }
            }
            // Sorting keeps the key independent of read order. A change to any package or read
            // file therefore changes the key.
            parts.AddRange(probe.Files.OrderBy(f => f.Key).Select(f => f.Key + ":" + Installation.Sha256(f.Value)));
            probe.Key = Prefix + Installation.Sha256(Utf8.GetBytes(string.Join("\n", parts)));
            return probe;
        }

        private static void PlanProfile(string root, Probe p) {
            string entry = "xvm.xc";
            var tokens = Tokens(Read(root, entry, p));
            // The entry file is either the profile object itself or a single ${"file.xc":"."}
            // token that redirects to it.
            if (tokens.Count == 1) {
                var redirect = Link.Match(tokens[0].Value);
                if (!redirect.Success || redirect.Groups[2].Value != ".") throw new FormatException();
                entry = Relative("", redirect.Groups[1].Value); tokens = Tokens(Read(root, entry, p));
            }
            var profile = Properties(tokens, 0, tokens.Count);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in Sections) {
                // A missing section throws KeyNotFoundException, which Inspect catches.
                var section = profile[s];
                // The section's value must be exactly one token, a link whose name equals the
                // section.
                if (section.Last != section.First + 1) throw new FormatException();
                var link = Link.Match(tokens[section.First].Value);
                if (!link.Success || link.Groups[2].Value != s) throw new FormatException();
                string file = Relative(Folder(entry), link.Groups[1].Value);
                // Two sections sharing one file would make the second patch overwrite the first.
                if (!used.Add(file)) throw new FormatException();
                string text = Read(root, file, p); var body = Tokens(text);
                var bodyRoot = Properties(body, 0, body.Count);
                var bodySection = bodyRoot[s];
                var keys = Properties(body, bodySection.First, bodySection.Last);
                var values = new Dictionary<string, string>();
                // Player panels and markers are simply disabled. The loading and statistics
                // sections get plain name and vehicle formats, no extra fields, and zeroed offsets
                // where those keys exist.
                if (s == "playersPanel" || s == "markers") values.Add("enabled", "false");
                else foreach (string side in new[] { "Left", "Right" }) {
                    values.Add("format" + side + "Nick", "\"{{name}}{{clan}}\""); values.Add("format" + side + "Vehicle", "\"{{vehicle}}\"");
                    values.Add("extraFields" + side, "[]");
                    foreach (string key in new[] { "nameFieldOffsetX", "nameFieldWidthDelta", "vehicleFieldOffsetX", "vehicleFieldWidthDelta", "vehicleIconOffsetX", "squadIconOffsetX" })
                        if (keys.ContainsKey(key + side)) values.Add(key + side, "0");
                }
                // Replaces values from the highest offset down, so earlier spans keep valid
                // offsets. For example, after replacing 50–60, a span at 10–20 is unaffected.
                foreach (var value in values.OrderByDescending(v => keys[v.Key].Start)) {
                    var span = keys[value.Key]; text = text.Substring(0, span.Start) + value.Value + text.Substring(span.End);
                }
                // Keyed by the same path form as Files, so Apply can pair each patch with its
                // original bytes.
                p.Patched.Add(Config + file.Replace('/', '\\'), Utf8.GetBytes(text));
            }
        }

        /// <summary>
        /// A missing backup yields an empty list, an oversized one raises "foreign", and JSON null
        /// throws.
        /// </summary>
        private static List<Change> Saved(string path) {
            if (!File.Exists(path)) return new List<Change>();
            if (new FileInfo(path).Length > 3145728) throw new SetupError("foreign", path);
            return Json().Deserialize<List<Change>>(File.ReadAllText(path)) ?? throw new FormatException();
        }

        private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 3145728 }; }

        /// <summary>
        /// Returns null and plans nothing when no choice carries Prefix. Any stored choice must
        /// match the freshly recomputed key, otherwise "xvmChanged" is raised.
        /// </summary>
        internal static string Apply(string root, string version, IDictionary<string, string> choices, List<Installation.FileChange> plan) {
            var probe = Inspect(root, version); string selected;
            bool requested = choices != null && choices.Keys.Any(k => k.StartsWith(Prefix, StringComparison.Ordinal));
            if (!requested) return null;
            if (probe == null || !choices.TryGetValue(probe.Key, out selected)
                || selected != "valtaren" && selected != "xvm" || selected == "valtaren" && !probe.CanValtaren) throw new SetupError("xvmChanged");
            if (selected == "xvm") { Restore(root, plan); return selected; }
            string backup = Installation.SafePath(root, Backup);
            var records = Saved(backup);
            foreach (var item in probe.Patched) {
                byte[] current = probe.Files[item.Key]; string oldHash = Installation.Sha256(current), newHash = Installation.Sha256(item.Value);
                // An existing record requires the file to still hash to what was last written;
                // otherwise it changed since the last patch.
                var record = records.SingleOrDefault(x => x.Path == item.Key); if (record != null && record.Patched != oldHash) throw new SetupError("xvmChanged");
                // Unchanged files are skipped. The first original is kept across reinstalls, so
                // Restore returns the pre-patch content.
                if (oldHash == newHash) continue; if (record == null) { record = new Change { Path = item.Key, Original = Convert.ToBase64String(current) }; records.Add(record); } record.Patched = newHash;
                plan.Add(new Installation.FileChange(Installation.SafePath(root, item.Key), item.Value, oldHash));
            }
            // Passes the backup's current hash, or null when no backup exists yet.
            if (records.Count != 0) plan.Add(new Installation.FileChange(backup, Utf8.GetBytes(Json().Serialize(records)), File.Exists(backup) ? ModConflicts.FileSha(backup) : null));
            return selected;
        }

        internal static bool SetValtarenConfig(Dictionary<string, object> config, string selected) {
            // Null leaves config untouched. Otherwise every surface becomes true for "valtaren" and
            // false for "xvm".
            if (selected == null) return false; foreach (string key in Surfaces) config[key] = selected == "valtaren"; return true;
        }

        /// <summary>
        /// Restores only files still matching their recorded patched hash. Records for files
        /// changed since then are kept in the backup.
        /// </summary>
        internal static void Restore(string root, List<Installation.FileChange> plan) {
            string backup = Installation.SafePath(root, Backup); if (!File.Exists(backup)) return;
            var remaining = new List<Change>();
            foreach (Change record in Saved(backup)) {
                // Record paths must be .xc files under the config folder, with plain segment
                // names.
                if (record == null || !Regex.IsMatch(record.Path ?? "", @"^res_mods\\configs\\xvm\\(?:[A-Za-z0-9_@-]+\\)*[A-Za-z0-9_@-]+\.xc$", RegexOptions.IgnoreCase)) throw new SetupError("foreign", backup);
                string target = Installation.SafePath(root, record.Path);
                if (!File.Exists(target) || ModConflicts.FileSha(target) != record.Patched) { remaining.Add(record); continue; }
                plan.Add(new Installation.FileChange(target, Convert.FromBase64String(record.Original), record.Patched));
            }
            // Rewrites the backup with the records left over, passing null content when none
            // remain.
            plan.Add(new Installation.FileChange(backup, remaining.Count == 0 ? null : Utf8.GetBytes(Json().Serialize(remaining)), ModConflicts.FileSha(backup)));
        }

        /// <summary>
        /// Key identifies the detected state. Files holds original bytes and Patched holds
        /// rewritten bytes, both keyed by relative path.
        /// </summary>
        internal sealed class Probe { internal string Key; internal bool CanValtaren; internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); internal readonly Dictionary<string, byte[]> Patched = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Start and End are character offsets; First is the value's first token and Last is the
        /// token after the value.
        /// </summary>
        private sealed class Span { internal int Start, End, First, Last; }
        /// <summary>
        /// Backup record: Original is Base64 file content, and Patched is the SHA-256 of the
        /// written file.
        /// </summary>
        internal sealed class Change { public string Path { get; set; } public string Original { get; set; } public string Patched { get; set; } }
    }
}
