/*
 * Runs one update pass for the modification and reports its outcome through status files. Main
 * checks the single mode argument and refuses elevated runs. It reads the profile and, for
 * confirmed modes, asks the user first. It then loops: it takes a non-waiting per-root mutex,
 * calls Run, releases the mutex, and polls the client until nothing blocks it. RunContext carries
 * one pass's manifest, plans, hashes and pending writes and removals between the predicate
 * helpers. Status and TryError write status.json to the state folder and mirror it into the game.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FenreRo;
using HangarPlan = FenreRo.Installation.HangarPlan;

namespace RalveTra
{
 internal enum ClientReadiness { Unknown, Stable, ClientRunning, PatchPendingOrActive, RepairRequired }

 internal static class SupportVersions
 {
  internal const string Helper = "1.2.1.0";
  internal const string Updater = "1.2.1.0";
 }

 sealed partial class Updater
 {
  readonly Profile profile;
  readonly Trust trust;
  readonly Func<ClientState> inspect;
  readonly ReleaseFeed feed;
  Fingerprint game;
  string approvedManifest;
  /// <summary>
  /// When true, Status mirrors into the game state folder even if mods/configs does not exist yet.
  /// </summary>
  bool publishNewGameStatus;

  internal Updater(Profile profile, Trust trust, Func<ClientState> inspect)
  {
   this.profile = profile;
   this.trust = trust;
   this.inspect = inspect;
   feed = new ReleaseFeed(profile.State, trust);
  }

  /// <summary>
  /// timestamp and generation come from the same Unix second. A failure writing the state-folder
  /// copy propagates to the caller. The game-side copy swallows IO, data and access errors, so a
  /// failed mirror never aborts the pass. game may still be null here, which gives null version and
  /// part and build 0.
  /// </summary>
  internal void Status(string state, string error, string available = null)
  {
   int now = UpdateFiles.UnixNow();
   byte[] encoded = UpdateFiles.Encode(new {
    schema_version = 1,
    timestamp = now,
    generation = now,
    game_version = game == null ? null : game.Version,
    game_build = game == null ? 0 : game.Build,
    client_part = game == null ? null : game.Part,
    state = state,
    error_code = error,
    available_core = available,
    consent = profile.RequireCurrent(false).AutomaticUpdates ? "auto" : "confirm",
    offline = feed.Offline
   });
   UpdateFiles.Write(UpdateFiles.PathIn(profile.State, "status.json"), encoded, null);
   try
   {
    if (publishNewGameStatus || Directory.Exists(UpdateFiles.PathIn(profile.Root, "mods", "configs")))
     UpdateFiles.Write(UpdateFiles.PathIn(profile.GameState, "status.json"), encoded, null);
   }
   catch (IOException) {}
   catch (InvalidDataException) {}
   catch (UnauthorizedAccessException) {}
  }

  /// <summary>
  /// Schedules older owned packages in the top level of gameDir for removal and records each one's
  /// hash under its name in known. The bootstrap, current core targets, names already being written
  /// and names already scheduled are skipped. Owned names outside OwnPackages are only opened
  /// read-only and closed, so a lock or access error surfaces as an exception and the file stays.
  /// Example: an official old package gets its SHA added to known[name] and its name added to
  /// removals.
  /// </summary>
  static void RemoveEarlierSetupPackages(string gameDir, ICollection<string> coreTargets,
   Dictionary<string, byte[]> writes, HashSet<string> removals,
   IDictionary<string, HashSet<string>> known)
  {
   if (!Directory.Exists(gameDir)) return;
   var official = new HashSet<string>(ModConflicts.OwnPackages(gameDir, coreTargets)
    .Select(path => Path.GetFileName(path)), StringComparer.OrdinalIgnoreCase);
   foreach (string path in Directory.GetFiles(gameDir, "*.wotmod"))
   {
    string name = Path.GetFileName(path);
    if (name == "valtaren.bootstrap.wotmod" || !Transaction.IsOwnedName(name) ||
        coreTargets.Contains(name) || writes.ContainsKey(name) || removals.Contains(name))
     continue;
    if (!official.Contains(name))
    {
     using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {}
     continue;
    }
    string hash = UpdateFiles.FileSha(path);
    HashSet<string> hashes;
    if (!known.TryGetValue(name, out hashes))
     known[name] = hashes = new HashSet<string>(StringComparer.Ordinal);
    hashes.Add(hash);
    removals.Add(name);
   }
  }

  /// <summary>
  /// Keyed by game version, so game must be set before this is read.
  /// </summary>
  string OverlayReceipt
  {
   get { return UpdateFiles.PathIn(profile.State, "crosshairs-" + game.Version + ".sha"); }
  }

  /// <summary>
  /// Reads at most 64 bytes. Content not matching HashPattern is returned as null, so a damaged
  /// receipt counts as absent.
  /// </summary>
  string ReadOverlayReceipt()
  {
   if (!UpdateFiles.Has(OverlayReceipt)) return null;
   string hash = UpdateFiles.Utf8.GetString(UpdateFiles.Read(OverlayReceipt, 64));
   return UpdateFiles.HashPattern.IsMatch(hash) ? hash : null;
  }

  /// <summary>
  /// Stock keys have the form "a|b", and the part after the first bar is passed on. A plan that
  /// needs a page is rejected for a component with no crosshair variant.
  /// </summary>
  HangarPlan CheckCore(Component item, string receipt)
  {
   HangarPlan plan = Installation.CheckHangar(profile.Root, game.Version,
    item.Stock.Keys.Select(key => key.Split('|')[1]).ToArray(), receipt, null);
   if (plan.Page != null && !item.HasCrosshairs)
    throw new InvalidDataException("crosshairs_variant_missing");
   return plan;
  }

  /// <summary>
  /// On success this also records the plan in plans as a side effect. Stock mismatch and the listed
  /// error types yield false; any other exception propagates.
  /// </summary>
  bool PlanCore(Component item, Dictionary<Component, HangarPlan> plans, string receipt)
  {
   try
   {
    if (!ClientState.StockMatches(profile.Root, item)) return false;
    plans.Add(item, CheckCore(item, receipt));
    return true;
   }
   catch (SetupError) { return false; }
   catch (IOException) { return false; }
   catch (InvalidDataException) { return false; }
   catch (UnauthorizedAccessException) { return false; }
  }

  /// <summary>
  /// Replaces, rather than merges, the overlay entry: every plan's existing and desired hash plus
  /// the receipt, with nulls dropped.
  /// </summary>
  static void AddOverlayHashes(Dictionary<string, HashSet<string>> known,
   IEnumerable<HangarPlan> plans, string receipt)
  {
   known[Transaction.HangarOverlay] = new HashSet<string>(plans
    .SelectMany(plan => new[] { plan.Existing, plan.Desired })
    .Concat(new[] { receipt })
    .Where(hash => hash != null), StringComparer.Ordinal);
  }

  /// <summary>
  /// hashes must contain every target, or the lookup throws. A crosshair component also counts as
  /// installed when its native file holds the variant's content.
  /// </summary>
  static bool Installed(Component item, Dictionary<string, string> hashes)
  {
   return item.Targets.All(name => hashes[name] == item.Files[name] ||
    (item.HasCrosshairs && name == item.Native && hashes[name] == item.Files[item.Variant]));
  }

  /// <summary>
  /// Current means the overlay already matches the plan and the native file holds the variant when
  /// a page is planned, or the native content otherwise.
  /// </summary>
  static bool CurrentCore(Component item, HangarPlan plan, Dictionary<string, string> hashes)
  {
   return plan.Existing == plan.Desired &&
    hashes[item.Native] == item.Files[plan.Page == null ? item.Native : item.Variant];
  }

  [STAThread]
  static int Main(string[] args)
  {
   // The support check runs only without elevation. Every other path returns 2 for a bad argument
   // or an elevated process.
   if (args.Length == 2 && args[0] == "--support-check" && !Profile.Elevated())
    return SupportSlots.HealthCheck(args[1]);
   if (args.Length != 1 || !new[] { "--check", "--automatic", "--request", "--repair" }
    .Contains(args[0]) || Profile.Elevated()) return 2;
   Updater updater = null;
   try
   {
    Profile profile = Profile.Read();
    // --repair counts as both manual and confirmed. Run receives "confirmed", or the mode without
    // its leading dashes, such as "check".
    bool manual = args[0] == "--repair";
    bool confirmed = args[0] == "--request" || manual;
    if (profile == null) return 0;
    if (confirmed && !Profile.Confirm(profile)) return 0;
    Func<ClientState> inspect = () => ClientState.Inspect(profile.Root,
     ClientState.ProcessRunning);
    updater = new Updater(profile, Profile.LoadTrust(null), inspect);
    // The 20-minute deadline bounds only the waiting between retries, checked after each 5-second
    // sleep.
    DateTime timeout = DateTime.UtcNow.AddMinutes(20);
    while (true)
    {
     profile.RequireCurrent(false);
     using (Mutex gate = UpdateFiles.Gate(profile.Root))
     { if (!UpdateFiles.Enter(gate, 0)) return 3;
      // A true result from Run asks for another attempt. Unconfirmed modes exit with 3 at once,
      // while confirmed ones release the gate, wait for the client's Block to clear, then retry.
      try { if (!updater.Run(confirmed ? "confirmed" : args[0].Substring(2),
					15000)) return 0; if (!confirmed) return 3; }
      finally { gate.ReleaseMutex(); }
     }
     do
     {
      Thread.Sleep(5000);
      profile.RequireCurrent(false);
      if (DateTime.UtcNow >= timeout) return 0;
     }
     while (inspect().Block != null);
    }
   }
   catch (OperationCanceledException) { return 0; }
   catch (WebException)
   {
    // An offline asset yields 3 for automatic runs so they are retried, and 1 for all other modes.
    if (updater != null) updater.TryError("asset_offline");
    return args[0] == "--automatic" ? 3 : 1;
   }
   catch (Exception err)
   {
    if (updater != null) updater.TryError(err is UnauthorizedAccessException
     ? "access_denied" : "update_failed");
    return 1;
   }
  }

  /// <summary>
  /// An existing transaction.json turns the error into RECOVERY_REQUIRED. Status failures are
  /// swallowed so Main's exit code stands.
  /// </summary>
  void TryError(string reason)
  {
   try
   {
    Status(UpdateFiles.Has(UpdateFiles.PathIn(profile.State, "transaction.json"))
     ? "RECOVERY_REQUIRED" : "ERROR", reason, null);
   }
   catch (IOException) {}
   catch (UnauthorizedAccessException) {}
   catch (InvalidDataException) {}
   catch (OperationCanceledException) {}
  }

  /// <summary>
  /// Holds one pass's state. owner gives the predicate methods access to the updater's private
  /// members.
  /// </summary>
  sealed class RunContext
  {
   public ClientState first;
   public bool automatic;
   public Manifest manifest;
   public bool hasManifest;
   public string gameDir;
   public Component[] protectedStock;
   public string stockStamp;
   public Dictionary<Component, HangarPlan> plans;
   public string overlayReceipt;
   public InstallHistory history;
   public Dictionary<string, Component[]> byType;
   public Dictionary<string, string> hashes;
   public Component[] installed;
   public List<Component> picked;
   public bool bootstrapReady;
   public string available;
   public Dictionary<string, byte[]> writes;
   public HashSet<string> removals;
   public string appliedOverlay;
   public Updater owner;
   /// <summary>
   /// Throws IOException with a reason code if the profile, manifest expiry, stock stamp or any
   /// planned hangar target changed since planning. An Expires equal to the current second already
   /// counts as expired.
   /// </summary>
   public void Revalidate()
   { owner.profile.RequireCurrent(false);
    if (hasManifest && manifest.Expires <= UpdateFiles.UnixNow())
     throw new IOException("manifest_expired");
    if (ClientState.StockStamp(owner.profile.Root, protectedStock) != stockStamp)
     throw new IOException("stock_changed");
    foreach (Component component in protectedStock)
    { HangarPlan plan = owner.CheckCore(component, overlayReceipt);
     if (plan.Desired != plans[component].Desired)
      throw new IOException("hangar_provider_changed"); }
   }
   /// <summary>
   /// With no manifest the result is empty. Core items survive only when PlanCore succeeds, which
   /// fills plans, so IsCurrent and HangarChanged can later index plans for them.
   /// </summary>
   public Component[] Eligible(string kind)
   {
    return hasManifest ? manifest.Eligible(owner.trust, owner.game, kind)
     .Where(KeepEligible)
     .ToArray() : new Component[0];
   }
   public string GameFileSha(string name)
   { return UpdateFiles.FileSha(UpdateFiles.PathIn(gameDir, name)); }
   public bool IsInstalled(Component item) { return Installed(item, hashes); }
   public bool IsCurrent(Component item)
   { return installed.Contains(item) && (item.Kind != "core" ||
      CurrentCore(item, plans[item], hashes)); }
   /// <summary>
   /// Requires a "bootstrap" entry in byType. Example: with the core floor at 2.0, version 1.9 is
   /// refused even when a bootstrap is ready.
   /// </summary>
   public bool CanInstallCore(Component item) { return item.Version >= history.Floor("core") &&
     (bootstrapReady || byType["bootstrap"].Length != 0 || item.StandaloneUi); }
   public bool NotInstalled(Component item) { return !installed.Contains(item); }
   public void ReportVerifying() { owner.Status("VERIFYING", first.Block, available); }
   public bool NotWritten(string file) { return !writes.ContainsKey(file); }
   public bool HangarChanged(Component item)
   { return owner.CheckCore(item, overlayReceipt).Desired != plans[item].Desired; }
   /// <summary>
   /// History is recorded first. The manifest is remembered only if a core item was picked. The
   /// receipt is rewritten for an applied overlay, or deleted when the overlay was removed.
   /// </summary>
   public void Commit()
   { history.Record(picked);
    if (picked.Any(item => item.Kind == "core")) owner.feed.RememberInstalled(manifest);
    if (appliedOverlay != null)
     UpdateFiles.Write(owner.OverlayReceipt, UpdateFiles.Utf8.GetBytes(appliedOverlay), null);
    else if (removals.Contains(Transaction.HangarOverlay))
     UpdateFiles.SafeDelete(owner.OverlayReceipt); }
   public void RequireCurrent() { owner.profile.RequireCurrent(automatic); }
   public bool KeepEligible(Component item)
   { return item.Kind != "core" || owner.PlanCore(item, plans, overlayReceipt); }
  }

  /// <summary>
  /// Withdrawn means revoked, or the item no longer lists the current game key.
  /// </summary>
  bool Withdrawn(Component item)
  { return item.Revoked || !item.Games.Contains(game.Key); }
  sealed class KindGroup
  {
   public RunContext context;
   public KeyValuePair<string, Component[]> pair;
   public bool MatchesKind(Component item) { return item.Kind == pair.Key; }
  }
  sealed class FloorFilter
  {
   public KindGroup group;
   public RunContext context;
   public Version floor;
   public bool MeetsFloor(Component item) { return item.Version >= floor; }
  }
  sealed class SameKind
  {
   public RunContext context;
   public Component component;
   public bool MatchesKind(Component item) { return item.Kind == component.Kind; }
  }
  sealed class Duplicate
  {
   public RunContext context;
   public Component obsolete;
   /// <summary>
   /// Ordering both file maps by name makes the comparison independent of insertion order. It holds
   /// only when both have the same names with equal values.
   /// </summary>
   public bool SameFiles(Component item)
   { return item.Files.OrderBy(file => file.Key)
     .SequenceEqual(obsolete.Files.OrderBy(file => file.Key)); }
  }
 }
}
