/*
 * Installs and removes a mod in a game folder by building a list of file changes and applying them
 * as one transaction. Stage and Remove first take a per-folder named mutex through Exclusive.
 * Install or Uninstall then check that the game is closed, verify stock client resources and
 * resolve clashing packages, adding FileChange entries to a plan. Apply writes every payload to a
 * temporary file, checks the game once more, and commits each change with a backup, rolling all of
 * them back in reverse order on any failure. Install state in install-state.json records the
 * merged hangar page hash and its provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Reflection;

namespace FenreRo {
  internal static class Installation {
    /// <summary>
    /// Matches earlier build names, for example "valtaren.index_1.1.0.wotmod" or
    /// "valtaren-native-ui_1.2.0.3.wotmod": a prefix, an underscore, two to four dotted numbers, then
    /// the extension.
    /// </summary>
    private static readonly Regex PreviousPackage = new Regex(
      @"^(?:valtaren\.index|valtaren-native-ui)_\d+(?:\.\d+){1,3}\.wotmod$",
      RegexOptions.IgnoreCase);
    /// <summary>
    /// UTF-8 without a byte-order mark, so written JSON files start directly with the opening
    /// brace.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    internal const string Config = @"mods\configs\valtaren-index\config.json";
    /// <summary>
    /// When this file exists, ActiveConfig reads and writes it in place of Config.
    /// </summary>
    private const string AlphaConfig = @"mods\configs\valtaren-alpha05-rc\config.json";
    /// <summary>
    /// Forward-slash path used both as a zip entry name and, through SafePath, which splits on
    /// either separator, as a loose file path.
    /// </summary>
    internal const string Hangar = "gui/gameface/_dist/production/mono/hangar/main/main.html";
    internal const string MainPackage = "valtaren.index_1.2.1.wotmod";
    internal const string NativePackage = "valtaren-native-ui_1.2.1.wotmod";
    internal static readonly string[] CrosshairsIds = new[] { "crosshairs_api_1.3" };
    internal const string State = @"mods\configs\valtaren-index\install-state.json";
    internal const string BuildInfo = @"mods\configs\valtaren-index\build.json";
    internal static readonly string[] Languages = { "auto", "uk", "en", "ru" };
    internal static readonly string[] LegalDocuments = { "LICENSE.txt", "LICENSE.uk.md", "LICENSE.ru.md", "COPYRIGHT.md", "THIRD_PARTY_NOTICES.md" };
    internal const string LegalFolder = @"mods\configs\valtaren-index\legal";

    /// <summary>
    /// Reads the embedded resource named "valtaren." plus name, so Payload("mod") reads "valtaren.mod"; a
    /// missing resource raises SetupError("payload", name).
    /// </summary>
    internal static byte[] Payload(string name) {
      var assembly = Assembly.GetExecutingAssembly();
      using (Stream stream = assembly.GetManifestResourceStream("valtaren." + name))
      using (var output = new MemoryStream()) {
        if (stream == null) throw new SetupError("payload", name);
        stream.CopyTo(output);
        return output.ToArray();
      }
    }

    /// <summary>
    /// Accepts only a JSON object at the top level; arrays, scalars and malformed text all end in
    /// SetupError("configuration").
    /// </summary>
    private static Dictionary<string, object> ReadConfig(string content) {
      try {
        var deserialized = new JavaScriptSerializer().DeserializeObject(content) as Dictionary<string, object>;
        if (deserialized != null) return deserialized;
      } catch (ArgumentException) {
      } catch (InvalidOperationException) {
      }
      throw new SetupError("configuration");
    }

    /// <summary>
    /// Returns the alpha path when that file exists, otherwise the regular path whether or not it
    /// exists.
    /// </summary>
    private static string ActiveConfig(string root) {
      var alpha = SafePath(root, AlphaConfig);
      return File.Exists(alpha) ? alpha : SafePath(root, Config);
    }

    /// <summary>
    /// Returns the saved language only when it is one of Languages; a null root, missing or
    /// unreadable file, bad JSON or unknown value all give "auto".
    /// </summary>
    internal static string CurrentLanguage(string root) {
      if (root != null) {
        try {
          var config = ActiveConfig(root);
          object existing;
          if (File.Exists(config) && ReadConfig(File.ReadAllText(config)).TryGetValue("language", out existing) &&
              Languages.Contains(existing as string)) return (string)existing;
        } catch (SetupError) {
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
      return "auto";
    }

    /// <summary>
    /// Applies and cleans up at once, so the returned Receipt holds an empty plan.
    /// </summary>
    internal static Receipt Run(string root, string language, Action<string> progress, IDictionary<string, string> choices = null) {
      return Stage(root, language, progress, false, choices);
    }

    /// <summary>
    /// The language is validated before the folder lock is taken. With deferred true, the returned
    /// Receipt keeps the backups until its Commit or Rollback is called.
    /// </summary>
    internal static Receipt Stage(string root, string language, Action<string> progress, bool deferred, IDictionary<string, string> choices = null, bool euConsent = false) {
      if (!Languages.Contains(language)) throw new SetupError("configuration");
      Receipt receipt = null;
      Exclusive(root, delegate(string full) {
        RequireNoAutomaticPilot(full);
        receipt = Install(full, language, progress, deferred, choices, euConsent);
      });
      return receipt;
    }

    /// <summary>
    /// Folder under the user's local application data holding the update profile read by
    /// RequireNoAutomaticPilot.
    /// </summary>
    internal static string UpdateSystemHome {
      get {
        return Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "VALTAREN", "UpdateSystem");
      }
    }

    /// <summary>
    /// Throws SetupError("updatePilot") only when the profile names this same game folder and has
    /// automatic updates on. A missing profile, one over 8192 bytes, an unreadable or non-object
    /// profile, a missing or non-string root, or an invalid root path all let setup continue.
    /// </summary>
    internal static void RequireNoAutomaticPilot(string root) {
      var profilePath = Path.Combine(UpdateSystemHome, "profile.json");
      Dictionary<string, object> profile;
      try {
        if (!File.Exists(profilePath) || new FileInfo(profilePath).Length > 8192) return;
        var raw = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(profilePath)) as Dictionary<string, object>;
        if (raw == null) return;
        profile = raw;
      } catch (IOException) { return; }
      catch (UnauthorizedAccessException) { return; }
      catch (ArgumentException) { return; }
      catch (InvalidOperationException) { return; }
      object associated;
      if (!profile.TryGetValue("root", out associated) || !(associated is string)) return;
      string profileRoot;
      try {
        // Both paths are normalized and stripped of trailing backslashes, so "C:\Game\" and
        // "C:\Game" compare equal, ignoring case.
        profileRoot = Path.GetFullPath((string)associated).TrimEnd('\\');
      } catch (ArgumentException) { return; }
      catch (NotSupportedException) { return; }
      catch (PathTooLongException) { return; }
      var gameRoot = Path.GetFullPath(root).TrimEnd('\\');
      if (!profileRoot.Equals(gameRoot, StringComparison.OrdinalIgnoreCase)) return;
      // The "automatic_updates" flag takes priority, and "mode" equal to "auto" counts only when
      // that flag is absent; {"automatic_updates": false, "mode": "auto"} does not block.
      var automatic = profile.TryGetValue("automatic_updates", out associated)
        ? Equals(associated, true)
        : profile.TryGetValue("mode", out associated) && Equals(associated, "auto");
      if (automatic) throw new SetupError("updatePilot");
    }

    internal static void Remove(string root, Action<string> progress) {
      Exclusive(root, delegate(string full) { Uninstall(full, progress, false); });
    }

    /// <summary>
    /// Takes a non-blocking session-local mutex whose name is the SHA-256 of the upper-cased path,
    /// so two setups on one folder exclude each other while setups on different folders do not. A
    /// held mutex raises "busy" at once, and an abandoned one counts as acquired.
    /// </summary>
    private static void Exclusive(string root, Action<string> action) {
      var error = GameDiscovery.Check(root, false);
      if (error != null) throw new SetupError(error);
      root = Path.GetFullPath(root);
      string name;
      using (var sha = SHA256.Create()) {
        name = @"Local\VALTAREN.Setup." + BitConverter.ToString(
          sha.ComputeHash(Utf8.GetBytes(root.TrimEnd('\\').ToUpperInvariant()))).Replace("-", "");
      }
      using (var mutex = new Mutex(false, name)) {
        bool held;
        try { held = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { held = true; }
        if (!held) throw new SetupError("busy");
        try { action(root); }
        finally { mutex.ReleaseMutex(); }
      }
    }

    internal static ModConflicts.Report Conflicts(string root) {
      // A folder that fails the game check yields an empty report instead of an exception.
      if (GameDiscovery.Check(root, false) != null) return new ModConflicts.Report();
      var full = Path.GetFullPath(root).TrimEnd('\\');
      const string version = GameDiscovery.Version;
      return ScanConflicts(full, version, new[] { Payload("mod"), Payload("native") },
        new[] { MainPackage, NativePackage }, null);
    }

    /// <summary>
    /// Only the loose hangar page can be claimed as ours. It counts when it is at most 4001000
    /// bytes and either matches the recorded hash or is accepted by OwnsLoosePage; every other path
    /// returns false.
    /// </summary>
    internal static ModConflicts.Report ScanConflicts(
        string root, string version, IEnumerable<byte[]> packages, ICollection<string> targets, string recorded) {
      var state = ReadState(root);
      return ModConflicts.Scan(root, version, ModConflicts.Resources(packages), targets,
        (path, file) => {
          if (path == Hangar.ToLowerInvariant()) {
            if (new FileInfo(file).Length > 4001000L) return false;
            var content = File.ReadAllBytes(file);
            return (recorded != null && Sha256(content) == recorded) ||
              OwnsLoosePage(content, null, state);
          }
          return false;
        });
    }

    /// <summary>
    /// The whole plan is built before anything is written. Stock resources are verified first
    /// because their list names the loose files to check. Conflicts are resolved before the hangar
    /// check so that ignored files are skipped there. Apply then commits every entry together.
    /// </summary>
    private static Receipt Install(
        string root, string language, Action<string> progress, bool deferred,
        IDictionary<string, string> choices, bool euConsent) {
      EnsureGameClosed(root);
      progress("checking");
      var stock = VerifyClientResources(root);
      var mods = Path.Combine("mods", GameDiscovery.Version);
      var screens = Path.Combine("res_mods", GameDiscovery.Version);
      var plan = new List<FileChange>();
      var report = ScanConflicts(root, GameDiscovery.Version, new[] { Payload("mod"), Payload("native") },
        new[] { MainPackage, NativePackage }, null);
      var resolution = ModConflicts.Resolve(report, choices);
      var ignore = resolution.Ignore;
      var hangarPlan = CheckHangar(root, GameDiscovery.Version, stock, null, ignore);
      var hangarPage = hangarPlan.Page;

      var state = ReadState(root);
      // Any stock asset already present as a loose override blocks install unless the user chose
      // to ignore it. Only the hangar page is tolerated, and only when OwnsLoosePage recognizes
      // it; with no crosshair provider, that page is scheduled for deletion.
      foreach (var file in stock) {
        var target = SafePath(root, Path.Combine(screens, file));
        if (File.Exists(target) && !ignore.Contains(target)) {
          if (file != Hangar) throw new SetupError("conflict", target);
          if (!OwnsLoosePage(File.ReadAllBytes(target), hangarPage, state)) throw new SetupError("foreign", target);
          if (hangarPage == null) plan.Add(new FileChange(target, null));
        }
      }
      // With a provider, the merged page is written over any existing loose page, so no separate
      // delete entry is needed.
      if (hangarPage != null) plan.Add(new FileChange(SafePath(root, Path.Combine(screens, Hangar)), hangarPage, null));
      // Recording the hash lets later runs and uninstall recognize this page even when a fresh
      // merge would produce different bytes.
      state["hangar_page_sha256"] = hangarPage == null ? null : Sha256(hangarPage);
      state["crosshairs_package"] = hangarPlan.Provider;
      plan.Add(new FileChange(SafePath(root, State), Utf8.GetBytes(new JavaScriptSerializer().Serialize(state) + "\n")));
      // Earlier builds of our own packages found by the scan are deleted in the same transaction.
      foreach (var old in report.Own) plan.Add(new FileChange(old, null));
      PlanConflicts(root, resolution, plan);

      plan.Add(new FileChange(SafePath(root, Path.Combine(mods, MainPackage)), Payload("mod")));
      // A separate native package variant is used when a crosshair page was merged.
      plan.Add(new FileChange(SafePath(root, Path.Combine(mods, NativePackage)),
        Payload(hangarPage == null ? "native" : "native-crosshairs")));
      var config = ActiveConfig(root);
      var configExists = File.Exists(config);
      var configObject = ReadConfig(configExists ? File.ReadAllText(config) : Utf8.GetString(Payload("config")));
      var configChanged = XvmSelection.SetValtarenConfig(configObject, XvmSelection.Apply(root, GameDiscovery.Version, choices, plan));
      object existingLanguage;
      // The config is rewritten only when the selection changed it, the file did not exist yet, or
      // the stored language differs; otherwise the existing file stays untouched.
      if (configChanged || !configExists || !configObject.TryGetValue("language", out existingLanguage) ||
          !Equals(existingLanguage, language)) {
        configObject["language"] = language;
        plan.Add(new FileChange(config, Utf8.GetBytes(new JavaScriptSerializer().Serialize(configObject) + "\n")));
      }
      var seed = SafePath(root, @"mods\configs\valtaren-index\vehicle-catalog.seed.json");
      var incoming = Payload("seed");
      // An empty seed payload adds nothing. Otherwise the seed replaces the installed one only
      // when its "saved" value is strictly larger, such as 1700 over 1650, and a missing file
      // counts as 0.
      if (incoming.Length > 0) {
        var incomingTime = SeedTimestamp(Utf8.GetString(incoming));
        if (incomingTime > (File.Exists(seed) ? SeedTimestamp(File.ReadAllText(seed)) : 0d)) plan.Add(new FileChange(seed, incoming));
      }
      foreach (var document in LegalDocuments) plan.Add(new FileChange(SafePath(root, Path.Combine(LegalFolder, document)), Payload("legal." + document)));
      plan.Add(new FileChange(SafePath(root, BuildInfo), Payload("build")));
      progress("copying");
      return Apply(plan, root, deferred);
    }

    /// <summary>
    /// Each moved file is hashed again and must still match what the scan saw. Its copy goes to a
    /// keep path derived from key and hash, and an existing copy is reused only when its hash
    /// matches. The original is deleted with an expected hash, so Commit fails if it changed in
    /// between. Kept files are only verified and recorded.
    /// </summary>
    private static void PlanConflicts(string root, ModConflicts.Resolution resolution, List<FileChange> plan) {
      var decisions = new List<ModConflicts.Decision>();
      foreach (var item in resolution.Move) {
        var keep = SafePath(root, ModConflicts.KeepPath(item.Key, item.Sha256));
        var content = File.ReadAllBytes(item.Path);
        if (Sha256(content) != item.Sha256) throw new SetupError("conflict", item.Key);
        if (File.Exists(keep)) {
          if (ModConflicts.FileSha(keep) != item.Sha256) throw new SetupError("foreign", keep);
        } else {
          plan.Add(new FileChange(keep, content));
        }
        plan.Add(new FileChange(item.Path, null, item.Sha256));
        decisions.Add(ModConflicts.Record(item, "valtaren"));
      }
      foreach (var item in resolution.Kept) {
        if (ModConflicts.FileSha(item.Path) != item.Sha256) throw new SetupError("conflict", item.Key);
        decisions.Add(ModConflicts.Record(item, "keep"));
      }
      // Earlier "valtaren" decisions are carried over when not recorded again in this run and their
      // backup still exists, so uninstall can still restore them.
      var recorded = new HashSet<string>(decisions.Where(item => item.Choice == "valtaren")
        .Select(item => item.Key + "|" + item.Sha256), StringComparer.OrdinalIgnoreCase);
      foreach (var item in ModConflicts.ReadDecisions(root)) {
        if (item.Choice == "valtaren" && !recorded.Contains(item.Key + "|" + item.Sha256) &&
            File.Exists(SafePath(root, item.To))) decisions.Add(item);
      }
      var ledger = SafePath(root, ModConflicts.File);
      // An empty decision list deletes the ledger instead of writing an empty one.
      if (decisions.Count > 0) plan.Add(new FileChange(ledger, ModConflicts.Encode(GameDiscovery.Version, decisions)));
      else if (File.Exists(ledger)) plan.Add(new FileChange(ledger, null));
    }

    /// <summary>
    /// Mirrors Install: it removes our packages, our loose hangar page, legal files, state and
    /// build info, restores moved-aside files and XvmSelection entries, then applies the plan.
    /// </summary>
    private static Receipt Uninstall(string root, Action<string> progress, bool deferred) {
      EnsureGameClosed(root);
      progress("checking");
      var mods = Path.Combine("mods", GameDiscovery.Version);
      var plan = new List<FileChange>();
      var own = new HashSet<string>(ModConflicts.OwnPackages(SafePath(root, mods),
        new[] { MainPackage, NativePackage }), StringComparer.OrdinalIgnoreCase);
      foreach (var package in own) plan.Add(new FileChange(package, null));
      var loose = SafePath(root, Path.Combine("res_mods", GameDiscovery.Version, Hangar));
      // The loose page is deleted only if OwnsLoosePage accepts it, comparing against a fresh
      // merge of the current provider. A failed merge leaves only the hash checks.
      if (File.Exists(loose)) {
        byte[] integrated = null;
        try {
          var provider = FindHangarProvider(SafePath(root, mods), new[] { Hangar });
          integrated = provider == null ? null : Integrate(provider);
        } catch (SetupError) { }
        if (OwnsLoosePage(File.ReadAllBytes(loose), integrated, ReadState(root))) plan.Add(new FileChange(loose, null));
      }
      var unresolved = new List<ModConflicts.Decision>();
      var ids = ModConflicts.PackageIds(root, GameDiscovery.Version);
      var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // A backup is restored only when it still has the recorded hash and its target is empty or
      // held by a package being removed. The target must not be restored already, and no installed
      // package may share its id. Failing entries stay in the ledger, and entries whose backup is
      // gone are dropped.
      foreach (var item in ModConflicts.ReadDecisions(root).Where(item => item.Choice == "valtaren")) {
        var target = SafePath(root, item.Key);
        var backup = SafePath(root, item.To);
        if (!File.Exists(backup)) continue;
        if (ModConflicts.FileSha(backup) != item.Sha256 ||
            File.Exists(target) && !own.Contains(target) ||
            restored.Contains(target) || item.Id.Length > 0 && ids.Contains(item.Id)) {
          unresolved.Add(item);
          continue;
        }
        var content = File.ReadAllBytes(backup);
        // Hashing the bytes actually read catches a file that changed between the check above and
        // the read.
        if (Sha256(content) != item.Sha256) throw new SetupError("conflict", item.Key);
        plan.Add(new FileChange(target, content));
        // Removing the backup with an expected hash makes Commit fail if it changed meanwhile.
        plan.Add(new FileChange(backup, null, item.Sha256));
        restored.Add(target);
        // Adding the id stops a second backup with the same package id from being restored in this
        // run.
        if (item.Id.Length > 0) ids.Add(item.Id);
      }
      var ledger = SafePath(root, ModConflicts.File);
      if (unresolved.Count > 0) plan.Add(new FileChange(ledger, ModConflicts.Encode(GameDiscovery.Version, unresolved)));
      else if (File.Exists(ledger)) plan.Add(new FileChange(ledger, null));
      foreach (var document in LegalDocuments) plan.Add(new FileChange(SafePath(root, Path.Combine(LegalFolder, document)), null));
      plan.Add(new FileChange(SafePath(root, State), null));
      plan.Add(new FileChange(SafePath(root, BuildInfo), null));
      XvmSelection.Restore(root, plan);
      progress("removing");
      return Apply(plan, root, deferred);
    }

    internal sealed class HangarProvider { internal string Name; internal byte[] Page; }

    /// <summary>
    /// Searches every .wotmod under the directory recursively, skipping our current and earlier
    /// packages and any ignored files. Any package carrying a stock asset other than the hangar
    /// page, or a second carrier of that page, raises "conflict". The single carrier must have an
    /// id in CrosshairsIds, otherwise it raises "crosshairs" for other crosshairs_api ids and
    /// "conflict" for the rest. Unreadable zips are skipped.
    /// </summary>
    private static HangarProvider FindHangarProvider(string directory, string[] assets, ISet<string> ignore = null) {
      HangarProvider result = null;
      var resources = new HashSet<string>(assets.Select(asset => "res/" + asset), StringComparer.OrdinalIgnoreCase);
      var mine = new HashSet<string>(PreviousPackages(directory), StringComparer.OrdinalIgnoreCase) {
        Path.Combine(directory, MainPackage), Path.Combine(directory, NativePackage) };
      foreach (var file in ModFiles(directory)) {
        if (mine.Contains(file)) continue;
        if (ignore != null && ignore.Contains(file)) continue;
        var name = Path.GetFileName(file);
        try {
          using (var package = ZipFile.OpenRead(file)) foreach (var entry in package.Entries.Where(entry => resources.Contains(entry.FullName))) {
            // The result != null test also rejects a duplicate entry inside the same package.
            if (!entry.FullName.Equals("res/" + Hangar, StringComparison.OrdinalIgnoreCase) || result != null) throw new SetupError("conflict", name);
            var id = PackageId(package);
            if (!CrosshairsIds.Contains(id, StringComparer.OrdinalIgnoreCase)) {
              throw new SetupError(id.StartsWith("crosshairs_api", StringComparison.OrdinalIgnoreCase) ? "crosshairs" : "conflict", name);
            }
            result = new HangarProvider { Name = name, Page = Read(entry, name) };
          }
        } catch (InvalidDataException) { }
      }
      return result;
    }

    /// <summary>
    /// Provider names the carrier package, Page is the merged page, Existing is the hash of a loose
    /// page on disk, and Desired is the hash of Page.
    /// </summary>
    internal sealed class HangarPlan { internal string Provider; internal byte[] Page; internal string Existing;
      internal string Desired { get { return Page == null ? null : Sha256(Page); } } }

    /// <summary>
    /// Loose overrides of stock assets that exist and are not ignored must be the hangar page of at
    /// most 4001000 bytes. That page must match recorded or be accepted by OwnsLoosePage, otherwise
    /// it raises "foreign".
    /// </summary>
    internal static HangarPlan CheckHangar(string root, string version, string[] assets, string recorded = null,
      ISet<string> ignore = null) {
      var directory = SafePath(root, Path.Combine("mods", version));
      var provider = FindHangarProvider(directory, assets, ignore);
      var result = new HangarPlan { Provider = provider == null ? null : provider.Name, Page = provider == null ? null : Integrate(provider) };
      foreach (var file in assets) {
        var target = SafePath(root, Path.Combine("res_mods", version, file));
        if (!File.Exists(target)) continue;
        if (ignore != null && ignore.Contains(target)) continue;
        if (file != Hangar || new FileInfo(target).Length > 4001000L) throw new SetupError("conflict", file);
        var content = File.ReadAllBytes(target);
        result.Existing = Sha256(content);
        if (result.Existing != recorded && !OwnsLoosePage(content, result.Page, ReadState(root))) throw new SetupError("foreign", file);
      }
      return result;
    }

    /// <summary>
    /// DTDs are prohibited and the document is capped at 100000 characters; a missing meta.xml, a
    /// missing id element or bad XML all give an empty string.
    /// </summary>
    private static string PackageId(ZipArchive package) {
      var entry = package.GetEntry("meta.xml");
      if (entry == null) return "";
      try {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 100000 };
        using (var source = entry.Open())
        using (var reader = XmlReader.Create(source, settings)) {
          return (((string)XDocument.Load(reader).Root.Element("id")) ?? "").Trim();
        }
      } catch (XmlException) { return ""; }
    }

    private static byte[] Read(ZipArchiveEntry entry, string package) {
      // The declared uncompressed length is checked before any bytes are read.
      if (entry.Length > 4000000L) throw new SetupError("crosshairs", package);
      using (var stream = entry.Open())
      using (var output = new MemoryStream()) {
        stream.CopyTo(output);
        return output.ToArray();
      }
    }

    /// <summary>
    /// Inserts our stylesheet and script tags just before the closing body tag, comparing bytes
    /// case-sensitively. The page must hold exactly one "&lt;/body&gt;" and not already hold the
    /// link block, otherwise it raises "crosshairs". For example,
    /// "&lt;p/&gt;&lt;/body&gt;&lt;/html&gt;" becomes "&lt;p/&gt;" plus links plus
    /// "&lt;/body&gt;&lt;/html&gt;".
    /// </summary>
    private static byte[] Integrate(HangarProvider crosshairs) {
      var page = crosshairs.Page;
      var links = Encoding.ASCII.GetBytes("    <link rel=\"stylesheet\" href=\"./valtaren.css\">\n    <script src=\"./valtaren.js\"></script>\n");
      var close = Encoding.ASCII.GetBytes("</body>");
      int index = IndexOf(page, close, 0);
      if (index < 0 || IndexOf(page, close, index + 1) >= 0 || IndexOf(page, links, 0) >= 0) {
        throw new SetupError("crosshairs", crosshairs.Name);
      }
      return page.Take(index).Concat(links).Concat(page.Skip(index)).ToArray();
    }

    /// <summary>
    /// Accepts a loose page as ours when it equals the freshly merged page or matches the hash in
    /// install state. Failing both, it checks the embedded list of earlier page hashes, one per
    /// line, or, when that resource is absent, a single built-in hash.
    /// </summary>
    private static bool OwnsLoosePage(byte[] existing, byte[] page, Dictionary<string, object> state) {
      if (page != null && existing.SequenceEqual(page)) return true;
      var hash = Sha256(existing);
      object recorded;
      if (state.TryGetValue("hangar_page_sha256", out recorded) &&
          hash.Equals(recorded as string, StringComparison.OrdinalIgnoreCase)) {
        return true;
      }
      if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("valtaren.legacy-pages") != null) {
        var hashes = Utf8.GetString(Payload("legacy-pages"));
        return hashes.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
          .Any(line => line.Trim().Equals(hash, StringComparison.OrdinalIgnoreCase));
      }
      return hash == "b2f5339f31cce72d0e5482b6f174f504aedb87200b86fbee1d6bb7508aa08743";
    }

    /// <summary>
    /// Missing or unparseable state gives an empty dictionary that callers can fill and write back;
    /// other read errors propagate.
    /// </summary>
    private static Dictionary<string, object> ReadState(string root) {
      var path = SafePath(root, State);
      try {
        if (File.Exists(path)) return ReadConfig(File.ReadAllText(path));
      } catch (SetupError) { }
      return new Dictionary<string, object>();
    }

    internal static string Sha256(byte[] data) {
      // Returns 64 lowercase hex characters; several callers compare with ordinal equality, so the
      // case matters.
      using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static int IndexOf(byte[] data, byte[] needle, int start) {
      // A plain byte scan that returns -1 when the needle does not fit in the rest of the data,
      // for example when start is past Length minus the needle length.
      for (int index = start; index <= data.Length - needle.Length; index++) {
        int offset = 0;
        while (offset < needle.Length && data[index + offset] == needle[offset]) offset++;
        if (offset == needle.Length) return index;
      }
      return -1;
    }

    /// <summary>
    /// Accepts "saved" as a number or a numeric string, parsed with the invariant culture; anything
    /// else gives 0.
    /// </summary>
    private static double SeedTimestamp(string content) {
      try {
        object saved; double value;
        if (ReadConfig(content).TryGetValue("saved", out saved) &&
            double.TryParse(Convert.ToString(saved, CultureInfo.InvariantCulture),
              NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
      } catch (SetupError) { }
      return 0;
    }

    /// <summary>
    /// Manifest lines are "package|entry|sha256". Each package under res\packages is opened once
    /// and each listed entry is hashed and compared ignoring case. A missing package or entry, a
    /// mismatch or a corrupt zip raises "resources". The entry paths are returned in manifest order
    /// and Install uses them as loose asset paths.
    /// </summary>
    private static string[] VerifyClientResources(string root) {
      var manifest = Utf8.GetString(Payload("stock"))
        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
      var rows = manifest.Select(line => line.Split('|')).ToArray();
      foreach (var group in rows.GroupBy(row => row[0])) {
        var path = Path.Combine(root, "res", "packages", group.Key);
        if (!File.Exists(path)) throw new SetupError("resources");
        try {
          using (var package = ZipFile.OpenRead(path))
          using (var sha = SHA256.Create()) {
            foreach (var row in group) {
              var entry = package.GetEntry(row[1]);
              if (entry == null) throw new SetupError("resources");
              using (var input = entry.Open()) {
                var digest = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                if (!digest.Equals(row[2], StringComparison.OrdinalIgnoreCase)) throw new SetupError("resources");
              }
            }
          }
        } catch (InvalidDataException) { throw new SetupError("resources"); }
      }
      return rows.Select(row => row[1]).ToArray();
    }

    /// <summary>
    /// Looks only at the top level of the directory, skipping reparse points and the current
    /// package names.
    /// </summary>
    internal static IEnumerable<string> PreviousPackages(string directory) {
      if (!Directory.Exists(directory)) return Enumerable.Empty<string>();
      return new DirectoryInfo(directory).EnumerateFiles("*.wotmod")
        .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0 &&
          PreviousPackage.IsMatch(file.Name) &&
          !file.Name.Equals(MainPackage, StringComparison.OrdinalIgnoreCase) &&
          !file.Name.Equals(NativePackage, StringComparison.OrdinalIgnoreCase))
        .Select(file => file.FullName).ToList();
    }

    /// <summary>
    /// Yields .wotmod files lazily and recursively, without following reparse-point files or
    /// folders.
    /// </summary>
    private static IEnumerable<string> ModFiles(string directory) {
      if (!Directory.Exists(directory)) yield break;
      foreach (var item in new DirectoryInfo(directory).EnumerateFileSystemInfos()) {
        if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
        if (item is DirectoryInfo) {
          foreach (var nested in ModFiles(item.FullName)) yield return nested;
        } else if (item.Extension.Equals(".wotmod", StringComparison.OrdinalIgnoreCase)) {
          yield return item.FullName;
        }
      }
    }

    /// <summary>
    /// Joins the parts one by one and rejects empty parts, "." and "..", and any part with a colon,
    /// so "a//b" fails. Each prefix that exists and is a reparse point is refused; missing parts
    /// pass so new files can be targeted.
    /// </summary>
    internal static string SafePath(string root, string relative) {
      string path = root;
      foreach (var part in relative.Split('/', '\\')) {
        if (part.Length == 0 || part == "." || part == ".." || part.Contains(":")) throw new SetupError("destination");
        path = Path.Combine(path, part);
        try {
          if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new SetupError("destination", path);
        } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
      }
      return path;
    }

    private static void EnsureGameClosed(string root) {
      var prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      // Any process with this name whose executable lies under root blocks the run. A process
      // whose module cannot be read also counts as running, while one that exited meanwhile is
      // ignored.
      foreach (var process in Process.GetProcessesByName("WorldOfTanks")) {
        using (process) {
          try {
            if (process.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
              throw new SetupError("running");
            }
          } catch (System.ComponentModel.Win32Exception) {
            throw new SetupError("running");
          } catch (InvalidOperationException) {
          }
        }
      }
    }

    /// <summary>
    /// Commits in two phases: it writes every temp file, checks the game again, then commits each
    /// entry. On failure all entries roll back in reverse order, and a failed rollback replaces the
    /// original error with "rollback". Temp files are always cleaned, and backups are kept only
    /// when rollback failed. A deferred success skips cleanup so the Receipt owns the backups.
    /// </summary>
    private static Receipt Apply(List<FileChange> plan, string root, bool deferred) {
      bool rolled = true, success = false;
      try {
        try {
          foreach (var item in plan) item.Stage();
          EnsureGameClosed(root);
          foreach (var item in plan) item.Commit();
          success = true;
        } catch {
          for (var index = plan.Count - 1; index >= 0; index--) {
            try { plan[index].Rollback(); }
            catch (IOException) { rolled = false; }
            catch (UnauthorizedAccessException) { rolled = false; }
          }
          if (!rolled) throw new SetupError("rollback");
          throw;
        }
      } finally {
        if (!success || !deferred)
          foreach (var item in plan) item.Clean(rolled);
      }
      return deferred ? new Receipt(plan) : new Receipt(new List<FileChange>());
    }

    /// <summary>
    /// Deferred installs end here: the first Commit or Rollback runs, and later calls return
    /// without effect.
    /// </summary>
    internal sealed class Receipt {
      private readonly List<FileChange> plan;
      private bool open = true;

      internal Receipt(List<FileChange> plan) { this.plan = plan; }
      internal int Count { get { return plan.Count; } }

      internal void Commit() {
        if (!open) return;
        open = false;
        foreach (var item in plan) item.Clean(true);
      }

      /// <summary>
      /// Backups are deleted only if every entry rolled back, and the error is raised after
      /// cleanup.
      /// </summary>
      internal void Rollback() {
        if (!open) return;
        open = false;
        bool rolled = true;
        for (int index = plan.Count - 1; index >= 0; index--) {
          try { plan[index].Rollback(); }
          catch (IOException) { rolled = false; }
          catch (UnauthorizedAccessException) { rolled = false; }
        }
        foreach (var item in plan) item.Clean(rolled);
        if (!rolled) throw new SetupError("rollback");
      }
    }

    /// <summary>
    /// A single write or delete of one file, with sibling temp and backup names sharing a random
    /// marker, such as "config.json.valtaren-&lt;32 hex&gt;.tmp". A null payload means delete, and
    /// expectedRemoval requires the replaced or removed file to hash to that value.
    /// </summary>
    internal sealed class FileChange {
      private readonly string path, incoming, backup;
      private readonly byte[] payload;
      private readonly string expectedRemoval;
      private bool hadFile, changed;

      /// <summary>Final path of the destination.</summary>
      internal string Target { get { return path; } }

      /// <summary>Content which would commit to Target.</summary>
      internal byte[] Content { get { return payload; } }

      internal FileChange(string path, byte[] payload, string expectedRemoval = null) {
        this.path = path;
        this.payload = payload;
        this.expectedRemoval = expectedRemoval;
        string marker = ".valtaren-" + Guid.NewGuid().ToString("N");
        incoming = path + marker + ".tmp";
        backup = path + marker + ".bak";
      }

      /// <summary>
      /// Deletes have nothing to stage; CreateNew fails rather than overwrite an existing temp
      /// file.
      /// </summary>
      internal void Stage() {
        if (payload == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var output = new FileStream(incoming, FileMode.CreateNew, FileAccess.Write, FileShare.None))
          output.Write(payload, 0, payload.Length);
      }

      /// <summary>
      /// Moves the old file to the backup, or replaces it in one step while keeping a backup. With
      /// expectedRemoval, the backup is hashed after the move, and a missing file or a mismatch
      /// throws so Apply restores it. On an exception, changed is true only if a backup exists.
      /// </summary>
      internal void Commit() {
        hadFile = File.Exists(path);
        try {
          if (payload == null) {
            if (hadFile) File.Move(path, backup);
          } else if (hadFile) {
            File.Replace(incoming, path, backup);
          } else {
            File.Move(incoming, path);
          }
          changed = hadFile || payload != null;
          if (expectedRemoval != null &&
              (!hadFile || ModConflicts.FileSha(backup) != expectedRemoval)) {
            throw new SetupError("conflict", path);
          }
        } catch {
          changed = File.Exists(backup);
          throw;
        }
      }

      /// <summary>
      /// Puts the backup back over whatever is now at path, moves it back if path is empty, or
      /// deletes a file that did not exist before.
      /// </summary>
      internal void Rollback() {
        if (!changed) return;
        if (hadFile && File.Exists(path)) File.Replace(backup, path, null);
        else if (hadFile) File.Move(backup, path);
        else File.Delete(path);
      }

      /// <summary>
      /// Temp files always go; the backup is kept when asked, so a failed rollback leaves the old
      /// content on disk.
      /// </summary>
      internal void Clean(bool deleteBackup) {
        BestEffortDelete(incoming);
        if (deleteBackup) BestEffortDelete(backup);
      }

      /// <summary>
      /// Deletion errors are swallowed so that cleanup of one entry never stops the others.
      /// </summary>
      private static void BestEffortDelete(string name) {
        try {
          File.Delete(name);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
    }
  }
}
