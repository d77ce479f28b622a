/*
 * Holds the file and JSON helpers the installer shares, plus a record of the highest installed
 * bootstrap and core versions. Every path helper walks the whole path and rejects existing reparse
 * points. Names are checked against Windows reserved characters and device names, and reads are
 * size-capped. Writes go through a flushed temp file in the same folder that then replaces the
 * target. JSON readers reject any field that is missing, mistyped or out of range with
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalveTra {
    internal sealed class InstallHistory {
        private readonly string path;
        private readonly Dictionary<string, object> versions;
        internal InstallHistory(string state) {
            path = UpdateFiles.PathIn(state, "installed-versions.json");
            // A missing file means no history; the file is capped at 4 KiB, may hold only
            // bootstrap and core, and each value is validated through Floor at load.
            versions = UpdateFiles.Has(path) ? UpdateFiles.Json(UpdateFiles.Read(path, 4 << 10)) : new Dictionary<string, object>();
            foreach (string kind in versions.Keys) {
                if (kind != "bootstrap" && kind != "core") throw new InvalidDataException("history_field");
                Floor(kind);
            }
        }
        internal Version Floor(string kind) {
            return versions.ContainsKey(kind) ? Manifest.ParseVersion(UpdateFiles.Text(versions, kind, 25))
                : new Version(0, 0, 0);
        }
        internal void Record(IEnumerable<Component> components) {
            // Versions only rise, so a lower or equal component leaves its kind unchanged; the
            // whole map is rewritten even when nothing rose.
            foreach (Component component in components) if (component.Version > Floor(component.Kind)) versions[component.Kind] = component.Version.ToString();
            UpdateFiles.Write(path, UpdateFiles.Encode(versions));
        }
        internal void Record(params Component[] components) { Record((IEnumerable<Component>)components); }
    }

    internal static class UpdateFiles {
        /// <summary>
        /// Throws on invalid bytes, which Json reports as invalid_json; no BOM is written.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        internal static readonly Regex HashPattern = new Regex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        internal static readonly Regex GameVersion = new Regex(@"\A[0-9]{1,5}(\.[0-9]{1,7}){3}\z", RegexOptions.CultureInvariant);
        private static readonly Regex PathPart = new Regex(@"\A[^\x00-\x1f<>:""/\\|?*]+\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches reserved device names with or without an extension, such as NUL or com1.txt.
        /// </summary>
        private static readonly Regex Device = new Regex(@"\A(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static string Root(string value) {
            // Only drive-letter paths (absolute paths on Unix) are accepted; UNC and relative paths fail.
            if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, Path.DirectorySeparatorChar == '/' ? @"\A/" : @"\A[A-Za-z]:[\\/]")) throw new InvalidDataException("local_drive_required");
            string path = Path.GetFullPath(value).TrimEnd('\\', '/');
            // A length of 2 or less means a bare drive such as C: after trimming.
            if (path.Length <= 2) throw new InvalidDataException("drive_root");
            CheckChain(path); return path;
        }
        /// <summary>
        /// Recurses to the drive root first, so every existing component is checked from the top
        /// down.
        /// </summary>
        internal static void CheckChain(string path) {
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent)) CheckChain(parent);
            if (Has(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("reparse_point");
        }
        internal static bool Has(string path) {
            // Works for files and directories; errors other than not-found, such as access denied,
            // propagate.
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
        internal static string PathIn(string root, params string[] parts) {
            string path = root;
            // Trailing dots and spaces are rejected because Windows strips them, which would let
            // two names reach one file.
            foreach (string part in parts)
                if (!PathPart.IsMatch(part) || part.EndsWith(".") || part.EndsWith(" ") || Device.IsMatch(part)) throw new InvalidDataException("unsafe_path");
                else path = Path.Combine(path, part);
            CheckChain(path); return path;
        }
        internal static byte[] Read(string path, int limit) {
            CheckChain(path);
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) return Read(input, limit);
        }
        internal static byte[] Read(Stream input, int limit, DateTime? deadline = null) {
            using (MemoryStream output = new MemoryStream()) {
                byte[] buffer = new byte[32768]; int count;
                // Asks for at most one byte past the limit so overflow is seen: with limit 10 and
                // 10 bytes read, one more byte throws size_limit.
                while ((count = input.Read(buffer, 0, Math.Min(buffer.Length, limit - (int)output.Length + 1))) > 0) {
                    // The deadline is checked only after a read returns, so a stalled read is not
                    // interrupted.
                    if (deadline != null && DateTime.UtcNow > deadline.Value) throw new IOException("transfer_deadline");
                    if (count > limit - output.Length) throw new InvalidDataException("size_limit");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
        internal static string Sha(byte[] data) { using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Returns null for a missing file; content is capped at 32 MiB.
        /// </summary>
        internal static string FileSha(string path) { CheckChain(path); return Has(path) ? Sha(Read(path, 32 << 20)) : null; }
        internal static void Write(string path, byte[] bytes, Action beforeReplace = null) {
            CheckChain(path); string parent = Path.GetDirectoryName(path); Directory.CreateDirectory(parent);
            // The temp file sits in the target folder so the replace or move stays on one volume.
            string temp = PathIn(parent, ".valtaren-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // Write-through and Flush(true) put the bytes on disk before the target is
                // swapped.
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 32768, FileOptions.WriteThrough)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
                CheckChain(path);
                if (beforeReplace != null) beforeReplace();
                // Replace without a backup name keeps no copy of the old file.
                if (Has(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { SafeDelete(temp); }
        }
        /// <summary>
        /// File.Delete does nothing if the file is absent, which Write relies on to clear a temp
        /// file that was already moved.
        /// </summary>
        internal static void SafeDelete(string path) { CheckChain(path); File.Delete(path); }
        internal static Dictionary<string, object> Object(object obj) { Dictionary<string, object> map = obj as Dictionary<string, object>; if (map == null) throw new InvalidDataException("expected_object"); return map; }
        internal static Dictionary<string, object> Json(byte[] data) { try { return Object(new System.Web.Script.Serialization.JavaScriptSerializer { RecursionLimit = 20 }.DeserializeObject(Utf8.GetString(data))); } catch (ArgumentException error) { throw new InvalidDataException("invalid_json", error); } catch (InvalidOperationException error) { throw new InvalidDataException("invalid_json", error); } }
        internal static byte[] Encode(object value) { return Utf8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer { RecursionLimit = 20 }.Serialize(value)); }
        internal static void Fields(Dictionary<string, object> data, params string[] names) { if (data.Count != names.Length || names.Any(name => !data.ContainsKey(name))) throw new InvalidDataException("unexpected_fields"); }
        internal static string Text(Dictionary<string, object> data, string name, int max) { object value; string text = data.TryGetValue(name, out value) ? value as string : null; if (string.IsNullOrEmpty(text) || text.Length > max) throw new InvalidDataException("invalid_" + name); return text; }
        /// <summary>
        /// Only a boxed int passes, so fractional or very large JSON numbers fail.
        /// </summary>
        internal static int Number(Dictionary<string, object> data, string name, int min, int max) { object value; if (!data.TryGetValue(name, out value) || !(value is int) || (int)value < min || (int)value > max) throw new InvalidDataException("invalid_" + name); return (int)value; }
        internal static bool Bool(Dictionary<string, object> data, string name) { object value; if (!data.TryGetValue(name, out value) || !(value is bool)) throw new InvalidDataException("invalid_" + name); return (bool)value; }
        internal static object[] List(Dictionary<string, object> data, string name, int max) { object value; object[] items = data.TryGetValue(name, out value) ? value as object[] : null; if (items == null || items.Length > max) throw new InvalidDataException("invalid_" + name); return items; }
        internal static string Hash(Dictionary<string, object> data, string name) { string text = Text(data, name, 64); if (!HashPattern.IsMatch(text)) throw new InvalidDataException("invalid_hash"); return text; }
        internal static int UnixNow() { return checked((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }
        /// <summary>
        /// Upper-casing makes case variants of one root share a mutex, and hashing keeps separators
        /// out of the name.
        /// </summary>
        internal static Mutex Gate(string root) { return new Mutex(false, @"Local\VALTAREN.Setup." + Sha(Utf8.GetBytes(root.ToUpperInvariant())).ToUpperInvariant()); }
        /// <summary>
        /// An abandoned mutex is still acquired by this wait, so it counts as entered.
        /// </summary>
        internal static bool Enter(Mutex mutex, int milliseconds = 0) { try { return mutex.WaitOne(milliseconds); } catch (AbandonedMutexException) { return true; } }
    }
}
