/*
 * Represents one user's add-on settings as an immutable Profile. A Profile is read from a JSON
 * file under local application data, migrated from an older mode-based layout, saved back, and
 * reread before acting so that a changed choice cancels the work. Trust settings come from an
 * embedded resource, either in the running assembly or in candidate assembly bytes inspected
 * inside a throwaway AppDomain. Companion programs are launched only after a path check. The
 * Scheduler method keeps a marker file in step with a per-user scheduled task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace RalveTra
{
    /// <summary>
    /// Fields are readonly, so a changed setting means building a new Profile and calling Save.
    /// </summary>
    internal sealed class Profile
    {
        internal readonly string Root;
        internal readonly bool Notifications, Logon, AutomaticUpdates;

        internal Profile(string root, bool notifications, bool logon, bool automaticUpdates = true)
        {
            // Root is kept in the form returned by UpdateFiles.Root, not as passed in, and
            // RequireCurrent compares against that form.
            Root = UpdateFiles.Root(root);
            Notifications = notifications;
            Logon = logon;
            AutomaticUpdates = automaticUpdates;
        }

        internal static string Home
        {
            get
            {
                return UpdateFiles.PathIn(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALTAREN", "UpdateSystem");
            }
        }

        internal string State
        {
            get
            {
                // The state name is a hash of the upper-cased root, so roots that differ only in
                // letter case map to one state path. This matches the case-insensitive root
                // comparison in RequireCurrent.
                return UpdateFiles.PathIn(
                    Home,
                    "state",
                    UpdateFiles.Sha(UpdateFiles.Utf8.GetBytes(Root.ToUpperInvariant())));
            }
        }

        internal string GameState
        {
            get
            {
                return UpdateFiles.PathIn(Root, "mods", "configs", "ralvetra");
            }
        }

        internal static string Binary(string name)
        {
            return UpdateFiles.PathIn(Home, name + ".exe");
        }

        internal static string Settings
        {
            get
            {
                return UpdateFiles.PathIn(Home, "profile.json");
            }
        }

        internal static Profile Read()
        {
            // Returns null when no settings file exists, and RequireCurrent treats that as
            // withdrawn consent.
            if (!UpdateFiles.Has(Settings)) return null;
            var fields = UpdateFiles.Json(UpdateFiles.Read(Settings, 8192));
            string root = UpdateFiles.Text(fields, "root", 3072);
            bool notifications = UpdateFiles.Bool(fields, "notifications"), logon = UpdateFiles.Bool(fields, "logon");
            // The presence of automatic_updates marks the current layout, and UpdateFiles.Fields
            // is given that layout's exact key list.
            if (fields.ContainsKey("automatic_updates"))
            {
                UpdateFiles.Fields(fields, "root", "notifications", "logon", "automatic_updates");
                return new Profile(root, notifications, logon, UpdateFiles.Bool(fields, "automatic_updates"));
            }
            // Older files have either four keys or six, and a count of exactly six selects the
            // longer key list with post_patch_recovery.
            bool migrated=fields.Count==6;
            if (migrated) UpdateFiles.Fields(fields, "root", "mode", "notifications", "logon", "post_patch_recovery", "observe_open_wgc");
            else UpdateFiles.Fields(fields, "root", "mode", "notifications", "logon");
            string mode = UpdateFiles.Text(fields, "mode", 10);
            if (mode != "off" && mode != "confirm" && mode != "restore" && mode != "auto")
                throw new InvalidDataException("invalid_mode");
            // Only mode auto carries into AutomaticUpdates. A four-key file with auto gives true,
            // a six-key file with auto and post_patch_recovery false gives false, and off, confirm
            // or restore always give false.
            bool migratedRecovery=mode=="auto" && (!migrated || UpdateFiles.Bool(fields, "post_patch_recovery"));
            return new Profile(root, notifications, logon, migratedRecovery);
        }

        internal void Save()
        {
            // Always writes the current four-key layout, so a migrated profile loses mode on its
            // first save.
            UpdateFiles.Write(Settings, UpdateFiles.Encode(new { root = Root, notifications = Notifications, logon = Logon, automatic_updates = AutomaticUpdates }));
        }

        /// <summary>
        /// Rereads the file instead of trusting this instance. A missing file, a different root, or
        /// disabled automatic updates when automatic is true all throw OperationCanceledException
        /// so the caller stops. Otherwise the freshly read profile is returned.
        /// </summary>
        internal Profile RequireCurrent(bool automatic = false)
        {
            Profile current = Read();
            if (current == null ||
                !string.Equals(current.Root, Root, StringComparison.OrdinalIgnoreCase) ||
                (automatic && !current.AutomaticUpdates))
            {
                throw new OperationCanceledException("consent_changed");
            }
            return current;
        }

        internal static bool Elevated()
        {
            // Checks the current process token for the built-in Administrators role.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        internal static string Scope
        {
            get { return Sid(); }
        }

        internal static string Sid()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return Type.GetType("Mono.Runtime") == null ? identity.User.Value : identity.Name;
        }

        internal static Trust LoadTrust(Assembly source = null)
        {
            // Defaults to this assembly. A missing resource throws here, whereas TrustOf returns
            // null for the same case.
            Stream trust = (source ?? Assembly.GetExecutingAssembly()).GetManifestResourceStream("valtaren.update-trust");
            if (trust == null) throw new InvalidDataException("trust_missing");
            using (trust) return ParseTrust(UpdateFiles.Read(trust, 8192));
        }

        internal static Trust ParseTrust(byte[] contents)
        {
            var fields = UpdateFiles.Json(contents);
            UpdateFiles.Fields(fields, "key", "modulus", "channel", "endpoint", "local");
            // All five keys must pass the Fields check, and modulus is decoded from Base64.
            // Endpoint is taken with an as cast, so a non-string value becomes null.
            return new Trust(UpdateFiles.Text(fields, "key", 40), Convert.FromBase64String(UpdateFiles.Text(fields, "modulus", 512)), UpdateFiles.Text(fields, "channel", 10), fields["endpoint"] as string, UpdateFiles.Bool(fields, "local"));
        }

        internal static Trust TrustOf(byte[] assembly)
        {
            if (assembly == null) return null;
            AppDomain inspection = null;
            try
            {
                string name = "valtaren-trust-" + Guid.NewGuid().ToString("N");
                var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
                // Candidate bytes are loaded reflection-only inside a separate domain, so the
                // loaded assembly is discarded with that domain in finally.
                inspection = AppDomain.CreateDomain(name, null, setup);
                // TrustReader is a MarshalByRefObject, so Read runs inside the inspection domain
                // and only the resource bytes come back.
                var reader = (TrustReader) inspection.CreateInstanceFromAndUnwrap(Assembly.GetExecutingAssembly().Location, typeof(TrustReader).FullName);
                byte[] contents = reader.Read(assembly);
                return contents == null ? null : ParseTrust(contents);
            }
            catch (Exception e)
            {
                // Only out-of-memory and stack overflow propagate. Any other failure yields null,
                // the same result as an assembly without a trust resource.
                if (e is OutOfMemoryException || e is StackOverflowException) throw;
                // Candidate metadata can make no trust claim if it cannot even be loaded.
                return null;
            }
            finally
            {
                // An unload failure is swallowed so it cannot replace the value already being
                // returned.
                if (inspection != null) { try { AppDomain.Unload(inspection); } catch (CannotUnloadAppDomainException) { } }
            }
        }

        internal sealed class TrustReader : MarshalByRefObject
        {
            public byte[] Read(byte[] assembly)
            {
                using (Stream trust=Assembly.ReflectionOnlyLoad(assembly).GetManifestResourceStream("valtaren.update-trust"))
                    return trust==null ? null : UpdateFiles.Read(trust, 8192);
            }
        }

        internal static Process Start(string name, string argument)
        {
            // VALTAREN-SupportHost.exe under Home takes the place of VALTAREN-Helper. When running as
            // VALTAREN-Helper.exe, VALTAREN-Updater is taken from this assembly's own folder. Every other
            // name resolves under Home.
            if (name=="VALTAREN-Helper" && UpdateFiles.Has(Binary("VALTAREN-SupportHost")))
                return StartFile(Binary("VALTAREN-SupportHost"), argument);
            string current=Assembly.GetExecutingAssembly().Location;
            if (name=="VALTAREN-Updater" && Path.GetFileName(current)=="VALTAREN-Helper.exe")
                return StartFile(UpdateFiles.PathIn(Path.GetDirectoryName(current), name + ".exe"), argument);
            return StartFile(Binary(name), argument);
        }

        internal static Process StartFile(string path, string argument)
        {
            // Every launch passes UpdateFiles.CheckChain first and starts hidden, without the
            // shell, in Home.
            UpdateFiles.CheckChain(path);
            return Process.Start(new ProcessStartInfo { FileName = path, Arguments = argument, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Home });
        }

        internal static void Scheduler(bool enable)
        {
            string marker = UpdateFiles.PathIn(Home, "logon-task");
            // Disabling without a marker skips the scheduler entirely. Enabling writes the marker
            // before registering, so a failed registration still leaves a marker and a later
            // disable attempts the delete.
            if (!enable && !UpdateFiles.Has(marker)) return;
            if (enable) UpdateFiles.Write(marker, new byte[] { 1 });
            dynamic service = Activator.CreateInstance(Type.GetType("Mono.Runtime") == null ? Type.GetTypeFromProgID("Schedule.Service") : Type.GetType("Schedule.Service"));
            service.Connect();
            // The task name embeds the user's SID, so each user on the machine gets a separate
            // task.
            dynamic folder = service.GetFolder("\\"); string sid = Sid(); string task = "VALTAREN Helper " + sid;
            if (!enable)
            {
                try { folder.DeleteTask(task, 0); }
                catch (COMException error)
                {
                    // Absence of the task is the desired cleanup result. Any
                    // other scheduler failure keeps this state discoverable.
                    if (error.ErrorCode != unchecked((int) 0x80070002) && error.ErrorCode != unchecked((int) 0x8004130F)) throw;
                }
                // The marker goes only after the delete succeeded or hit one of the two tolerated
                // codes. Any other error rethrows and leaves it in place.
                UpdateFiles.SafeDelete(marker);
                return;
            }
            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Description = "Vehicle Performance Index update checks";
            definition.Principal.UserId = sid;
            definition.Principal.LogonType = 3; // Interactive token, no stored password.
            definition.Principal.RunLevel = 0;
            definition.Settings.MultipleInstances = 2;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            definition.Settings.ExecutionTimeLimit = "PT0S";
            dynamic trigger = definition.Triggers.Create(9);
            trigger.UserId = sid;
            dynamic action = definition.Actions.Create(0);
            // Uses the same VALTAREN-SupportHost preference as Start, checked at registration time.
            action.Path = Binary(UpdateFiles.Has(Binary("VALTAREN-SupportHost")) ? "VALTAREN-SupportHost" : "VALTAREN-Helper");
            action.WorkingDirectory = Home;
            folder.RegisterTaskDefinition(task, definition, 6, sid, null, 3, null);
        }

        internal static bool Confirm(Profile profile)
        {
            // Button2 is the default, so pressing Enter answers No, and only an explicit Yes
            // returns true.
            return MessageBox.Show(Helper.Text("confirm"), "Vehicle Performance Index",
                       MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
