/*
 * Installs, repairs and removes the per-user support for one game root, always under two mutexes:
 * Session takes a per-user gate without waiting and repairs profiles left by an interrupted run,
 * then LockFolder waits for the gate of the game root. InstallSupport hands the work to
 * SupportChange, which snapshots every file it will replace, moves profile.json aside, writes the
 * new files and then either commits or restores the snapshots. InstallBundledBootstrap checks the
 * bundle against the signed manifest and waits for the client to stay unchanged. It then writes
 * the bootstrap through a Transaction and restores the install history if that fails.
 * RemoveSupport deletes only files whose hashes match owned versions, and moves profile.json back
 * if any step fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Threading;
using RalveTra;
using Component = RalveTra.Component;

namespace FenreRo {
    internal static class UpdateSetup {
        /// <summary>
        /// Helper process names that RunningSupport looks up and StopSupport waits on and ends; a
        /// helper whose name is not listed here is neither stopped nor waited for before its
        /// program file is replaced.
        /// </summary>
        private static readonly string[] SupportProcesses = new string[] { "VALTAREN-SupportHost", "VALTAREN-Helper", "VALTAREN-Updater" };
        /// <summary>
        /// Longest wait for the per-root gate in LockFolder, 60 s; past that, setup fails with
        /// updaterBusy instead of blocking.
        /// </summary>
        internal const int GateMilliseconds = 60000;

        // Cooperating processes are expected to leave between polls; a process
        // which ignores every request is forcibly ended rather than blocking
        // setup. Both waits are bounded.
        private const int StopMilliseconds = 30000;
        private const int KillMilliseconds = 10000;

        /// <summary>
        /// Time InstallBundledBootstrap sleeps between capturing the client state and checking it
        /// again; a client that starts or changes within these 15 s aborts the install.
        /// </summary>
        internal static int StabilityMilliseconds { get { return 15000; } }

        // Setup writes under the game root and therefore requires the client
        // to be idle while it does so.
        internal static ClientState RequireClientReady(string root) {
            // Any block reported by the inspection stops setup: the game_running block maps to the
            // running error and every other block maps to clientBusy. Callers keep the returned
            // state for a later Same comparison.
            ClientState state = ClientState.Inspect(UpdateFiles.Root(root), ClientState.ProcessRunning);
            if (state.Block != null) throw new SetupError(state.Block == "game_running" ? "running" : "clientBusy");
            return state;
        }

        /// <summary>
        /// With no profile, or a profile bound to another root, there is nothing to check and the
        /// method returns; otherwise a transaction.json left in that profile's state folder refuses
        /// setup.
        /// </summary>
        internal static void RequireNoPendingUpgrade(string root) {
            Profile profile = Profile.Read();
            if (profile == null || !string.Equals(UpdateFiles.Root(root), profile.Root, StringComparison.OrdinalIgnoreCase)) return;
            if (UpdateFiles.Has(UpdateFiles.PathIn(profile.State, "transaction.json"))) throw new SetupError("recoveryPending");
        }

        /// <summary>
        /// RequireClientReady throws first if the client has become busy, so clientChanged only
        /// covers a client that is idle but differs from the captured state.
        /// </summary>
        internal static void RequireUnchanged(string root, ClientState expected) {
            if (!ClientState.Same(expected, RequireClientReady(root))) throw new SetupError("clientChanged");
        }

        // Whether the bundled package may be installed now: the game is found
        // and idle, the bundle matches the signed manifest, and its components
        // are eligible and not older than those already installed.
        internal static bool CanInstallBundled(string root) {
            // Checks that can only answer false run first; a bundle whose hashes differ from the
            // manifest throws instead of returning false.
            if (GameDiscovery.Check(root, false) != null) return false;
            ClientState state = ClientState.Inspect(UpdateFiles.Root(root), ClientState.ProcessRunning);
            if (state.Block != null) return false;
            Trust trust = Profile.LoadTrust();
            Manifest manifest = VerifyForInventory(Installation.Payload("update-envelope"), trust);
            SetupPermit.Guard(root, trust, manifest);
            Component core = Embedded(manifest, "core");
            // Each bundled payload must hash to the value the signed core entry lists for its file
            // name; the crosshairs payload is looked up under the file name held in core.Variant.
            if (core.Files["valtaren.index_1.2.1.wotmod"] != UpdateFiles.Sha(Installation.Payload("mod")) ||
                core.Files["valtaren-native-ui_1.2.1.wotmod"] != UpdateFiles.Sha(Installation.Payload("native")) ||
                core.Files[core.Variant] != UpdateFiles.Sha(Installation.Payload("native-crosshairs")))
                throw new InvalidDataException("public_rc_bundle_mismatch");
            // This profile, built for the given root, only supplies the state folder whose install
            // history is consulted.
            Profile settings = new Profile(root, true, false, true);
            Component bootstrap = Embedded(manifest, "bootstrap");
            InstallHistory history = new InstallHistory(settings.State);
            // Both bundled components must be among the entries the manifest marks eligible for
            // the detected game, and neither may be older than its recorded floor. For example, a
            // recorded core floor of 4 rejects a bundled core of version 3, while equal versions
            // pass.
            return manifest.Eligible(trust, state.Game, "bootstrap").Contains(bootstrap) &&
                manifest.Eligible(trust, state.Game, "core").Contains(core) &&
                history.Floor("core") <= core.Version &&
                history.Floor("bootstrap") <= bootstrap.Version &&
                ClientState.StockMatches(root, core);
        }

        // Support is installed per user; an elevated run is refused.
        internal static IDisposable Session() {
            // Elevated runs are refused first. The per-user mutex is then tried with a zero wait,
            // so a second concurrent setup fails at once with busy instead of queuing.
            if (Profile.Elevated()) throw new SetupError("elevated");
            Mutex gate = new Mutex(false, @"Local\VALTAREN.Setup.Profile." + Profile.Scope);
            if (!UpdateFiles.Enter(gate, 0)) { gate.Dispose(); throw new SetupError("busy"); }
            // Interrupted-run repair runs while the mutex is held; if it throws, the mutex is
            // released and disposed here, because no Held exists yet to do it.
            try { RecoverInterrupted(); } catch { gate.ReleaseMutex(); gate.Dispose(); throw; }
            // Disposing the returned Held releases the mutex, so callers wrap the session in
            // using.
            return new Held(gate);
        }

        internal static IDisposable LockFolder(string root) {
            // The gate comes from the normalized root, so every run that locks the same root waits
            // on the same mutex.
            Mutex gate = UpdateFiles.Gate(UpdateFiles.Root(root));
            if (!UpdateFiles.Enter(gate, GateMilliseconds)) { gate.Dispose(); throw new SetupError("updaterBusy"); }
            return new Held(gate);
        }

        private static void RecoverInterrupted() {
            // A saved profile left by an interrupted run is removed when a
            // current profile exists, and restored as the current one otherwise.
            foreach (string name in new[] { "profile-before-setup.json", "profile-before-remove.json" }) {
                string candidate = UpdateFiles.PathIn(Profile.Home, name);
                if (!UpdateFiles.Has(candidate)) continue;
                if (UpdateFiles.Has(Profile.Settings)) {
                    SetupLog.Write("Interrupted run: " + name + " is older than profile.json and is removed");
                    UpdateFiles.SafeDelete(candidate);
                } else {
                    SetupLog.Write("Interrupted run: restoring profile.json from " + name);
                    // Moving rather than copying keeps a single copy, so the next session sees
                    // profile.json and no saved file.
                    File.Move(candidate, Profile.Settings);
                }
            }
        }

        internal static void InstallSupport(string root, bool automatic, bool logon) {
            using (Session()) {
                // Discovery problems are reported before the folder is locked, using the discovery
                // result as the error key.
                string gameProblem = GameDiscovery.Check(root, true);
                if (gameProblem != null) throw new SetupError(gameProblem);
                using (LockFolder(root)) {
                    // Commit is reached only when Apply returns; a failing Apply has already
                    // rolled back and rethrown.
                    SupportChange change = new SupportChange();
                    change.Apply(root, automatic, logon);
                    change.Commit();
                }
            }
        }

        internal static Profile ReadProfile() {
            // Present but unreadable support metadata is not "missing": treating
            // it as absent would let a reinstall overwrite the binding an already
            // installed client trusts.
            try { return Profile.Read(); }
            catch (InvalidDataException ix) { throw new SetupError("profile", Profile.Settings + " (" + ix.Message + ")"); }
            catch (FormatException fe) { throw new SetupError("profile", Profile.Settings + " (" + fe.Message + ")"); }
        }

        /// <summary>
        /// Expects a JSON object whose envelope field holds the base64 signed envelope and whose
        /// seen field, from 1 to int.MaxValue, goes to Manifest.Verify. Bad base64 raises
        /// FormatException to the caller.
        /// </summary>
        internal static Manifest ReadAccepted(byte[] record, Trust trust) {
            Dictionary<string, object> data = UpdateFiles.Json(record);
            return Manifest.Verify(Convert.FromBase64String(UpdateFiles.Text(data, "envelope", 512*1024)), trust, UpdateFiles.Number(data, "seen", 1, int.MaxValue));
        }

        /// <summary>
        /// Returns null for a missing file, which Restore later reads as a request to delete the
        /// file rather than write it back.
        /// </summary>
        internal static byte[] Existing(string path, int limit) { return UpdateFiles.Has(path) ? UpdateFiles.Read(path, limit) : null; }

        internal static Component Embedded(Manifest manifest, string kind) {
            // The entry is matched by kind and by the hash of the bundled payload named update-
            // plus kind, so it describes exactly the shipped bytes; First throws
            // InvalidOperationException when no entry matches.
            string sha = UpdateFiles.Sha(Installation.Payload("update-" + kind));
            return manifest.Entries.First(item => item.Kind == kind && item.Sha == sha);
        }

        // Installs the bundled bootstrap through a journaled transaction and
        // records it together with the bundled core in the install history.
        internal static void InstallBundledBootstrap(string root) {
            // The lock is taken on the root saved in the profile, while readiness and eligibility
            // are checked on the root passed in.
            Profile profile = ReadProfile();
            using (LockFolder(profile.Root)) {
                ClientState before = RequireClientReady(root);
                // CanInstallBundled repeats the readiness check and adds the manifest, hash and
                // version checks; any false answer is reported as clientBusy.
                if (!CanInstallBundled(root)) throw new SetupError("clientBusy");
                Trust trust = Profile.LoadTrust();
                Manifest manifest = EmbeddedManifest(trust);
                Component bootstrap = Embedded(manifest, "bootstrap");
                // Unpacking happens before any write, so a package that fails here leaves nothing
                // to undo.
                Dictionary<string, byte[]> packed = ReleaseFeed.Unpack(bootstrap, Installation.Payload("update-bootstrap"));
                string record = UpdateFiles.PathIn(profile.State, "installed-versions.json");
                // The history record is kept as bytes, or null when absent, so the catch block can
                // put it back exactly.
                byte[] snapshot = Existing(record, 4096);
                InstallHistory history = new InstallHistory(profile.State);
                // The client must stay unchanged over the stability period
                // before any file is written.
                Thread.Sleep(StabilityMilliseconds);
                RequireUnchanged(root, before);
                // Maps file names to the hashes this product shipped, taken from the bundled
                // manifest, the feed history and the legacy inventory; the transaction and its
                // recovery use it to tell owned files from others.
                Dictionary<string, HashSet<string>> owned = LegacyInventory.AddTo(Transaction.Inventory(manifest.Entries.Concat(
                    new ReleaseFeed(profile.State, trust).OwnedHistory())));
                // The target lies in the mods folder named after the detected game version; its
                // hash is logged before and after, or none when it is absent.
                string target = UpdateFiles.PathIn(profile.Root, "mods", before.Game.Version, "valtaren.bootstrap.wotmod");
                SetupLog.Write("Bootstrap: installed " + (UpdateFiles.FileSha(target) ?? "none") + ", package " + bootstrap.Files["valtaren.bootstrap.wotmod"] + " " + bootstrap.Version);
                // The transaction receives the captured client state, a delegate that inspects the
                // client again, and a delegate that confirms the profile is still current and the
                // permit still holds.
                Transaction transaction = new Transaction(profile.Root, profile.State, before, () => ClientState.Inspect(profile.Root, ClientState.ProcessRunning), () => {
                    profile.RequireCurrent(false);
                    SetupPermit.Guard(root, trust, manifest);
                });
                try {
                    // The callback passed to Apply records the bootstrap in history; once Apply
                    // returns, the core is recorded together with the bootstrap.
                    transaction.Apply(packed, new HashSet<string>(), owned, () => history.Record(bootstrap));
                    history.Record(Embedded(manifest, "core"), bootstrap);
                } catch (Exception error) {
                    SetupLog.Write("Bootstrap step failed: " + error.GetType().Name + ": " + error.Message);
                    bool complete = true;
                    // Each cleanup step runs even if the other fails. A pending journal is
                    // recovered with the same ownership map, and any cleanup failure marks the
                    // original error's Data with valtaren.rollback set to incomplete before the bare
                    // throw rethrows it with its stack.
                    try { if (transaction.Pending) transaction.Recover(owned); } catch (Exception cleaning) { complete = false; SetupLog.Error("Bootstrap journal recovery", cleaning); }
                    try { Restore(record, snapshot); } catch (Exception restore) { complete = false; SetupLog.Error("Install history restore", restore); }
                    if (!complete) error.Data["valtaren.rollback"] = "incomplete";
                    throw;
                }
                SetupLog.Write("Bootstrap: now " + UpdateFiles.FileSha(target));
            }
        }

        private static Manifest VerifyForInventory(byte[] envelope, Trust trust) {
            return SetupPermit.Verify(envelope, trust, UpdateFiles.UnixNow());
        }

        internal static Manifest EmbeddedManifest(Trust trust) {
            return VerifyForInventory(Installation.Payload("update-envelope"), trust);
        }

        internal static int[] RunningSupport() {
            return SupportProcesses.SelectMany(name => ClientState.ProcessesIn(name, Profile.Home)).ToArray();
        }

        // Waits for the support processes to exit and then force-ends those
        // still running before their files are replaced.
        internal static void StopSupport() {
            // First phase: poll every 250 ms for up to 30 s so that helpers can exit by
            // themselves.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(StopMilliseconds);
            while (RunningSupport().Length != 0 && DateTime.UtcNow < deadline) Thread.Sleep(250);
            int[] left = RunningSupport();
            if (left.Length == 0) return;
            SetupLog.Write("Support processes still running after " + StopMilliseconds / 1000 + " s, ending: " + string.Join(", ", left));
            foreach (int id in left) {
                // A process that has already exited makes GetProcessById throw ArgumentException
                // or Kill throw InvalidOperationException, and both are ignored; access failures
                // are logged and left for the final check.
                try { using (Process process = Process.GetProcessById(id)) process.Kill(); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception ex) { SetupLog.Write("Could not end " + id + ": " + ex.Message); }
            }
            // Second phase: up to 10 s for the ended processes to disappear. Anything still listed
            // fails setup with helperBusy, so the method waits about 40 s at worst before
            // throwing.
            deadline = DateTime.UtcNow.AddMilliseconds(KillMilliseconds);
            while (RunningSupport().Length != 0 && DateTime.UtcNow < deadline) Thread.Sleep(250);
            if (RunningSupport().Length != 0) throw new SetupError("helperBusy", Profile.Home);
        }

        /// <summary>
        /// A null snapshot means the file did not exist when it was remembered, so restoring means
        /// deleting whatever was written since.
        /// </summary>
        internal static void Restore(string path, byte[] snapshot) {
            if (snapshot != null) UpdateFiles.Write(path, snapshot, null);
            else if (UpdateFiles.Has(path)) UpdateFiles.SafeDelete(path);
        }

        /// <summary>
        /// Removal runs under the same per-user session as install, so profiles left by an
        /// interrupted run are repaired first.
        /// </summary>
        internal static void Remove(string root) { using (Session()) { RemoveSupport(root); } }

        private static void RemoveSupport(string root) {
            Profile profile = ReadProfile();
            // When no profile exists, or it is bound to a different root, nothing is removed and
            // the call returns without error.
            if (profile == null || !string.Equals(UpdateFiles.Root(root), profile.Root, StringComparison.OrdinalIgnoreCase)) return;
            using (LockFolder(profile.Root)) {
                // The current record is moved aside first and removed only once
                // every step below has succeeded.
                string before = UpdateFiles.PathIn(Profile.Home, "profile-before-remove.json");
                bool committed = false;
                try {
                    // Readiness is checked before the profile moves, so a busy client fails with
                    // the profile still in place and the finally block finds nothing to return.
                    RequireClientReady(profile.Root);
                    File.Move(Profile.Settings, before);
                    StopSupport();
                    ClientState idle = ClientState.Inspect(profile.Root, ClientState.ProcessRunning);
                    // After the helpers stop, the client is inspected again; a missing game or any
                    // block aborts, and this state is the reference for every delete below.
                    if (idle.Game == null || idle.Block != null) throw new SetupError("running");
                    Trust trust = Profile.LoadTrust();
                    Manifest manifest = VerifyForInventory(Installation.Payload("update-envelope"), trust);
                    List<Component> claimed = new List<Component>(manifest.Entries);
                    // The accepted manifest for the channel adds the entries taken from the feed.
                    // If reading it raises InvalidDataException or FormatException, it is skipped
                    // and only the bundled entries are claimed.
                    string accepted = UpdateFiles.PathIn(profile.State, "manifest-" + trust.Channel + ".json");
                    if (UpdateFiles.Has(accepted)) {
                        try {
                            Dictionary<string, object> data = UpdateFiles.Json(UpdateFiles.Read(accepted, 512*1024));
                            claimed.AddRange(Manifest.Verify(Convert.FromBase64String(UpdateFiles.Text(data, "envelope", 512*1024)), trust, UpdateFiles.Number(data, "seen", 1, int.MaxValue)).Entries);
                        } catch (InvalidDataException) { } catch (FormatException) { }
                    }
                    // Files are removed only where their content matches a
                    // version this product installed.
                    Dictionary<string, HashSet<string>> owned = LegacyInventory.AddTo(Transaction.Inventory(claimed));
                    string mods = UpdateFiles.PathIn(root, "mods");
                    Dictionary<string, string> removable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string folder in Directory.GetDirectories(mods)) {
                        string version = Path.GetFileName(folder);
                        // Only folders whose names match the game-version pattern are scanned, and
                        // reparse points are skipped.
                        if (!UpdateFiles.GameVersion.IsMatch(version) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) continue;
                        foreach (KeyValuePair<string, HashSet<string>> item in owned)
                            if (version != GameDiscovery.Version || item.Key == "valtaren.bootstrap.wotmod") {
                                string path = UpdateFiles.PathIn(mods, version, item.Key);
                                string current = UpdateFiles.FileSha(path);
                                if (current != null && item.Value.Contains(current)) removable.Add(path, current);
                            }
                    }
                    // Before each delete the client must still match the reference state and the
                    // file must still have its scanned hash. A file changed in between stops
                    // removal with conflict, and later files are left in place.
                    foreach (KeyValuePair<string, string> proof in removable) {
                        if (!ClientState.Same(idle, ClientState.Inspect(profile.Root, ClientState.ProcessRunning))) throw new SetupError("running");
                        if (UpdateFiles.FileSha(proof.Key) != proof.Value) throw new SetupError("conflict", proof.Key);
                        UpdateFiles.SafeDelete(proof.Key);
                    }
                    string status = UpdateFiles.PathIn(profile.GameState, "status.json");
                    if (UpdateFiles.Has(status)) UpdateFiles.SafeDelete(status);
                    // The patterns limit deletion to names of the expected form, so other files in
                    // these folders stay, and so do the folders themselves.
                    Clean(UpdateFiles.PathIn(profile.GameState, "requests"), @"^[0-9a-f]{32}\.(json|pending)$");
                    Clean(UpdateFiles.PathIn(profile.State, "assets"), @"^[0-9a-f]{64}\.zip$");
                    Clean(UpdateFiles.PathIn(profile.State, "feed"), @"^([0-9a-f]{64}\.zip|manifest\.signed\.json)$");
                    Clean(UpdateFiles.PathIn(profile.State, "backups"), @"^[0-9a-f]{64}\.bin$");
                    UpdateFiles.SafeDelete(RecoveryOrigin.File(profile.State));
                    UpdateFiles.SafeDelete(UpdateFiles.PathIn(profile.State, "wgc-observation.json"));
                    foreach (string name in new[] { "transaction.json", "installed-versions.json", "manifest-" + trust.Channel + ".json" }) UpdateFiles.SafeDelete(UpdateFiles.PathIn(profile.State, name));
                    // The logon task is turned off before the helper programs are deleted; the
                    // support host is deleted only when present.
                    Profile.Scheduler(false);
                    UpdateFiles.SafeDelete(Profile.Binary("VALTAREN-Updater"));
                    UpdateFiles.SafeDelete(Profile.Binary("VALTAREN-Helper"));
                    if (UpdateFiles.Has(Profile.Binary("VALTAREN-SupportHost"))) UpdateFiles.SafeDelete(Profile.Binary("VALTAREN-SupportHost"));
                    // The saved profile is deleted last and committed is set only after it, so any
                    // earlier failure still finds the profile for the finally block.
                    UpdateFiles.SafeDelete(before);
                    committed = true;
                } finally {
                    // A failure earlier in the step returns the record so a retry
                    // starts from the same place.
                    if (!committed && UpdateFiles.Has(before) && !UpdateFiles.Has(Profile.Settings)) File.Move(before, Profile.Settings);
                }
            }
        }

        private static void Clean(string folder, string pattern) {
            // Missing folders are skipped; only files directly inside the folder are matched, by
            // name, against the pattern.
            if (!Directory.Exists(folder)) return;
            foreach (string path in Directory.EnumerateFiles(folder)) if (Regex.IsMatch(Path.GetFileName(path), pattern)) UpdateFiles.SafeDelete(path);
        }

        private sealed class Held : IDisposable {
            private Mutex gate;
            internal Held(Mutex gate) { this.gate = gate; }
            /// <summary>
            /// Releases and disposes once, after which the null gate makes a second Dispose do
            /// nothing; Mutex ownership means this must run on the thread that entered the gate.
            /// </summary>
            public void Dispose() { if (gate == null) return; gate.ReleaseMutex(); gate.Dispose(); gate = null; }
        }
    }

    // Installs the support: remembers the files an interruption could lose,
    // stops the running support processes, replaces their programs, the feed
    // packages, settings and any logon task, and restores everything on failure.
    internal sealed class SupportChange {
        /// <summary>
        /// Profile read before any change; Rollback uses it to restore the logon task and to decide
        /// whether a newly written profile must be deleted.
        /// </summary>
        internal Profile Before { get; private set; }
        internal bool HelperWasRunning { get; private set; }

        /// <summary>
        /// Bytes each remembered file held before the change, or null for a missing file. Keys
        /// ignore case, and order keeps the sequence in which Rollback restores them.
        /// </summary>
        private readonly Dictionary<string, byte[]> snapshots = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> order = new List<string>();
        private string savedProfile;
        /// <summary>
        /// These flags tell Rollback which steps were reached; open is true only between moving the
        /// profile aside and Commit or Rollback, so only one of the two runs.
        /// </summary>
        private bool profileWritten, schedulerChanged, open;

        private void Remember(string path, int limit) {
            // The first snapshot of a path wins, so remembering it again cannot capture a later,
            // changed state; limit caps the bytes read.
            if (snapshots.ContainsKey(path)) return;
            snapshots[path] = UpdateSetup.Existing(path, limit);
            order.Add(path);
        }

        internal void Apply(string root, bool automatic, bool logon) {
            Profile old = UpdateSetup.ReadProfile();
            Before = old;
            // Notifications keep the previous setting, or default to on for a first install; logon
            // and automatic come from the caller.
            Profile settings = new Profile(root, old == null || old.Notifications, logon, automatic);
            // One user's support binds to one game root; installing for another root fails with
            // otherRoot, naming the bound root.
            if (old != null && !string.Equals(old.Root, settings.Root, StringComparison.OrdinalIgnoreCase)) throw new SetupError("otherRoot", old.Root);
            Trust trust = Profile.LoadTrust();
            byte[] installedEnvelope = Installation.Payload("update-envelope");
            Manifest installedManifest = UpdateSetup.EmbeddedManifest(trust);
            SetupPermit.Guard(root, trust, installedManifest);
            Component installedBootstrap = UpdateSetup.Embedded(installedManifest, "bootstrap");
            Component installedCore = UpdateSetup.Embedded(installedManifest, "core");
            byte[] payload = Installation.Payload("update-bootstrap"), core = Installation.Payload("update-core");
            // The unpack results are discarded. The calls run before any change, so a package that
            // does not unpack stops setup with nothing touched.
            ReleaseFeed.Unpack(installedBootstrap, payload);
            ReleaseFeed.Unpack(installedCore, core);
            savedProfile = UpdateFiles.PathIn(Profile.Home, "profile-before-setup.json");
            // A pending journal in the new state folder refuses setup with recoveryPending before
            // any file is touched.
            if (UpdateFiles.Has(UpdateFiles.PathIn(settings.State, "transaction.json"))) throw new SetupError("recoveryPending");
            string installedFeed = UpdateFiles.PathIn(settings.State, "feed");
            string copied = UpdateFiles.PathIn(installedFeed, "manifest.signed.json");
            string helper = Profile.Binary("VALTAREN-Helper");
            string updater = Profile.Binary("VALTAREN-Updater");
            string host = Profile.Binary("VALTAREN-SupportHost");
            string accepted = UpdateFiles.PathIn(settings.State, "manifest-" + trust.Channel + ".json");
            // Every file the try block below may write or delete is remembered first, with a size
            // cap per kind: 16 MiB for programs, 32 MiB for feed packages, and smaller caps for
            // manifests and the logon-task marker.
            Remember(helper, 16*1024*1024); Remember(updater, 16*1024*1024); Remember(host, 16*1024*1024); Remember(copied, 256*1024);
            Remember(accepted, 512*1024);
            Remember(UpdateFiles.PathIn(installedFeed, installedBootstrap.Sha + ".zip"), 32*1024*1024);
            Remember(UpdateFiles.PathIn(installedFeed, installedCore.Sha + ".zip"), 32*1024*1024);
            Remember(UpdateFiles.PathIn(Profile.Home, "logon-task"), 16);

            bool sameClient = false;
            // The feed is published only for a local-feed trust with an unexpired bundled
            // manifest; a previously accepted manifest can still turn this off below.
            bool publish = trust.LocalFeed && installedManifest.Expires > UpdateFiles.UnixNow();
            HelperWasRunning = UpdateSetup.RunningSupport().Length != 0;
            SetupLog.Write("Support: previous settings " + (old == null ? "none" : "automatic=" + old.AutomaticUpdates + ", logon=" + old.Logon + ", notifications=" + old.Notifications) +
                "; support running: " + HelperWasRunning + "; previous files: " +
                string.Join(", ", new[] { helper, updater, host }.Select(path => Path.GetFileName(path) + "=" + (snapshots[path] == null ? "none" : UpdateFiles.Sha(snapshots[path]).Substring(0, 12)))));
            if (old != null) {
                // The previous trust is read from the installed helper program. Same client means
                // the same channel, key id and modulus, and an unreadable trust counts as a
                // different client.
                RalveTra.Trust previousTrust = Profile.TrustOf(snapshots[helper]);
                SetupLog.Write("Support: previous trust " + (previousTrust == null ? "unreadable" : previousTrust.KeyId) + ", this Setup " + trust.KeyId);
                sameClient = previousTrust != null && previousTrust.Channel == trust.Channel && previousTrust.KeyId == trust.KeyId && previousTrust.Modulus.SequenceEqual(trust.Modulus);
                // The same signer with a different update endpoint is a
                // configuration conflict.
                if (sameClient && !previousTrust.LocalFeed && previousTrust.Endpoint != trust.Endpoint) throw new SetupError("configuration");
                    // A later envelope already accepted by the installed companion must not
                    // be replaced by this setup's possibly older copy.
                if (sameClient && snapshots[accepted] != null) {
                    RalveTra.Manifest previousAccepted = UpdateSetup.ReadAccepted(snapshots[accepted], previousTrust);
                    // Publishing survives only if the accepted sequence is lower, or equal with
                    // the same payload hash. For example, accepted 7 against bundled 5 blocks it,
                    // and accepted 5 against bundled 5 with a different hash also blocks it.
                    publish &= previousAccepted.Sequence < installedManifest.Sequence || previousAccepted.Sequence == installedManifest.Sequence && previousAccepted.PayloadHash == installedManifest.PayloadHash;
                }
            }
            // The current record steps aside only once the checks above and the
            // snapshots are done, so a failure before this point leaves every
            // file exactly as it was.
            if (UpdateFiles.Has(Profile.Settings)) File.Move(Profile.Settings, savedProfile);
            // From here a failure rolls back; open tells Rollback and Commit that the snapshots
            // and the saved profile belong to this change.
            open = true;
            try {
                // Helpers are stopped before their programs are overwritten.
                UpdateSetup.StopSupport();
                if (publish) {
                    UpdateFiles.Write(UpdateFiles.PathIn(installedFeed, installedBootstrap.Sha + ".zip"), payload, null);
                    UpdateFiles.Write(UpdateFiles.PathIn(installedFeed, installedCore.Sha + ".zip"), core, null);
                    UpdateFiles.Write(copied, installedEnvelope, null);
                } else if (trust.LocalFeed && !sameClient && UpdateFiles.Has(copied)) UpdateFiles.SafeDelete(copied);
                UpdateFiles.Write(helper, Installation.Payload("update-helper"), null);
                UpdateFiles.Write(updater, Installation.Payload("update-updater"), null);
                UpdateFiles.Write(host, Installation.Payload("update-host"), null);
                // The logon task is touched only when it is wanted now or was on before, and
                // schedulerChanged tells Rollback to restore the earlier choice.
                if (settings.Logon || (old != null && old.Logon)) { schedulerChanged = true; Profile.Scheduler(settings.Logon); }
                // The current record goes last, with the rest in place, so an
                // interruption before it is restored from the previous one.
                profileWritten = true;
                settings.Save();
                SetupLog.Write("Support: installed; automatic=" + settings.AutomaticUpdates + ", logon=" + settings.Logon + ", same signer=" + sameClient + ", feed published=" + publish);
            } catch (Exception ex) {
                SetupLog.Write("Support step failed: " + ex.GetType().Name + ": " + ex.Message);
                // If the rollback itself fails, the original error is marked incomplete in its
                // Data, and that original error is rethrown rather than the rollback error.
                try { Rollback(); } catch (Exception cleaning) { SetupLog.Error("Support rollback", cleaning); ex.Data["valtaren.rollback"] = "incomplete"; }
                throw;
            }
        }

        // Once installed, the saved previous profile is no longer needed.
        internal void Commit() {
            // After Commit, open is false, so a later Rollback does nothing.
            if (!open) return;
            open = false;
            if (UpdateFiles.Has(savedProfile)) UpdateFiles.SafeDelete(savedProfile);
        }

        internal void Rollback() {
            if (!open) return;
            open = false;
            Exception failed = null;
            // Every remembered path is attempted even after a failure; the first error is kept for
            // the end.
            foreach (string path in order) {
                try { UpdateSetup.Restore(path, snapshots[path]); }
                catch (Exception ex) { SetupLog.Error("Restore " + path, ex); failed = failed ?? ex; }
            }
            if (schedulerChanged) { try { Profile.Scheduler(Before != null && Before.Logon); } catch (Exception ex) { SetupLog.Error("Restore logon task", ex); failed = failed ?? ex; } }
            try {
                // A saved profile replaces whatever profile.json holds now. With none saved, a
                // profile written during a first install is deleted so that no binding remains.
                if (UpdateFiles.Has(savedProfile)) {
                    if (UpdateFiles.Has(Profile.Settings)) UpdateFiles.SafeDelete(Profile.Settings);
                    File.Move(savedProfile, Profile.Settings);
                } else if (Before == null && profileWritten && UpdateFiles.Has(Profile.Settings)) UpdateFiles.SafeDelete(Profile.Settings);
            } catch (Exception ex) { SetupLog.Error("Restore settings", ex); failed = failed ?? ex; }
            SetupLog.Write(failed == null ? "Support: previous generation restored" : "Support: restore incomplete");
            // Any failure during restoring is reported as one rollback error after the log line.
            if (failed != null) throw new SetupError("rollback");
        }
    }
}
