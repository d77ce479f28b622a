/*
 * Watchdog for VALTAREN-Helper: with no arguments it holds a per-scope mutex and relaunches the helper
 * from the active slot until Profile.Read returns null, promoting a pending version first and
 * rolling back after a failed run. --settings just starts the helper once; exit 2 means bad
 * arguments or an elevated process, and 1 means an exception.
 */
using System;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace RalveTra {
    internal static class SupportHost {
        [STAThread]
        private static int Main(string[] args) {
            if (Profile.Elevated()) return 2;
            try {
                Profile profile = Profile.Read(); if (profile == null) return 0;
                SupportSlots slots = new SupportSlots(profile, Profile.LoadTrust());
                if (args.Length == 1 && args[0] == "--settings") {
                    string active = slots.ReadSelection().Active;
                    // Disposing the Process does not wait for it, so the helper keeps running on
                    // its own.
                    using (Process child = slots.Launch(slots.Allowed(active) ? active : null, "VALTAREN-Helper", "--settings")) {}
                    return 0;
                }
                if (args.Length != 0) return 2;
                // Enter waits zero milliseconds, so a second watchdog in this scope returns 0
                // instead of blocking.
                using (Mutex gate = new Mutex(false, @"Local\VALTAREN.SupportHost." + Profile.Scope))
                    if (!UpdateFiles.Enter(gate)) return 0;
                    else try { return Monitor(profile, slots); } finally { gate.ReleaseMutex(); }
            } catch (Exception) { return 1; }
        }

        private static int Monitor(Profile profile, SupportSlots slots) {
            SupportSlots.Selection selection = slots.ReadSelection();
            if (!slots.Allowed(selection.Active)) selection = slots.Rollback(selection);
            while (Profile.Read() != null) {
                string pending = null;
                try { pending = slots.TakePending(); } catch (Exception) {}
                selection = slots.Promote(selection, pending, slots.Probe);
                int exit;
                try {
                    using (Process child = slots.Launch(selection.Active, "VALTAREN-Helper", "")) {
                        if (child == null) exit = 1;
                        else { child.WaitForExit(); exit = child.ExitCode; }
                    }
                } catch (Exception) { exit = 1; }
                if (Profile.Read() == null) return 0;
                // Exit 4 relaunches the same slot, and it rolls back only if Allowed now rejects
                // that slot.
                if (exit == SupportSlots.Restart) {
                    if (!slots.Allowed(selection.Active)) selection = slots.Rollback(selection);
                    continue;
                }
                // No active slot is left to fall back from, so the helper's exit code is returned.
                if (selection.Active == null) return exit;
                selection = slots.Rollback(selection);
            }
            return 0;
        }
    }
}
