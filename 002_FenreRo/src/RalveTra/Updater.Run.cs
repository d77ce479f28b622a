/*
 * The update pass itself. Run finishes an interrupted install first, refreshes the signed feed,
 * picks the eligible bootstrap and core for this client, downloads and verifies them, applies them
 * through the journaled Transaction and stages newer update support.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalveTra
{
 sealed partial class Updater
 {
  /// <summary>
  /// One update pass. mode is "check", "automatic" or "confirmed"; milliseconds is how long the
  /// client must stay unchanged before the first write. True asks Main to try again once the
  /// client is free; false ends the pass. Every outcome is reported through Status.
  /// </summary>
  internal bool Run(string mode, int milliseconds)
  {
   var ctx = new RunContext { owner = this, automatic = mode == "automatic", first = inspect() };
   game = ctx.first.Game;
   if (game == null) { Status("ERROR", ctx.first.Block); return false; }
   ctx.gameDir = UpdateFiles.PathIn(profile.Root, "mods", game.Version);
   ctx.plans = new Dictionary<Component, FenreRo.Installation.HangarPlan>();
   ctx.overlayReceipt = ReadOverlayReceipt();
   ctx.history = new InstallHistory(profile.State);
   ctx.writes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
   ctx.removals = new HashSet<string>(StringComparer.Ordinal);
   ctx.picked = new List<Component>();
   ctx.protectedStock = new Component[0];
   ctx.stockStamp = ClientState.StockStamp(profile.Root, ctx.protectedStock);
   // The ownership map: every file this product shipped, by name, with its allowed hashes.
   Func<IEnumerable<Component>, Dictionary<string, HashSet<string>>> owned = entries =>
   {
    var known = LegacyInventory.AddTo(Transaction.Inventory(entries.Concat(feed.OwnedHistory())));
    AddOverlayHashes(known, ctx.plans.Values, ctx.overlayReceipt);
    return known;
   };
   var transaction = new Transaction(profile.Root, profile.State, ctx.first, inspect, ctx.Revalidate);
   if (transaction.Pending)
   {
    // An interrupted install is finished off before anything else.
    if (ctx.first.Block != null) { Status("RECOVERY_REQUIRED", ctx.first.Block); return true; }
    Manifest cached = feed.Accepted(UpdateFiles.UnixNow());
    transaction.Recover(owned(cached == null ? Enumerable.Empty<Component>() : cached.Entries));
   }
   ctx.manifest = feed.Refresh(UpdateFiles.UnixNow());
   ctx.hasManifest = ctx.manifest != null;
   if (!ctx.hasManifest) { Status(feed.Offline ? "OFFLINE" : "WAITING_FOR_COMPATIBILITY", null); return false; }
   // A confirmed run installs only the manifest the user approved.
   if (mode == "confirmed" && approvedManifest != null && approvedManifest != ctx.manifest.PayloadHash)
   { Status("UPDATE_AVAILABLE", null); return false; }
   if (mode == "confirmed") approvedManifest = ctx.manifest.PayloadHash;
   ctx.byType = new Dictionary<string, Component[]>();
   foreach (var pair in new[] { "bootstrap", "core" }.ToDictionary(kind => kind, ctx.Eligible))
   {
    var group = new KindGroup { context = ctx, pair = pair };
    var filter = new FloorFilter { group = group, context = ctx, floor = ctx.history.Floor(pair.Key) };
    ctx.byType[pair.Key] = pair.Value.Where(group.MatchesKind).Where(filter.MeetsFloor).ToArray();
   }
   Component[] eligible = ctx.byType.Values.SelectMany(items => items).ToArray();
   Component[] shipped = feed.OwnedHistory().Concat(ctx.manifest.Entries)
    .Where(item => item.Kind == "core" || item.Kind == "bootstrap").ToArray();
   ctx.hashes = eligible.Concat(shipped).SelectMany(item => item.Targets).Distinct(StringComparer.Ordinal)
    .ToDictionary(name => name, ctx.GameFileSha, StringComparer.Ordinal);
   ctx.installed = eligible.Where(ctx.IsInstalled).ToArray();
   // An eligible release with the files of an installed, withdrawn one is already in place.
   foreach (Component obsolete in shipped.Where(Withdrawn).Where(ctx.IsInstalled))
   {
    var kind = new SameKind { context = ctx, component = obsolete };
    var duplicate = new Duplicate { context = ctx, obsolete = obsolete };
    ctx.installed = ctx.installed.Concat(eligible.Where(kind.MatchesKind).Where(duplicate.SameFiles)).Distinct().ToArray();
   }
   if (ctx.byType["core"].Length == 0)
   {
    var origin = new RecoveryOrigin(profile.State);
    Status(origin.Game != null && origin.Game != game.Key ? "POST_PATCH_WAITING" : "WAITING_FOR_COMPATIBILITY", null);
    return false;
   }
   ctx.bootstrapReady = ctx.byType["bootstrap"].Any(ctx.IsCurrent);
   Component bootstrap = ctx.byType["bootstrap"].FirstOrDefault();
   Component core = ctx.byType["core"].FirstOrDefault(ctx.CanInstallCore);
   if (bootstrap != null && ctx.NotInstalled(bootstrap)) ctx.picked.Add(bootstrap);
   if (core != null && !ctx.IsCurrent(core)) ctx.picked.Add(core);
   Component pickedCore = ctx.picked.FirstOrDefault(item => item.Kind == "core");
   ctx.available = pickedCore == null ? null : pickedCore.Version.ToString();
   if (ctx.picked.Count == 0)
   {
    if (core != null) new RecoveryOrigin(profile.State).Record(game, core);
    Status("UP_TO_DATE", null);
    StageSupport(ctx.manifest);
    return false;
   }
   if (mode == "check" || (ctx.automatic && !profile.RequireCurrent(false).AutomaticUpdates))
   { Status("UPDATE_AVAILABLE", null, ctx.available); return false; }
   Status("DOWNLOADING", ctx.first.Block, ctx.available);
   foreach (Component item in ctx.picked)
   {
    Dictionary<string, byte[]> files = feed.Stage(item, ctx.ReportVerifying);
    if (item.StandaloneUi && !ReleaseFeed.HasStandaloneUi(item, files)) throw new InvalidDataException("standalone_ui_missing");
    bool variant = item.Kind == "core" && ctx.plans[item].Page != null;
    foreach (string name in item.Targets) ctx.writes[name] = files[variant && name == item.Native ? item.Variant : name];
   }
   if (pickedCore != null)
   {
    // The merged hangar page follows its provider, and goes when no provider is left.
    var plan = ctx.plans[pickedCore];
    if (plan.Page != null) { ctx.writes[Transaction.HangarOverlay] = plan.Page; ctx.appliedOverlay = plan.Desired; }
    else if (plan.Existing != null) ctx.removals.Add(Transaction.HangarOverlay);
    ctx.protectedStock = new[] { pickedCore };
   }
   var ownership = owned(ctx.manifest.Entries);
   if (pickedCore != null)
    RemoveEarlierSetupPackages(ctx.gameDir, pickedCore.Targets.ToList(), ctx.writes, ctx.removals, ownership);
   ctx.stockStamp = ClientState.StockStamp(profile.Root, ctx.protectedStock);
   if (ctx.first.Block != null) { Status("READY_TO_INSTALL", ctx.first.Block, ctx.available); return true; }
   System.Threading.Thread.Sleep(milliseconds);
   ClientState settled = inspect();
   if (!ClientState.Same(ctx.first, settled))
   { Status("READY_TO_INSTALL", settled.Block ?? "client_changed", ctx.available); return true; }
   ctx.RequireCurrent();
   if (!transaction.Apply(ctx.writes, ctx.removals, ownership, ctx.Commit)) ctx.Commit();
   if (core != null) new RecoveryOrigin(profile.State).Record(game, core);
   publishNewGameStatus = true;
   Status("RESTART_REQUIRED", null, ctx.available);
   StageSupport(ctx.manifest);
   return false;
  }

  /// <summary>
  /// Newer update support is staged only while automatic updates are on; the SupportHost
  /// promotes it.
  /// </summary>
  void StageSupport(Manifest manifest)
  {
   if (profile.RequireCurrent(false).AutomaticUpdates) new SupportSlots(profile, trust, feed).Stage(manifest);
  }
 }
}
