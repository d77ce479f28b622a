/*
 * Every entry point funnels through Exclusive, which takes a per-folder named mutex before Install
 * or Uninstall runs. Those methods only plan: they check the client and loose files, then build an
 * ordered list of FileChange items, where a payload writes a file and a null payload deletes one.
 * Most refusals therefore happen before any file is touched. Apply stages every temporary file
 * first, then commits the list in order and undoes it in reverse if any step fails. In deferred
 * mode the returned Receipt keeps the backups, so the caller decides later whether the changes
 * stay or are rolled back.
 */
namespace FenreRo {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.IO.Compression;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml;
	using System.Xml.Linq;
	using System.Web.Script.Serialization;
	using RalveTra;

	internal static class Installation
	{
		internal const string Config = @"mods\configs\valtaren-index\config.json";
		internal const string Hangar = "gui/gameface/_dist/production/mono/hangar/main/main.html";
		internal const string MainPackage = "valtaren.index_1.2.1.wotmod";
		internal const string NativePackage = "valtaren-native-ui_1.2.1.wotmod";
		internal const string State = @"mods\configs\valtaren-index\install-state.json";
		internal const string BuildInfo = @"mods\configs\valtaren-index\build.json";
		internal const string LegalFolder = @"mods\configs\valtaren-index\legal";
		const string AlphaConfig = @"mods\configs\valtaren-alpha05-rc\config.json";
		/// <summary>
		/// Package ids accepted as the one mod that may supply the hangar page; FindHangarProvider
		/// refuses any other package that carries it.
		/// </summary>
		internal static readonly string[] CrosshairsIds = { "crosshairs_api_1.3" };
		// "auto" is the neutral sentinel -- and the language reported for an install
		// whose configuration names none of these.
		internal static readonly string[] Languages = { "auto", "uk", "en", "ru" };
		internal static readonly string[] LegalDocuments = { "LICENSE.txt", "LICENSE.uk.md", "LICENSE.ru.md", "COPYRIGHT.md", "THIRD_PARTY_NOTICES.md", "PRIVACY.md", "LEGAL-SHA256.txt" };
		/// <summary>
		/// Matches versioned names of this add-on's two packages with two to four numeric parts,
		/// e.g. "valtaren.index_1.0.wotmod" or "valtaren-native-ui_1.2.0.3.wotmod"; PreviousPackages excludes
		/// the current names.
		/// </summary>
		static readonly Regex PreviousPackage = new Regex(
			@"^(?:valtaren\.index|valtaren-native-ui)_\d+(?:\.\d+){1,3}\.wotmod$",
			RegexOptions.IgnoreCase);

		/// <summary>
		/// Reads the embedded resource "valtaren." + name into a new array on every call, so callers
		/// never share a buffer; a missing resource raises SetupError("payload").
		/// </summary>
		internal static byte[] Payload(string name)
		{
			using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("valtaren." + name))
			using (var buffer = new MemoryStream()) {
				if (resource == null) throw new SetupError("payload", name);
				resource.CopyTo(buffer); return buffer.ToArray();
			}
		}
		/// <summary>
		/// UTF-8 without a byte order mark, so written JSON files and the hashed mutex name carry
		/// no preamble.
		/// </summary>
		static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
		/// <summary>
		/// Only a JSON object at the top level is accepted; malformed text, arrays or scalars all
		/// become SetupError("configuration"), which ReadState, SeedTimestamp and CurrentLanguage
		/// catch to fall back.
		/// </summary>
		static Dictionary<string, object> ReadConfig(string content)
		{
			try {
				var value = new JavaScriptSerializer().DeserializeObject(content) as Dictionary<string, object>;
				if (value != null) return value;
			} catch (ArgumentException) {} catch (InvalidOperationException) {}
			throw new SetupError("configuration");
		}
		// An existing alpha.05 profile is edited in place of the stable one.
		static string ActiveConfig(string root)
		{
			// The alpha profile wins whenever it exists, even if unreadable; ReadConfig then fails
			// on it rather than falling back to the stable file.
			var alpha = SafePath(root, AlphaConfig);
			return File.Exists(alpha) ? alpha : SafePath(root, Config);
		}
		// The notice's language, surfaced so the chooser opens on what the operator
		// already has. Anything unrecognized shows as Auto.
		internal static string CurrentLanguage(string root)
		{
			// A null root, a missing file, or any read or parse failure yields "auto", so this
			// never throws for those cases.
			if (root != null) try {
				var path = ActiveConfig(root);
				object stored;
				if (File.Exists(path) && ReadConfig(File.ReadAllText(path)).TryGetValue("language", out stored)
				    && Languages.Contains(stored as string)) return (string)stored;
			}
			catch (SetupError) {}
			catch (IOException) {}
			catch (UnauthorizedAccessException) {}
			return "auto";
		}
		internal static Receipt Run(string root, string language, Action<string> progress,
			IDictionary<string, string> choices = null)
		{
			// Non-deferred: changes are permanent when this returns and the receipt it gets back
			// is empty.
			return Stage(root, language, progress, false, choices);
		}
		internal static Receipt Stage(string root, string language, Action<string> progress, bool deferred,
			IDictionary<string, string> choices = null, bool euConsent = false)
		{
			// The language is checked before the lock is taken, so a bad value fails without
			// touching the folder.
			if (!Languages.Contains(language)) throw new SetupError("configuration");
			Receipt receipt = null;
			// Both upgrade checks run inside the lock, so a second setup instance cannot act
			// between them and the install.
			Exclusive(root, full => {
				UpdateSetup.RequireNoPendingUpgrade(full);
				if (!UpdateSetup.CanInstallBundled(full)) throw new SetupError("clientBusy");
				receipt = Install(full, language, progress, deferred, choices, euConsent);
			});
			return receipt;
		}
		internal static void Remove(string root, Action<string> progress)
		{
			Exclusive(root, full => Uninstall(full, progress, false));
		}
		static void Exclusive(string root, Action<string> action)
		{
			// The raw root is validated before it is normalised; a non-null result is the error
			// key.
			var problem = GameDiscovery.Check(root, false);
			if (problem != null) throw new SetupError(problem);
			root = Path.GetFullPath(root);
			string name;
			// Trailing backslashes are trimmed and the path upper-cased before hashing, so
			// "C:\Game\" and "c:\game" share one lock; hex keeps the name within mutex naming
			// rules, and "Local\" scopes it to the session.
			using (var hasher = SHA256.Create())
				name = @"Local\VALTAREN.Setup." +
					BitConverter.ToString(hasher.ComputeHash(Utf8.GetBytes(root.TrimEnd('\\').ToUpperInvariant()))).Replace("-", "");
			using (var mutex = new Mutex(false, name)) {
				bool acquired;
				// A zero timeout means a second instance fails at once with "busy"; an abandoned
				// mutex passes ownership to this thread, so it counts as acquired.
				try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
				if (!acquired) throw new SetupError("busy");
				// ReleaseMutex is reached only after a successful acquire, because a failed one
				// has already thrown.
				try { action(root); } finally { mutex.ReleaseMutex(); }
			}
		}

		// Foreign mods whose resources the package would replace. A root that is not
		// a game client offers nothing to decide.
		internal static ModConflicts.Report Conflicts(string root)
		{
			// A non-client folder gives an empty report instead of an error, so this can be called
			// while the user is still choosing a folder.
			if (GameDiscovery.Check(root, false) != null) return new ModConflicts.Report();
			var full = Path.GetFullPath(root).TrimEnd('\\');
			const string version = GameDiscovery.Version;
			var payloads = new[] { Payload("mod"), Payload("native") };
			return ScanConflicts(full, version, payloads, new[] { MainPackage, NativePackage }, null);
		}
		internal static ModConflicts.Report ScanConflicts(string root, string version,
			IEnumerable<byte[]> packages, ICollection<string> targets, string recorded)
		{
			var state = ReadState(root);
			return ModConflicts.Scan(root, version, ModConflicts.Resources(packages), targets,
				(path, file) => {
					// This predicate tells the scan whether a loose file belongs to this add-on.
					// Only the hangar page can qualify, and files over about 4 MB are rejected
					// unread. Because && binds tighter than ||, the recorded hash counts only when
					// one was given; otherwise OwnsLoosePage decides.
					if (path != Hangar.ToLowerInvariant()) return false;
					if (new FileInfo(file).Length > 4001000) return false;
					var content = File.ReadAllBytes(file);
					return recorded != null && Sha256(content) == recorded || OwnsLoosePage(content, null, state);
				});
		}

		static Receipt Install(string root, string language, Action<string> progress, bool deferred, IDictionary<string, string> choices, bool euConsent)
		{
			// Checked here so planning fails fast; Apply checks again just before committing.
			EnsureGameClosed(root);
			progress("checking");
			// The returned resource paths are files that res_mods may not override, except the
			// hangar page.
			var stockAssets = VerifyClientResources(root);
			var version = GameDiscovery.Version; var versionDir = Path.Combine("mods", version); var hangar = Path.Combine("res_mods", version);
			var plan = new List<FileChange>();
			var detected = ScanConflicts(root, version,
				new[] { Payload("mod"), Payload("native") }, new[] { MainPackage, NativePackage }, null);
			var resolution = ModConflicts.Resolve(detected, choices);
			// Files in the resolution's Ignore set are exempt from the loose-file checks below and
			// from the provider search.
			var ignore = resolution.Ignore;
			var hangarPlan = CheckHangar(root, version, stockAssets, null, ignore);
			var integrated = hangarPlan.Page;
			var state = ReadState(root);
			foreach (var asset in stockAssets)
			{
				var file = SafePath(root, Path.Combine(hangar, asset));
				if (!File.Exists(file) || ignore.Contains(file)) continue;
				if (asset != Hangar) throw new SetupError("conflict", file);
				if (!OwnsLoosePage(File.ReadAllBytes(file), integrated, state)) throw new SetupError("foreign", file);
				if (integrated == null) plan.Add(new FileChange(file, null));
			}
			if (integrated != null) plan.Add(new FileChange(SafePath(root, Path.Combine(hangar, Hangar)), integrated));
			// Recording the hash of the page written now lets a later install or removal recognise
			// it through OwnsLoosePage.
			state["hangar_page_sha256"] = integrated == null ? null : Sha256(integrated);
			state["crosshairs_package"] = hangarPlan.Provider;
			plan.Add(new FileChange(SafePath(root, State),
				Utf8.GetBytes(new JavaScriptSerializer().Serialize(state) + "\n")));
			// Files the scan attributes to this add-on are deleted before the current packages are
			// written.
			foreach (var file in detected.Own) plan.Add(new FileChange(file, null));
			PlanConflicts(root, resolution, plan);
			plan.Add(new FileChange(SafePath(root, Path.Combine(versionDir, MainPackage)), Payload("mod")));
			// When a provider page is merged, the crosshairs variant of the native package is
			// installed instead of the plain one.
			plan.Add(new FileChange(SafePath(root, Path.Combine(versionDir, NativePackage)), Payload(integrated != null ? "native-crosshairs" : "native")));
			var conf = ActiveConfig(root);
			var existingConfig = File.Exists(conf);
			// An existing profile keeps its settings; a first install starts from the embedded
			// default.
			var valtarenConfig = ReadConfig(existingConfig ? File.ReadAllText(conf) : Utf8.GetString(Payload("config")));
			// XvmSelection.Apply may add its own changes to the plan; its result is stored into
			// the configuration.
			var selection = XvmSelection.Apply(root, version, choices, plan);
			XvmSelection.SetValtarenConfig(valtarenConfig, selection);
			// Only a ticked box turns the public data consent on; every install rewrites it.
			valtarenConfig["public_data_consent"] = euConsent;
			valtarenConfig["public_data_consent_version"] = euConsent ? 1 : 0;
			// Any installation stages an explicit language -- the chooser's Auto
			// included -- so the notice keeps matching its operator from then on.
			valtarenConfig["language"] = language;
			plan.Add(new FileChange(conf, Utf8.GetBytes(new JavaScriptSerializer().Serialize(valtarenConfig) + "\n")));
			var seedFile = SafePath(root, @"mods\configs\valtaren-index\vehicle-catalog.seed.json");
			var seedPayload = Payload("seed");
			// The seed is replaced only when the embedded "saved" value is strictly newer: 5
			// against a file's 3 replaces, 5 against 5 keeps, and a missing file counts as 0. An
			// empty payload is never written.
			if (seedPayload.Length != 0 && SeedTimestamp(Utf8.GetString(seedPayload)) > (File.Exists(seedFile) ? SeedTimestamp(File.ReadAllText(seedFile)) : 0d))
				plan.Add(new FileChange(seedFile, seedPayload));
			// Legal documents are rewritten on every install.
			foreach (var document in LegalDocuments)
				plan.Add(new FileChange(SafePath(root, Path.Combine(LegalFolder, document)), Payload("legal." + document)));
			plan.Add(new FileChange(SafePath(root, BuildInfo), Payload("build")));
			progress("copying");
			return Apply(plan, root, deferred);
		}
		/// <summary>
		/// Turns the user's decisions into plan entries and rewrites the decision record that
		/// Uninstall later reads to restore files.
		/// </summary>
		static void PlanConflicts(string root, ModConflicts.Resolution resolution, List<FileChange> plan)
		{
			var remaining = new List<ModConflicts.Decision>();
			foreach (var conflict in resolution.Move) {
				// Each moved file is copied to a keep path derived from its key and hash. An
				// identical copy already there is reused, while a different one stops the install
				// as foreign.
				var keep = SafePath(root, ModConflicts.KeepPath(conflict.Key, conflict.Sha256));
				var content = File.ReadAllBytes(conflict.Path);
				// Re-hashing at plan time catches a file that changed after the scan.
				if (Sha256(content) != conflict.Sha256) throw new SetupError("conflict", conflict.Key);
				if (File.Exists(keep)) {
					if (ModConflicts.FileSha(keep) != conflict.Sha256)
						throw new SetupError("foreign", keep);
				} else plan.Add(new FileChange(keep, content));
				// The expected hash makes Commit refuse if the file changes between this read and
				// the move.
				plan.Add(new FileChange(conflict.Path, null, conflict.Sha256));
				remaining.Add(ModConflicts.Record(conflict, "valtaren"));
			}
			// Files the user chose to keep must still match the scanned hash, or the decision no
			// longer applies.
			foreach (var kept in resolution.Kept) {
				if (ModConflicts.FileSha(kept.Path) != kept.Sha256)
					throw new SetupError("conflict", kept.Key);
				remaining.Add(ModConflicts.Record(kept, "keep"));
			}
			// Earlier "valtaren" decisions are carried forward unless this run already records the same
			// key and hash, or their kept copy is gone. This lets removal still restore them.
			var offered = new HashSet<string>(remaining.Where(item => item.Choice == "valtaren").Select(item => item.Key + "|" + item.Sha256), StringComparer.OrdinalIgnoreCase);
			foreach (var item in ModConflicts.ReadDecisions(root)) {
				if (item.Choice != "valtaren" || offered.Contains(item.Key + "|" + item.Sha256)
					|| !File.Exists(SafePath(root, item.To))) continue;
				remaining.Add(item);
			}
			var record = SafePath(root, ModConflicts.File);
			// With no decisions left, any existing record is deleted rather than left stale.
			if (remaining.Count != 0) plan.Add(new FileChange(record, ModConflicts.Encode(GameDiscovery.Version, remaining)));
			else if (File.Exists(record)) plan.Add(new FileChange(record, null));
		}
		static Receipt Uninstall(string root, Action<string> progress, bool deferred)
		{
			EnsureGameClosed(root);
			progress("checking");
			var packagesPath = Path.Combine("mods", GameDiscovery.Version); var hangar = Path.Combine("res_mods", GameDiscovery.Version);
			var plan = new List<FileChange>();
			// Every own package in the versioned folder is deleted. The set also tells the restore
			// loop that a target occupied by one of these packages will be free.
			var packages = new HashSet<string>(ModConflicts.OwnPackages(
				SafePath(root, packagesPath), new[] { MainPackage, NativePackage }), StringComparer.OrdinalIgnoreCase);
			foreach (var name in packages) plan.Add(new FileChange(name, null));
			var hangarFile = SafePath(root, Path.Combine(hangar, Hangar));
			if (File.Exists(hangarFile))
			{
				byte[] integrated = null;
				HangarProvider provider = null;
				// A provider error is ignored during removal; the page then counts as owned only
				// through the recorded or known hashes.
				try {
					provider = FindHangarProvider(SafePath(root, packagesPath), new[] { Hangar });
					integrated = provider == null ? null : Integrate(provider);
				} catch (SetupError) {}
				if (OwnsLoosePage(File.ReadAllBytes(hangarFile), integrated, ReadState(root))) plan.Add(new FileChange(hangarFile, null));
			}
			var restore = new List<ModConflicts.Decision>();
			var ledgerIds = ModConflicts.PackageIds(root, GameDiscovery.Version);
			var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Moved-aside files go back to their original paths. A decision stays in the record
			// instead when its kept copy changed, the target is occupied by something other than a
			// package being deleted, an earlier item already claimed the target, or its package id
			// is already in the ledger.
			foreach (var item in ModConflicts.ReadDecisions(root).Where(item => item.Choice == "valtaren")) {
				var to = SafePath(root, item.Key);
				var from = SafePath(root, item.To);
				// A decision whose kept copy has vanished is dropped from the record.
				if (!File.Exists(from)) continue;
				if (ModConflicts.FileSha(from) != item.Sha256 || (File.Exists(to) && !packages.Contains(to)
					|| taken.Contains(to) || item.Id.Length != 0 && ledgerIds.Contains(item.Id))) restore.Add(item);
				else {
					var content = File.ReadAllBytes(from);
					if (Sha256(content) != item.Sha256) throw new SetupError("conflict", item.Key);
					plan.Add(new FileChange(to, content));
					plan.Add(new FileChange(from, null, item.Sha256));
					taken.Add(to);
					// Adding the id stops a second decision with the same id from being restored
					// in this run.
					if (item.Id.Length != 0) ledgerIds.Add(item.Id);
				}
			}
			var record = SafePath(root, ModConflicts.File);
			// Decisions that could not be restored stay on record for a later run.
			if (restore.Count != 0) plan.Add(new FileChange(record, ModConflicts.Encode(GameDiscovery.Version, restore)));
			else if (File.Exists(record)) plan.Add(new FileChange(record, null));
			foreach (var document in LegalDocuments)
				plan.Add(new FileChange(SafePath(root, Path.Combine(LegalFolder, document)), null));
			plan.Add(new FileChange(SafePath(root, State), null));
			plan.Add(new FileChange(SafePath(root, BuildInfo), null));
			// XvmSelection.Restore appends its own reverse changes to the plan.
			XvmSelection.Restore(root, plan);
			progress("removing");
			return Apply(plan, root, deferred);
		}

		internal sealed class HangarProvider
		{
			internal string Name;
			internal byte[] Page;
		}

		/// <summary>
		/// Searches every .wotmod below the directory, skipping this add-on's current and previous
		/// packages and ignored files. Only one package may supply a listed asset, only the hangar
		/// page may be supplied, and the package id must be in CrosshairsIds. Archives that fail to
		/// open as zip files are skipped.
		/// </summary>
		static HangarProvider FindHangarProvider(string directory, string[] assets, ISet<string> ignore = null)
		{
			HangarProvider provider = null;
			var resources = new HashSet<string>(assets.Select(asset => "res/" + asset), StringComparer.OrdinalIgnoreCase);
			var previous = new HashSet<string>(PreviousPackages(directory), StringComparer.OrdinalIgnoreCase)
				{ Path.Combine(directory, MainPackage), Path.Combine(directory, NativePackage) };
			foreach (var package in ModFiles(directory)) {
				if (previous.Contains(package) || ignore != null && ignore.Contains(package)) continue;
				var name = Path.GetFileName(package);
				try {
					using (var archive = ZipFile.OpenRead(package))
						foreach (var entry in archive.Entries.Where(entry => resources.Contains(entry.FullName))) {
							if (!entry.FullName.Equals("res/" + Hangar, StringComparison.OrdinalIgnoreCase) || provider != null) throw new SetupError("conflict", name);
							var id = PackageId(archive);
							// An id that starts with crosshairs_api but is not listed raises the
							// "crosshairs" key; any other id raises "conflict".
							if (!CrosshairsIds.Contains(id, StringComparer.OrdinalIgnoreCase)) throw new SetupError(id.StartsWith("crosshairs_api", StringComparison.OrdinalIgnoreCase) ? "crosshairs" : "conflict", name);
							provider = new HangarProvider { Name = name, Page = Read(entry, name) };
						}
				} catch (InvalidDataException) { }
			}
			return provider;
		}

		internal sealed class HangarPlan
		{
			internal string Provider;
			internal byte[] Page;
			internal string Existing;
			/// <summary>
			/// Derived on each read, so it is null exactly when no provider page exists.
			/// </summary>
			internal string Desired { get { return Page == null ? null : Sha256(Page); } }
		}

		/// <summary>
		/// Existing holds the hash of the current loose page. A caller-supplied recorded hash lets
		/// a page written by an earlier run pass without OwnsLoosePage.
		/// </summary>
		internal static HangarPlan CheckHangar(string root, string version, string[] assets, string recorded = null, ISet<string> ignore = null)
		{
			var directory = SafePath(root, Path.Combine("mods", version));
			var provider = FindHangarProvider(directory, assets, ignore);
			var plan = new HangarPlan { Provider = provider == null ? null : provider.Name,
				Page = provider == null ? null : Integrate(provider) };
			foreach (var asset in assets) {
				var target = SafePath(root, Path.Combine(@"res_mods\" + version, asset));
				if (!File.Exists(target) || ignore != null && ignore.Contains(target)) continue;
				// Any stock asset other than the hangar page, or a page over about 4 MB, is
				// refused before reading.
				if (asset != Hangar || new FileInfo(target).Length > 4001000) throw new SetupError("conflict", asset);
				var current = File.ReadAllBytes(target); plan.Existing = Sha256(current);
				if (plan.Existing != recorded && !OwnsLoosePage(current, plan.Page, ReadState(root))) throw new SetupError("foreign", asset);
			}
			return plan;
		}

		/// <summary>
		/// Returns the trimmed id from meta.xml. A missing entry, a missing element or malformed
		/// XML gives "", which never passes the CrosshairsIds check. DTDs are prohibited and the
		/// document size is capped.
		/// </summary>
		static string PackageId(ZipArchive package)
		{
			var entry = package.GetEntry("meta.xml"); if (entry == null) return "";
			try { var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 100000 };
				using (var stream = entry.Open()) using (var reader = XmlReader.Create(stream, settings)) return ((string)XDocument.Load(reader).Root.Element("id") ?? "").Trim(); }
			catch (XmlException) { return ""; }
		}

		static byte[] Read(ZipArchiveEntry entry, string package)
		{
			// Uses the entry's declared uncompressed size, so an oversized page is refused before
			// it is read.
			if (entry.Length > 4000000) throw new SetupError("crosshairs", package);
			using (var stream = entry.Open()) using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
		}

		/// <summary>
		/// Inserts the stylesheet and script tags just before the only "&lt;/body&gt;". For
		/// example, with the marker at byte 12, the result is bytes 0 to 11, then the tags, then
		/// the page from byte 12 on.
		/// </summary>
		static byte[] Integrate(HangarProvider crosshairs)
		{
			var page = crosshairs.Page;
			var tags = Encoding.ASCII.GetBytes("    <link rel=\"stylesheet\" href=\"./valtaren.css\">\n    <script src=\"./valtaren.js\"></script>\n");
			var marker = Encoding.ASCII.GetBytes("</body>");
			var index = IndexOf(page, marker, 0);
			// A second "</body>", no marker at all, or tags already present (a page that was
			// already merged) makes the page unusable.
			if (index < 0 || IndexOf(page, marker, index + 1) >= 0 || IndexOf(page, tags, 0) >= 0) throw new SetupError("crosshairs", crosshairs.Name);
			return page.Take(index).Concat(tags).Concat(page.Skip(index)).ToArray();
		}

		/// <summary>
		/// Ownership checks run in order: an exact match with the page about to be written, then
		/// the hash recorded in state. After that, when an embedded legacy list exists, only that
		/// list is checked; otherwise only the fixed hash is.
		/// </summary>
		static bool OwnsLoosePage(byte[] existing, byte[] page, Dictionary<string, object> state)
		{
			if (page != null && existing.SequenceEqual(page)) return true;
			var hash = Sha256(existing);
			object recorded;
			if (state.TryGetValue("hangar_page_sha256", out recorded) && hash.Equals(recorded as string, StringComparison.OrdinalIgnoreCase)) return true;
			if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("valtaren.legacy-pages") != null)
				return Utf8.GetString(Payload("legacy-pages")).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
					.Any(line => line.Trim().Equals(hash, StringComparison.OrdinalIgnoreCase));
			return hash == "b2f5339f31cce72d0e5482b6f174f504aedb87200b86fbee1d6bb7508aa08743";
		}
		/// <summary>
		/// A missing or unparsable state gives an empty dictionary; I/O errors still propagate.
		/// </summary>
		static Dictionary<string, object> ReadState(string root)
		{
			var path = SafePath(root, State);
			try { if (File.Exists(path)) return ReadConfig(File.ReadAllText(path)); }
			catch (SetupError) {}
			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Lowercase 64-character hex; the loose-page comparisons elsewhere ignore case.
		/// </summary>
		internal static string Sha256(byte[] data)
		{
			using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// Naive byte search; a needle longer than the data, or a start past the last possible
		/// position, returns -1 without looping.
		/// </summary>
		static int IndexOf(byte[] data, byte[] needle, int start)
		{
			for (var i = start; i <= data.Length - needle.Length; i++) {
				var ok = 0; while (ok < needle.Length && data[i + ok] == needle[ok]) ok++;
				if (ok == needle.Length) return i;
			}
			return -1;
		}

		/// <summary>
		/// "saved" may deserialise as a number or a string, so it is rendered invariantly and
		/// parsed back: 12.5 becomes "12.5", then 12.5. Anything unparsable counts as 0.
		/// </summary>
		static double SeedTimestamp(string content)
		{
			try {
				object saved; double value;
				if (ReadConfig(content).TryGetValue("saved", out saved)
				    && double.TryParse(Convert.ToString(saved, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
			} catch (SetupError) {}
			return 0d;
		}

		/// <summary>
		/// Each embedded line is "package|entry|sha256". Rows are grouped so each client archive is
		/// opened once. A missing package or entry, a hash mismatch or an unreadable archive all
		/// raise "resources". Entry paths are returned for every row.
		/// </summary>
		static string[] VerifyClientResources(string root)
		{
			var lines = Utf8.GetString(Payload("stock")).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			var rows = lines.Select(line => line.Split('|')).ToArray();
			// The file is the client's fact and nothing is blessed in advance: a repack under the
			// same name fails the digest of the exact game it rewrote, which is what must happen.
			foreach (var set in rows.GroupBy(row => row[0])) {
				var path = Path.Combine(root, "res", "packages", set.Key);
				if (!File.Exists(path)) throw new SetupError("resources");
				try { using (var archive = ZipFile.OpenRead(path))
				using (var digest = SHA256.Create())
					foreach (var row in set) {
						var entry = archive.GetEntry(row[1]); if (entry == null) throw new SetupError("resources");
						using (var stream = entry.Open()) {
							var hash = BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "");
							if (!hash.Equals(row[2], StringComparison.OrdinalIgnoreCase)) throw new SetupError("resources");
						}
					} }
				catch (InvalidDataException) { throw new SetupError("resources"); }
			}
			return rows.Select(row => row[1]).ToArray();
		}

		/// <summary>
		/// Only the top level is searched and reparse points are skipped; ToList fixes the result
		/// before the caller builds its set.
		/// </summary>
		internal static IEnumerable<string> PreviousPackages(string directory)
		{
			if (!Directory.Exists(directory)) return Enumerable.Empty<string>();
			return new DirectoryInfo(directory)
				.EnumerateFiles("*.wotmod")
				.Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0
					&& PreviousPackage.IsMatch(file.Name)
					&& !file.Name.Equals(MainPackage, StringComparison.OrdinalIgnoreCase)
					&& !file.Name.Equals(NativePackage, StringComparison.OrdinalIgnoreCase))
				.Select(file => file.FullName)
				.ToList();
		}

		/// <summary>
		/// Lazily walks subfolders, skipping any file or folder that is a reparse point, so links
		/// are never followed.
		/// </summary>
		static IEnumerable<string> ModFiles(string directory)
		{
			if (!Directory.Exists(directory)) yield break;
			foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos()) {
				if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
				var child = entry as DirectoryInfo;
				if (child != null) {
					foreach (var nested in ModFiles(child.FullName)) yield return nested;
					continue;
				}
				if (!entry.Extension.Equals(".wotmod", StringComparison.OrdinalIgnoreCase)) continue;
				yield return entry.FullName;
			}
		}

		// Writes stay inside a package directory below the client root and never follow an
		// existing ancestor that Windows classifies as a link or reparse point. This does not
		// defend against external filesystem races unavailable to this unelevated process.
		internal static string SafePath(string root, string relative)
		{
			// Each segment is appended and checked in turn. Empty segments from doubled or edge
			// separators, ".", "..", and anything containing a colon are rejected; "mods\..\x"
			// fails at "..". Ancestors that do not exist yet pass, and the root itself is not
			// checked.
			var current = root;
			foreach (var part in relative.Split(new[] { '/', '\\' })) {
				if (part.Length == 0 || part == "." || part == ".." || part.IndexOf(':') >= 0)
					throw new SetupError("destination");
				current = Path.Combine(current, part);
				try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
					throw new SetupError("destination", current); }
				catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
			}
			return current;
		}

		static void EnsureGameClosed(string root)
		{
			// The appended separator keeps "C:\Game" from matching a process under "C:\Games".
			var installed = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			foreach (var process in Process.GetProcessesByName("WorldOfTanks")) using (process) {
				// A process whose module path cannot be read counts as running and blocks the
				// install; one that has already exited is ignored.
				try { if (process.MainModule.FileName.StartsWith(installed, StringComparison.OrdinalIgnoreCase))
					throw new SetupError("running"); }
				catch (Win32Exception) { throw new SetupError("running"); }
				catch (InvalidOperationException) {}
			}
		}

		/// <summary>
		/// Nothing visible changes until every temporary file is staged. Before each commit, the
		/// client state is re-checked against the snapshot. On any failure, changes are undone in
		/// reverse, and a committed item is undone only if the client is still unchanged. If any
		/// undo fails, "rollback" replaces the original error and backups are kept.
		/// </summary>
		static Receipt Apply(List<FileChange> plan, string root, bool deferred)
		{
			var committedTransactionActionsCleaned = true;
			var committed = false;
			var clientState = UpdateSetup.RequireClientReady(root);
			try {
				try {
					foreach (var change in plan) change.Stage();
					EnsureGameClosed(root);
					foreach (var change in plan) {
						UpdateSetup.RequireUnchanged(root, clientState);
						change.Commit();
					}
					// The last observation bounds the interval that can miss the game.
					// A process launched between it and the return observes this receipt.
					UpdateSetup.RequireUnchanged(root, clientState);
					committed = true;
				} catch {
					for (var i = plan.Count - 1; i >= 0; i--) {
						// When the client check throws, this item's Rollback is skipped and the
						// rollback is marked unclean.
						try { if (plan[i].HasCommitted) UpdateSetup.RequireUnchanged(root, clientState); plan[i].Rollback(); }
						catch (SetupError) { committedTransactionActionsCleaned = false; }
						catch (IOException) { committedTransactionActionsCleaned = false; }
						catch (UnauthorizedAccessException) { committedTransactionActionsCleaned = false; }
					}
					if (!committedTransactionActionsCleaned) throw new SetupError("rollback");
					throw;
				}
			} finally {
				// Uncertainty after a commit preserves only the affected receipts; uncommitted
				// failures always clean up their own actions.
				if (!committed || !deferred)
					foreach (var change in plan) change.Clean(committedTransactionActionsCleaned);
			}
			// A non-deferred success returns an empty receipt, so its Commit and Rollback do
			// nothing.
			return deferred ? new Receipt(plan) : new Receipt(new List<FileChange>());
		}

		/// <summary>A staged package receipt whose affirmation makes changes permanent.</summary>
		internal sealed class Receipt
		{
			private readonly List<FileChange> plan;
			private bool open = true;
			internal Receipt(List<FileChange> plan) { this.plan = plan; }
			internal int Count { get { return plan.Count; } }
			internal void Commit()
			{
				// Only the first call acts; Commit deletes the kept backups and temporary files,
				// making the changes final.
				if (!open) return;
				open = false;
				foreach (FileChange change in plan) change.Clean(true);
			}
			internal void Rollback()
			{
				if (!open) return;
				// Closed before undoing, so a second call is a no-op even when this one throws;
				// backups are kept if any undo failed.
				open = false;
				var clean = true;
				for (var i = plan.Count - 1; i >= 0; i--) {
					try { plan[i].Rollback(); }
					catch (IOException) { clean = false; }
					catch (UnauthorizedAccessException) { clean = false; }
				}
				foreach (FileChange change in plan) change.Clean(clean);
				if (!clean) throw new SetupError("rollback");
			}
		}

		internal sealed class FileChange
		{
			/// <summary>
			/// The temporary and backup names share a random suffix per instance, so two changes to
			/// the same path never collide.
			/// </summary>
			readonly string path, incoming, backup;
			readonly byte[] payload;
			readonly string expectedRemoval;
			bool changed, hadFile;
			internal string Target { get { return path; } }
			internal byte[] Content { get { return payload; } }
			/// <summary>
			/// A null payload means delete; expectedRemoval is the hash the removed file must have.
			/// </summary>
			internal FileChange(string path, byte[] payload, string expectedRemoval = null)
			{
				this.path = path; this.payload = payload; this.expectedRemoval = expectedRemoval;
				var suffix = ".valtaren-" + Guid.NewGuid().ToString("N");
				incoming = path + suffix + ".tmp"; backup = path + suffix + ".bak";
			}
			internal void Stage()
			{
				if (payload == null) return;
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// CreateNew refuses to overwrite an existing temporary file.
				using (var output = new FileStream(incoming, FileMode.CreateNew, FileAccess.Write, FileShare.None))
					output.Write(payload, 0, payload.Length);
			}
			/// <summary>
			/// File.Replace swaps in the staged file and keeps the original as a backup; a deletion
			/// moves the original to the backup, so Rollback can restore it either way.
			/// </summary>
			internal void Commit()
			{
				hadFile = File.Exists(path);
				try {
					if (payload == null) { if (hadFile) File.Move(path, backup); }
					else if (hadFile) File.Replace(incoming, path, backup);
					else File.Move(incoming, path);
					// Only deleting a file that was absent leaves nothing to undo.
					changed = hadFile || payload != null;
					// The check runs after the move, so a mismatch throws with the backup present
					// and Apply restores it.
					if (expectedRemoval != null && (!hadFile || ModConflicts.FileSha(backup) != expectedRemoval))
						throw new SetupError("conflict", path);
				} catch {
					// File.Replace may fail only after moving the original target away.
					changed = File.Exists(backup);
					throw;
				}
			}
			internal bool HasCommitted { get { return changed; } }
			/// <summary>
			/// Restores the backup over a new file, moves it back when the path is now empty, or
			/// deletes a file that did not exist before.
			/// </summary>
			internal void Rollback()
			{
				if (!changed) return;
				if (hadFile && File.Exists(path)) File.Replace(backup, path, null);
				else if (hadFile) File.Move(backup, path);
				else File.Delete(path);
			}
			/// <summary>
			/// Temporary files are always removed, backups only on request; delete errors are
			/// ignored.
			/// </summary>
			internal void Clean(bool deleteBackup)
			{
				BestEffortDelete(incoming);
				if (deleteBackup) BestEffortDelete(backup);
			}
			static void BestEffortDelete(string name) { try { File.Delete(name); } catch (IOException) {} catch (UnauthorizedAccessException) {} }
		}
	}
}
