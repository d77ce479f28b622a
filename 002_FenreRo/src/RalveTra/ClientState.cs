/*
 * Decides whether a local game client may be modified. It reads version.xml, paths.xml and
 * game_info.xml and requires an EU realm, a "v.X #N" version line, exactly one mods path for that
 * version and the client executable, then classifies the client as running, needing repair,
 * patching or stable. Only a stable result carries a stamp, built from the three files and the
 * win64 executable, and Same compares two inspections by fingerprint key and stamp. StockStamp and
 * StockMatches fingerprint and verify the stock packages under res\packages that components depend
 * on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RalveTra {
internal sealed class ClientState {
/// <summary>
/// Matches the whole trimmed text, e.g. "v.1.2.3 #12345" gives version "1.2.3" and build "12345";
/// the build has no leading zero and at most ten digits, and int.TryParse still rejects ten-digit
/// values above int.MaxValue.
/// </summary>
static readonly Regex VersionLine = new Regex(@"\Av\.([0-9.]+)\s+#([1-9][0-9]{0,9})\z");
internal readonly Fingerprint Game;
internal readonly string Stamp;
internal readonly ClientReadiness Readiness;
internal ClientState(Fingerprint game, string stamp, ClientReadiness readiness) { Game = game; Stamp = stamp; Readiness = readiness; }
/// <summary>
/// Null only for Stable; every other readiness, including Unknown, maps to a reason code, so a
/// non-null value means the client must not be changed.
/// </summary>
internal string Block { get { switch (Readiness) { case ClientReadiness.Stable: return null;
case ClientReadiness.ClientRunning: return "game_running";
case ClientReadiness.PatchPendingOrActive: return "client_updating";
case ClientReadiness.RepairRequired: return "client_repair_required";
default: return "client_unknown"; } } }
internal static bool ProcessRunning(string name) { Process[] items = Process.GetProcessesByName(name); try { return items.Length > 0; } finally { foreach (Process p in items) p.Dispose(); } }
internal static bool ProcessRunningIn(string name, string folder) { return ProcessesIn(name, folder).Length > 0; }
internal static int[] ProcessesIn(string name, string folder) {
    // The trailing backslash keeps a folder such as "C:\Games\WoT" from matching executables under
    // "C:\Games\WoT2".
    string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; List<int> ids = new List<int>(); Process[] items = Process.GetProcessesByName(name);
    // Processes whose module path cannot be read, or that exit meanwhile, throw and are skipped,
    // so they are not counted as running in the folder.
    try { foreach (Process p in items) { try { string file = p.MainModule.FileName; if (file != null && file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !p.HasExited) ids.Add(p.Id); } catch (System.ComponentModel.Win32Exception) {} catch (InvalidOperationException) {} catch (NotSupportedException) {} catch (NullReferenceException) {} } }
    finally { foreach (Process p in items) p.Dispose(); }
    return ids.ToArray();
}
static XElement Xml(byte[] data) {
    // DTDs are refused, nothing external is resolved and a document is capped at 512K characters.
    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 512L * 1024L };
    using (MemoryStream stream = new MemoryStream(data, false)) using (XmlReader reader = XmlReader.Create(stream, settings)) return XDocument.Load(reader).Root;
}
internal static ClientState Inspect(string root, Func<string, bool> running) {
    try {
        // Checked before the files are read and again afterwards, so a client started during
        // inspection is still reported as running.
        bool before = running("WorldOfTanks");
        byte[] versionBytes = UpdateFiles.Read(UpdateFiles.PathIn(root, "version.xml"), 512 * 1024);
        byte[] pathsBytes = UpdateFiles.Read(UpdateFiles.PathIn(root, "paths.xml"), 512 * 1024);
        byte[] gameInfoBytes = UpdateFiles.Read(UpdateFiles.PathIn(root, "game_info.xml"), 512 * 1024);
        XElement version = Xml(versionBytes), gi = Xml(gameInfoBytes).Element("game");
        int build;
        Match match = VersionLine.Match((((string)version.Element("version")) ?? "").Trim());
        // Any parse or shape mismatch yields Unknown with no fingerprint and no stamp.
        if (!(match.Success && int.TryParse(match.Groups[2].Value, out build) && version.Element("meta") != null && (((string)version.Element("meta").Element("realm")) ?? "").Trim() == "EU" && gi != null)) return new ClientState(null, null, ClientReadiness.Unknown);
        string ver = match.Groups[1].Value; if (!UpdateFiles.GameVersion.IsMatch(ver)) return new ClientState(null, null, ClientReadiness.Unknown);
        XElement[] resolved = Xml(pathsBytes).Descendants("Path").ToArray(); XElement[] mods = resolved.Where(path => (string)path.Attribute("mask") == "*.wotmod").ToArray();
        // Exactly one *.wotmod path is allowed, it must be "./mods/" plus the parsed version, and
        // that folder must exist.
        if (mods.Length != 1 || mods[0].Value.Trim() != "./mods/" + ver || !Directory.Exists(UpdateFiles.PathIn(root, "mods", ver)) || !File.Exists(UpdateFiles.PathIn(root, "WorldOfTanks.exe"))) return new ClientState(null, null, ClientReadiness.Unknown);
        string[] optional = resolved.Select(path => path.Value.Trim()).Where(path => path.StartsWith("./res_mods/", StringComparison.OrdinalIgnoreCase)).ToArray();
        // A res_mods path is optional, but if any is listed there must be exactly one, for this
        // version, with an existing folder.
        if (optional.Length > 0) { if (optional.Length != 1 || optional[0] != "./res_mods/" + ver || !Directory.Exists(UpdateFiles.PathIn(root, "res_mods", ver))) return new ClientState(null, null, ClientReadiness.Unknown); }
        XElement[] parts = gi.Descendants("version").ToArray(); XElement[] gameParts = parts.Where(part => (string)part.Attribute("name") == "client").ToArray(); if (gameParts.Length != 1) return new ClientState(null, null, ClientReadiness.Unknown);
        // Built before the readiness checks so that running, repair and patching results still
        // report which game was found.
        Fingerprint game = new Fingerprint(ver, build, (string)gameParts[0].Attribute("installed") ?? "");
        if (before || running("WorldOfTanks")) return new ClientState(game, null, ClientReadiness.ClientRunning);
        // A corrupt_parts element with children or text means repair, and this takes priority over
        // a pending patch.
        if (gi.Elements("corrupt_parts").Any(part => part.HasElements || part.Value.Trim().Length > 0)) return new ClientState(game, null, ClientReadiness.RepairRequired);
        // Every version element needs non-empty installed and available attributes that are equal;
        // an update_data entry also counts as patching.
        if ((string)gi.Element("installed") != "true" || parts.Any(part => string.IsNullOrEmpty((string)part.Attribute("installed")) || string.IsNullOrEmpty((string)part.Attribute("available")) || (string)part.Attribute("installed") != (string)part.Attribute("available")) || UpdateFiles.Has(UpdateFiles.PathIn(root, "update_data"))) return new ClientState(game, null, ClientReadiness.PatchPendingOrActive);
        // The shared open lets the executable be read while other processes hold it; the stamp
        // joins the three file digests, the executable length, "/" and its write-time ticks.
        FileInfo exe = new FileInfo(UpdateFiles.PathIn(root, "win64", "WorldOfTanks.exe")); string stamp; using (var stream = exe.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) stamp = UpdateFiles.Sha(versionBytes) + UpdateFiles.Sha(pathsBytes) + UpdateFiles.Sha(gameInfoBytes) + stream.Length + "/" + exe.LastWriteTimeUtc.Ticks;
        // A final check after hashing, so a client launched during stamping never yields Stable.
        if (running("WorldOfTanks")) return new ClientState(game, null, ClientReadiness.ClientRunning);
        return new ClientState(game, stamp, ClientReadiness.Stable);
    } catch (IOException) { return new ClientState(null, null, ClientReadiness.Unknown); } catch (UnauthorizedAccessException) { return new ClientState(null, null, ClientReadiness.Unknown); } catch (XmlException) { return new ClientState(null, null, ClientReadiness.Unknown); } catch (InvalidDataException) { return new ClientState(null, null, ClientReadiness.Unknown); }
}
/// <summary>
/// Only two stable inspections with equal game keys and equal stamps match; a null state or any
/// blocked state never does.
/// </summary>
internal static bool Same(ClientState first, ClientState current) { return first != null && current != null && first.Block == null && current.Block == null && first.Game != null && current.Game != null && first.Game.Key == current.Game.Key && first.Stamp == current.Stamp; }
internal static string StockStamp(string root, IEnumerable<Component> components) {
    // Stock keys have the form "package|entry"; keys "a.pkg|x" and "a.pkg|y" produce one item
    // "a.pkg:length:ticks", and items are sorted ordinally so the result does not depend on
    // component order.
    return string.Join("|", components.SelectMany(item => item.Stock.Keys).Select(key => key.Split('|')[0]).Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal).Select(name => { FileInfo file = new FileInfo(UpdateFiles.PathIn(root, "res", "packages", name)); return name + ":" + file.Length + ":" + file.LastWriteTimeUtc.Ticks; }));
}
internal static bool StockMatches(string root, Component component) {
    // Each package archive is opened once for all requirements that name it.
    foreach (var group in component.Stock.GroupBy(requirement => requirement.Key.Split('|')[0])) using (ZipArchive zip = ZipFile.OpenRead(UpdateFiles.PathIn(root, "res", "packages", group.Key))) {
        // A missing entry, an entry over 32 MiB or a digest that differs from the expected value
        // fails the whole component at once.
        foreach (var requirement in group) { string name = requirement.Key.Split('|')[1]; ZipArchiveEntry entry = zip.GetEntry(name); if (entry == null || entry.Length > 32L * 1024 * 1024) return false; using (Stream stream = entry.Open()) if (UpdateFiles.Sha(UpdateFiles.Read(stream, 32 * 1024 * 1024)) != requirement.Value) return false; }
    }
    return true;
}
}
}
