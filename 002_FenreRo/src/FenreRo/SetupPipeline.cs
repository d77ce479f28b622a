/*
 * Runs the install and removal flows and turns every failure into a SetupFailure. Install holds a
 * setup session and a folder lock and applies update support. It then stages the core files and
 * the bootstrap when the client allows it, and commits both only after every step has succeeded.
 * On failure it rolls back core before support and records whether that worked. The finally block
 * restarts the Helper, and Remove takes support off before it removes the mod packages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using RalveTra;

namespace FenreRo
{
    static class SetupPipeline
    {
        internal enum Outcome { Installed, SupportOnly }

        internal static Outcome Install(string root, string language, bool automatic, bool logon, Action<string> progress, IDictionary<string, string> choices = null, bool euConsent = false)
        {
            SetupLog.Start("install");
            SetupLog.Write("Game folder: " + root + "; language " + language + "; automatic updates " +
                automatic + "; start Helper at sign-in " + logon + "; elevated " + Profile.Elevated());
            // Updated before each stage so a failure reports where it happened; "preflight" covers
            // the checks before any change.
            string step = "preflight";
            SupportChange support = null;
            Installation.Receipt receipt = null;
            // Set once support is applied, so the Helper starts after success. On failure it is
            // recomputed from whether the Helper had been running.
            bool restoreHelper = false;
            try
            {
                using (UpdateSetup.Session())
                {
                    string stockError = GameDiscovery.Check(root, true);
                    // A problem found by the game folder check becomes a SetupError with that key
                    // and no detail.
                    if (stockError != null) throw new SetupError(stockError, null);
                    // Normalized after the check, so logging, locking and staging all use one
                    // absolute path without a trailing backslash.
                    root = Path.GetFullPath(root).TrimEnd('\\');
                    LogClient(root);
                    using (UpdateSetup.LockFolder(root))
                    {
                        try
                        {
                            step = "support";
                            progress("supportStep");
                            support = new SupportChange();
                            support.Apply(root, automatic, logon);
                            restoreHelper = true;
                            step = "core";
                            // A client that cannot take the bundled build still gets update
                            // support, and the result is SupportOnly.
                            Outcome outcome = Outcome.SupportOnly;
                            if (UpdateSetup.CanInstallBundled(root))
                            {
                                // Staging keeps backups of the replaced files; Commit below
                                // releases them.
                                receipt = Installation.Stage(root, language, progress, true, choices, euConsent);
                                SetupLog.Write("Core: " + receipt.Count + " file changes, backups kept until the end of Setup");
                                step = "bootstrap";
                                progress("bootstrapStep");
                                UpdateSetup.InstallBundledBootstrap(root);
                                outcome = Outcome.Installed;
                            }
                            else SetupLog.Write("Core: this game client gets update support only (not the tested build or not ready)");
                            // The commits come last, so a failure in any earlier step can still
                            // roll back both core and support.
                            if (receipt != null) receipt.Commit();
                            support.Commit();
                            SetupLog.Write("Result: " + outcome);
                            return outcome;
                        }
                        catch (Exception error)
                        {
                            SetupLog.Error("Failed at step " + step, error);
                            // Starts as true unless the failing code marked its own rollback
                            // incomplete. Any rollback error below also clears it.
                            bool restored = !"incomplete".Equals(error.Data["valtaren.rollback"]);
                            if (receipt != null)
                            {
                                try
                                {
                                    // Core is rolled back before support, the reverse of the order
                                    // they were applied. Each rollback failure is logged and does
                                    // not stop the next rollback.
                                    receipt.Rollback();
                                    SetupLog.Write("Core: previous files restored");
                                }
                                catch (Exception rollbackError)
                                {
                                    restored = false;
                                    SetupLog.Error("Core rollback", rollbackError);
                                }
                            }
                            if (support != null)
                            {
                                try
                                {
                                    support.Rollback();
                                }
                                catch (Exception rollbackError)
                                {
                                    restored = false;
                                    SetupLog.Error("Support rollback", rollbackError);
                                }
                            }
                            // After a failure, the Helper is restarted only if it was running
                            // before support changed it.
                            restoreHelper = support != null && support.HelperWasRunning;
                            throw new SetupFailure(step, error, restored, SetupLog.Current);
                        }
                    }
                }
            }
            catch (SetupFailure)
            {
                // Already carries the right stage and rollback state, so it is passed on
                // unchanged.
                throw;
            }
            catch (Exception error)
            {
                // These failures come from outside the inner try, before support is applied or
                // while the lock or session is released, and are reported as restored.
                SetupLog.Error("Failed at step " + step, error);
                throw new SetupFailure(step, error, true, SetupLog.Current);
            }
            finally
            {
                // Runs after both success and failure.
                if (restoreHelper) StartHelper();
            }
        }

        internal static bool Remove(string root, Action<string> progress)
        {
            SetupLog.Start("remove");
            SetupLog.Write("Game folder: " + root + "; elevated " + Profile.Elevated());
            string step = "remove";
            try
            {
                // Support is removed even when the game folder no longer passes the check; false
                // then means the mod packages were left in place.
                UpdateSetup.Remove(root);
                SetupLog.Write("Update support removed");
                if (GameDiscovery.Check(root, false) != null) return false;
                Installation.Remove(root, progress);
                SetupLog.Write("VALTAREN packages removed");
                return true;
            }
            catch (Exception error)
            {
                SetupLog.Error("Removal failed", error);
                // Restored is false when the failing code marked its rollback incomplete or raised
                // a SetupError with the key "rollback".
                throw new SetupFailure(step, error, !"incomplete".Equals(error.Data["valtaren.rollback"]) && !(error is SetupError && ((SetupError)error).Key == "rollback"), SetupLog.Current);
            }
        }

        static void StartHelper()
        {
            try
            {
                // Nothing is started when no profile can be read.
                if (Profile.Read() == null) return;
                using (Process helper = Profile.Start("VALTAREN-Helper", "")) SetupLog.Write("Helper started" + (helper == null ? "" : " (process " + helper.Id + ")"));
            }
            catch (Exception error)
            {
                // Start errors are only logged, so they never change the setup result or hide the
                // original failure.
                SetupLog.Error("Helper start", error);
            }
        }

        static void LogClient(string root)
        {
            // Diagnostics only: logs the client build, its Block value and the hash of each
            // .wotmod file in the versioned mods folder, with "?" when a hash is unavailable.
            // Errors are logged and swallowed.
            try
            {
                ClientState state = ClientState.Inspect(root, ClientState.ProcessRunning);
                SetupLog.Write("Client: " + (state.Game == null ? "unrecognized" : state.Game.Key) + ", block " + (state.Block ?? "none"));
                string mods = Path.Combine(root, "mods", GameDiscovery.Version);
                if (Directory.Exists(mods))
                    foreach (string path in Directory.GetFiles(mods, "*.wotmod"))
                        SetupLog.Write("  mods/2.4.2.1/" + Path.GetFileName(path) + " " + (UpdateFiles.FileSha(path) ?? "?"));
            }
            catch (Exception error)
            {
                SetupLog.Error("Client inspection", error);
            }
        }
    }
}
