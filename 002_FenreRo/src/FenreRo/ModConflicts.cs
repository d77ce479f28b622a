/*
 * Finds installed packages and loose files that overwrite resources from a given set of mounted
 * paths, resolves the user's choice for each one, and stores those choices as decisions. Scan
 * walks the mods and res_mods folders for one game version and builds a Report of Conflict
 * records, each keyed by root-relative path and content hash. Resolve then turns a map from each
 * Conflict.Choice to "keep", "valtaren" or "valtaren-package" into a Resolution, and throws on the first
 * conflict that is missing a valid choice. Record, Encode and ReadDecisions write and read the
 * stored choices, and Approved and Unresolved check them against the files as they are now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace FenreRo
{
    internal static class ModConflicts
    {
        internal const string File = @"mods\configs\valtaren-index\mod-conflicts.json";
        internal const string Disabled = @"mods\configs\valtaren-index\mod-conflicts\disabled";
        /// <summary>
        /// One overlapping package or loose file. Key is the path relative to the game root with
        /// forward slashes, and Path is the full path. Resources holds only the overlapping mounted
        /// paths, sorted ordinally. Others counts the package's other resources, and Scripts is set
        /// when any of those is under scripts/.
        /// </summary>
        internal sealed class Conflict
        {
            internal string Key, Path;
            internal bool Loose;
            internal string Id = "", Name = "", Version = "", Sha256;
            internal long Size;
            internal readonly List<string> Resources = new List<string>();
            internal int Others;
            internal bool Scripts, Unchecked, OwnName, KeepPossible;

            /// <summary>
            /// A file whose hash could not be read has no Sha256, so it can never be moved aside.
            /// </summary>
            internal bool CanMove { get { return Sha256 != null; } }
            internal bool RequiresWhole { get { return !Loose; } }
            /// <summary>
            /// A file with no hash gives a key ending in "|", and a changed file gives a new key,
            /// so earlier answers stop matching it.
            /// </summary>
            internal string Choice { get { return Key + "|" + Sha256; } }
            internal string Title { get { return Name.Length == 0 ? System.IO.Path.GetFileName(Path) : Name; } }
            /// <summary>
            /// An empty Resources list yields { "other" }, so a conflict always has at least one
            /// feature.
            /// </summary>
            internal string[] Features
            {
                get
                {
                    return Resources.Select(ModConflicts.Feature)
                        .Distinct()
                        .DefaultIfEmpty("other")
                        .ToArray();
                }
            }
        }
        internal sealed class Report
        {
            internal readonly List<Conflict> Conflicts = new List<Conflict>();
            internal readonly List<string> Own = new List<string>();
        }
        internal sealed class Resolution
        {
            internal readonly List<Conflict> Move = new List<Conflict>();
            internal readonly List<Conflict> Kept = new List<Conflict>();
            internal readonly HashSet<string> Ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A stored choice. To is a relative path under Disabled and is set only for "valtaren". Whole
        /// marks a move of an entire package.
        /// </summary>
        internal sealed class Decision
        {
            internal string Key, Sha256, Choice, To;
            internal string Id = "";
            internal long Size;
            internal string[] Resources = new string[0];
            internal bool Whole;
        }

        internal static readonly string[] OwnIds = { "valtaren.index", "valtaren.native-ui" };
        /// <summary>
        /// Matches release file names such as "valtaren.index_1.2.wotmod". A name with a single number,
        /// like "valtaren.index_1.wotmod", fails, because at least one dotted group is required.
        /// </summary>
        static readonly Regex Release = new Regex(@"^(?:valtaren\.index|valtaren-native-ui)_\d+(?:\.\d+){1,3}\.wotmod$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Prefixes are tested in order and the first match wins. They are lower case because
        /// Mounted lowercases every path before it is looked up here.
        /// </summary>
        static readonly string[][] Surfaces =
        {
            new[] { "gui/gameface/_dist/production/battle/battle_page/tabview/", "tab" },
            new[] { "gui/gameface/_dist/production/mono/hangar/main/", "hangar" },
            new[] { "gui/gameface/_dist/production/mono/post_battle/", "results" },
            new[] { "gui/gameface/_dist/production/chunks/lobby/", "achievements" },
            new[] { "gui/flash/battlevehiclemarkers.swf", "markers" },
            new[] { "gui/flash/messengercontrols.swf", "contacts" },
            new[] { "gui/flash/vpisettingsoverlay.swf", "settings" },
            new[] { "scripts/", "core" },
            new[] { "gui/valtaren/", "art" },
        };
        /// <summary>
        /// 512 MiB, which is 536,870,912 bytes. Larger packages are not opened.
        /// </summary>
        const long PackageLimit = 512L * 1024L * 1024L;
        internal const int Schema = 1;
        internal const string Keep = "keep", Valtaren = "valtaren", ValtarenPackage = "valtaren-package";

        /// <summary>
        /// Example: "scripts/client/a.pyc" gives "core", and "gui/other/x.png" matches no prefix
        /// and gives "other".
        /// </summary>
        internal static string Feature(string path)
        {
            foreach (var item in Surfaces)
                if (path.StartsWith(item[0], StringComparison.Ordinal)) return item[1];
            return "other";
        }

        /// <summary>
        /// Opens each package from memory and gathers every mounted path into one ordinal set, with
        /// directory entries left out.
        /// </summary>
        internal static HashSet<string> Resources(IEnumerable<byte[]> packages)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var package in packages)
            using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry item in zip.Entries)
            {
                var key = Mounted(item.FullName);
                if (key != null) result.Add(key);
            }
            return result;
        }

        /// <summary>
        /// Example: "res\\gui\\Flash\\A.swf" becomes "gui/flash/a.swf". Entries outside res/ and
        /// folder entries give null.
        /// </summary>
        internal static string Mounted(string entry)
        {
            var key = entry.Replace('\\', '/');
            return key.EndsWith("/") || !key.StartsWith("res/", StringComparison.OrdinalIgnoreCase) || key.Length == 4 ? null : key.Substring(4).ToLowerInvariant();
        }

        /// <summary>
        /// The first loop checks packages and must run before the loose loop, because it sets
        /// crosshairs, which decides whether the loose hangar page may be kept. ownLoose receives
        /// the resource path and the file path, and returns true to skip a loose file.
        /// </summary>
        internal static Report Scan(string root, string version, ICollection<string> valtaren, ICollection<string> targets, Func<string, string, bool> ownLoose)
        {
            var report = new Report();
            var crosshairs = false;
            var folder = System.IO.Path.Combine(root, "mods", version);
            var hangarMain = "gui/gameface/_dist/production/mono/hangar/main/main.html".ToLowerInvariant();
            foreach (var path in Packages(folder))
            {
                var file = System.IO.Path.GetFileName(path);
                var conflict = new Conflict { Path = path, Key = Relative(root, path) };
                // A package counts as its own by file name when its name is listed in targets,
                // whatever its metadata says.
                var own = targets.Contains(file, StringComparer.OrdinalIgnoreCase);
                try
                {
                    var info = new System.IO.FileInfo(path);
                    conflict.Size = info.Length;
                    // The thrown size error is caught below, so an oversized package is still
                    // reported, but marked Unchecked and with no resources.
                    if (info.Length > PackageLimit) throw new InvalidDataException("size");
                    using (var zip = ZipFile.OpenRead(path))
                    {
                        ReadMeta(zip, conflict);
                        var list = zip.Entries.Select(entry => Mounted(entry.FullName)).Where(item => item != null).Distinct().ToList();
                        // A package with one of the OwnIds is skipped only if its name is a target
                        // or a release name. A release-named copy that is not a target goes into
                        // Own.
                        if (OwnIds.Contains(conflict.Id) && (own || Release.IsMatch(file)))
                        {
                            if (!own) report.Own.Add(path);
                            continue;
                        }
                        conflict.Resources.AddRange(list.Where(valtaren.Contains).OrderBy(item => item, StringComparer.Ordinal));
                        // A crosshairs package whose only overlap is the hangar page is not
                        // treated as a conflict. All() is true on an empty list, so such a package
                        // with no overlap is also skipped, but it leaves crosshairs false.
                        if (Installation.CrosshairsIds.Contains(conflict.Id, StringComparer.OrdinalIgnoreCase)
                            && conflict.Resources.All(item => item == hangarMain))
                        {
                            crosshairs |= conflict.Resources.Count != 0;
                            continue;
                        }
                        // A package with a target name stays in the report even with no overlap,
                        // because it takes a target's name.
                        if (conflict.Resources.Count == 0 && !own) continue;
                        conflict.Others = list.Count(item => !valtaren.Contains(item));
                        conflict.Scripts = list.Any(item => !valtaren.Contains(item) && item.StartsWith("scripts/", StringComparison.Ordinal));
                    }
                }
                catch (Exception error)
                {
                    // Only file and archive errors mark the package Unchecked. Any other exception
                    // stops the scan.
                    if (!(error is InvalidDataException || error is System.IO.IOException
                        || error is UnauthorizedAccessException || error is NotSupportedException || error is ArgumentException))
                        throw;
                    conflict.Unchecked = true;
                }
                conflict.OwnName = own;
                // The hash is taken even for unreadable archives, so such a package can still be
                // moved if the file itself can be read.
                conflict.Sha256 = FileSha(path);
                if (conflict.Sha256 == null) conflict.Unchecked = true;
                report.Conflicts.Add(conflict);
            }
            var loose = System.IO.Path.Combine(root, "res_mods", version);
            if (System.IO.Directory.Exists(loose))
                foreach (var id in valtaren.OrderBy(item => item, StringComparer.Ordinal))
                {
                    var file = LoosePath(loose, id);
                    // Each mounted path is looked for under res_mods, so a loose conflict always
                    // covers exactly one resource.
                    if (file == null || !System.IO.File.Exists(file) || ownLoose(id, file)) continue;
                    var conflict = new Conflict { Path = file, Key = Relative(root, file), Loose = true, Size = new System.IO.FileInfo(file).Length, Sha256 = FileSha(file) };
                    conflict.Resources.Add(id);
                    conflict.Unchecked = conflict.Sha256 == null;
                    var feature = Feature(id);
                    // Only loose files can get KeepPossible, since packages never set it. A loose
                    // file cannot be kept if it is unhashed, under scripts/, the settings overlay,
                    // or the hangar page while a crosshairs package overlaps it.
                    conflict.KeepPossible = !conflict.Unchecked && feature != "core" && feature != "settings" && (id != hangarMain || !crosshairs);
                    report.Conflicts.Add(conflict);
                }
            return report;
        }

        /// <summary>
        /// Example: root "C:\G" and file "C:\G\mods\x\a.wotmod" give "mods/x/a.wotmod". A file
        /// outside the root throws instead.
        /// </summary>
        static string Relative(string root, string file)
        {
            var rooted = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            var full = System.IO.Path.GetFullPath(file);
            if (!full.StartsWith(rooted, StringComparison.OrdinalIgnoreCase)) throw new SetupError("invalid", null);
            return full.Substring(rooted.Length).Replace('\\', '/');
        }

        /// <summary>
        /// Walks one segment at a time and matches names case-insensitively, so "GUI/Flash/a.swf"
        /// finds "gui\flash\A.swf". It returns null on empty, "." or ".." segments, on invalid
        /// characters, on a missing segment, or on a reparse point. The result may be a folder, and
        /// Scan's File.Exists check skips that case.
        /// </summary>
        static string LoosePath(string folder, string path)
        {
            var current = folder;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return null;
                if (!System.IO.Directory.Exists(current)) return null;
                var entry = new System.IO.DirectoryInfo(current).EnumerateFileSystemInfos()
                    .FirstOrDefault(item => item.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (entry == null || (entry.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) return null;
                current = entry.FullName;
            }
            return current;
        }

        /// <summary>
        /// Reads meta.xml at the archive root when it is at most 100,000 bytes uncompressed, with
        /// DTDs prohibited. Missing elements give "". When the XML is malformed, the fields keep
        /// their previous values.
        /// </summary>
        static void ReadMeta(ZipArchive zip, Conflict conflict)
        {
            var entry = zip.GetEntry("meta.xml");
            if (entry == null || entry.Length > 100000) return;
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 100000 };
                using (var stream = entry.Open())
                using (var reader = XmlReader.Create(stream, settings))
                {
                    var root = XDocument.Load(reader).Root;
                    conflict.Id = ((string)root.Element("id") ?? "").Trim();
                    conflict.Name = ((string)root.Element("name") ?? "").Trim();
                    conflict.Version = ((string)root.Element("version") ?? "").Trim();
                }
            }
            catch (XmlException) { }
        }

        /// <summary>
        /// Lazily yields packages whose name is a release or target name and whose metadata id is
        /// one of the OwnIds. An unreadable archive keeps the empty Id and is not yielded.
        /// </summary>
        internal static IEnumerable<string> OwnPackages(string directory, ICollection<string> targets)
        {
            foreach (var path in Packages(directory))
            {
                var file = System.IO.Path.GetFileName(path);
                if (!Release.IsMatch(file) && !targets.Contains(file, StringComparer.OrdinalIgnoreCase)) continue;
                var conflict = new Conflict();
                try { using (var zip = ZipFile.OpenRead(path)) ReadMeta(zip, conflict); }
                catch (InvalidDataException) { } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
                if (OwnIds.Contains(conflict.Id)) yield return path;
            }
        }

        /// <summary>
        /// Collects the non-empty metadata ids of every readable package that is within the size
        /// limit.
        /// </summary>
        internal static HashSet<string> PackageIds(string root, string version)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Packages(System.IO.Path.Combine(root, "mods", version)))
            {
                try
                {
                    if (new System.IO.FileInfo(path).Length > PackageLimit) continue;
                    var conflict = new Conflict();
                    using (var zip = ZipFile.OpenRead(path)) ReadMeta(zip, conflict);
                    if (conflict.Id.Length != 0) ids.Add(conflict.Id);
                }
                catch (InvalidDataException) { }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return ids;
        }

        /// <summary>
        /// Recurses depth-first through subfolders, skips reparse points (folders and files alike),
        /// and matches the extension case-insensitively.
        /// </summary>
        internal static IEnumerable<string> Packages(string directory)
        {
            if (!System.IO.Directory.Exists(directory)) yield break;
            foreach (var entry in new System.IO.DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue;
                if (entry is System.IO.DirectoryInfo)
                    foreach (var path in Packages(entry.FullName)) yield return path;
                else if (entry.Extension.Equals(".wotmod", StringComparison.OrdinalIgnoreCase))
                    yield return entry.FullName;
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex digits, or null when the file cannot be opened or read.
        /// </summary>
        internal static string FileSha(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (System.IO.IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Every conflict must have a valid choice. The first missing or invalid one throws, so a
        /// Resolution is returned only when all conflicts are resolved. Ignore collects the full
        /// path of every resolved conflict.
        /// </summary>
        internal static Resolution Resolve(Report report, IDictionary<string, string> choices)
        {
            var result = new Resolution();
            foreach (var conflict in report.Conflicts)
            {
                string choice = null;
                if (choices != null) choices.TryGetValue(conflict.Choice, out choice);
                if (choice == Keep)
                {
                    if (!conflict.KeepPossible) throw new SetupError("conflictKeepError", conflict.Key);
                    result.Kept.Add(conflict);
                }
                else if (choice == Valtaren || choice == ValtarenPackage)
                {
                    if (!conflict.CanMove) throw new SetupError("conflict", conflict.Key);
                    // Moving a package moves the whole archive, so it needs the explicit
                    // "valtaren-package" choice. A plain "valtaren" is enough only for loose files.
                    if (conflict.RequiresWhole && choice != ValtarenPackage) throw new SetupError("conflictConfirmError", conflict.Key);
                    result.Move.Add(conflict);
                }
                else
                {
                    const string hangarMain = "gui/gameface/_dist/production/mono/hangar/main/main.html";
                    // When no choices are given at all, the more specific errors for the foreign
                    // hangar page and for a crosshairs package come before the general conflict
                    // error.
                    if (choices == null && conflict.Loose && conflict.Resources.Contains(hangarMain)) throw new SetupError("foreign", conflict.Key);
                    if (choices == null && conflict.Id.StartsWith("crosshairs_api", StringComparison.OrdinalIgnoreCase)) throw new SetupError("crosshairs", System.IO.Path.GetFileName(conflict.Path));
                    throw new SetupError("conflict", conflict.Key);
                }
                result.Ignore.Add(conflict.Path);
            }
            return result;
        }

        /// <summary>
        /// Any problem, such as a missing file, a file over 1 MiB, bad JSON, the wrong schema or an
        /// unreadable file, gives an empty or partial list and never throws one of the caught
        /// errors.
        /// </summary>
        internal static List<Decision> ReadDecisions(string root)
        {
            var result = new List<Decision>();
            var file = System.IO.Path.Combine(root, File);
            try
            {
                if (!System.IO.File.Exists(file) || new System.IO.FileInfo(file).Length > 1024 * 1024) return result;
                var top = new JavaScriptSerializer().DeserializeObject(System.IO.File.ReadAllText(file)) as Dictionary<string, object>;
                // The serializer reads 1 as a boxed int, so only an integer schema of 1 passes.
                // "1" or 1.5 do not.
                if (top == null || !object.Equals(top.ContainsKey("schema") ? top["schema"] : null, Schema)) return result;
                object raw;
                if (!top.TryGetValue("decisions", out raw) || !(raw is object[])) return result;
                foreach (var item in (object[])raw)
                {
                    var map = item as Dictionary<string, object>;
                    if (map == null) continue;
                    var decision = new Decision
                    {
                        Key = map.ContainsKey("key") ? map["key"] as string : null,
                        Sha256 = map.ContainsKey("sha256") ? map["sha256"] as string : null,
                        Choice = map.ContainsKey("choice") ? map["choice"] as string : null,
                    };
                    decision.Id = map.ContainsKey("id") ? map["id"] as string ?? "" : "";
                    decision.To = map.ContainsKey("to") ? map["to"] as string : null;
                    decision.Whole = map.ContainsKey("whole") && object.Equals(map["whole"], true);
                    object size;
                    // Sizes outside the int and long types, such as decimals, are ignored and
                    // leave Size at 0.
                    if (map.TryGetValue("size", out size) && (size is int || size is long)) decision.Size = Convert.ToInt64(size);
                    object lines;
                    if (map.TryGetValue("resources", out lines) && lines is object[]) decision.Resources = ((object[])lines).OfType<string>().ToArray();
                    // An entry is kept only with a key and a hash, and either "keep" or "valtaren" with
                    // a target. A stored "valtaren-package" or any other choice is dropped.
                    if (decision.Key != null && decision.Sha256 != null
                        && (decision.Choice == Keep || decision.Choice == Valtaren && decision.To != null)) result.Add(decision);
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>
        /// Stores the choice as "keep" or "valtaren". A package moved with "valtaren" gets Whole set, and
        /// that flag is what marks the move as a whole package.
        /// </summary>
        internal static Decision Record(Conflict conflict, string choice)
        {
            return new Decision
            {
                Key = conflict.Key,
                Sha256 = conflict.Sha256,
                Size = conflict.Size,
                Id = conflict.Id,
                Choice = choice,
                Whole = choice == Valtaren && conflict.RequiresWhole,
                To = choice == Valtaren ? KeepPath(conflict.Key, conflict.Sha256) : null,
                Resources = conflict.Resources.ToArray()
            };
        }

        /// <summary>
        /// The target name depends only on the lowercased key and the hash, so the same file always
        /// maps to the same .bak path, even with different casing. The result is
        /// "mods/configs/valtaren-index/mod-conflicts/disabled/" followed by 64 hex digits and ".bak".
        /// </summary>
        internal static string KeepPath(string key, string sha256)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key.ToLowerInvariant() + "|" + sha256));
                return Disabled.Replace('\\', '/') + "/" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + ".bak";
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark and ends with a newline. The "game" field is
        /// written but never checked by ReadDecisions.
        /// </summary>
        internal static byte[] Encode(string version, IEnumerable<Decision> decisions)
        {
            var root = new Dictionary<string, object>
            {
                { "schema", Schema },
                { "game", version },
                { "decisions", decisions.Select(item =>
                {
                    var map = new Dictionary<string, object>
                    {
                        { "key", item.Key },
                        { "sha256", item.Sha256 },
                        { "size", item.Size },
                        { "id", item.Id },
                        { "choice", item.Choice },
                        { "resources", item.Resources }
                    };
                    // "whole" and "to" are written only for "valtaren", which matches the fields
                    // ReadDecisions needs before it accepts a "valtaren" entry.
                    if (item.Choice == Valtaren) { map["whole"] = item.Whole; map["to"] = item.To; }
                    return map;
                }).ToArray() }
            };
            return new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(root) + "\n");
        }

        /// <summary>
        /// Returns the full paths of kept files that still exist with the recorded hash. A kept
        /// file that changed since the choice is left out.
        /// </summary>
        internal static HashSet<string> Approved(string root)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var decision in ReadDecisions(root).Where(item => item.Choice == Keep))
            {
                var file = System.IO.Path.Combine(root, decision.Key.Replace('/', '\\'));
                if (System.IO.File.Exists(file) && FileSha(file) == decision.Sha256) result.Add(file);
            }
            return result;
        }

        /// <summary>
        /// A conflict is unresolved without a "keep" record for its key and hash, when keeping is
        /// not possible, or when it now covers a resource the record lacks. For example, a record
        /// for ["a"] does not cover a conflict with ["a","b"]. The lookup ignores case, and two
        /// records whose keys differ only in case make ToDictionary throw.
        /// </summary>
        internal static List<Conflict> Unresolved(string root, Report report)
        {
            var decisions = ReadDecisions(root).Where(item => item.Choice == Keep)
                .ToDictionary(item => item.Key + "|" + item.Sha256, StringComparer.OrdinalIgnoreCase);
            return report.Conflicts.Where(conflict =>
            {
                Decision decision;
                return !decisions.TryGetValue(conflict.Choice, out decision) || !conflict.KeepPossible
                    || !conflict.Resources.All(path => decision.Resources.Contains(path));
            }).ToList();
        }
    }
}
