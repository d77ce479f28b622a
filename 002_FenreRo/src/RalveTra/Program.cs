/*
 * Runs a background loop that watches the game folders and a request folder, reads small JSON
 * request files, launches the VALTAREN-Updater process when it is due, and shows one balloon notice for
 * each distinct status. Main chooses the mode from its arguments: a support check, the settings
 * dialog, or the monitor, which a named mutex guards. The monitor waits on one wake event that
 * every FileSystemWatcher sets, re-reads the profile on each pass, and runs at most one updater at
 * a time. Request files and the settings dialog both rewrite the profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Globalization;

namespace RalveTra {
    static class Helper {
        /// <summary>
        /// A request file name must be exactly 32 lowercase hex characters followed by .json;
        /// ReadRequests also requires the request_id inside to equal that 32-character stem.
        /// </summary>
        static readonly Regex RequestName = new Regex("\\A[0-9a-f]{32}\\.json\\z");
        /// <summary>
        /// States whose notice is left to the in-game hangar banner while the game runs; see
        /// HangarShows.
        /// </summary>
        internal static readonly string[] HangarStates = { "UPDATE_AVAILABLE", "DOWNLOADING", "VERIFYING", "READY_TO_INSTALL", "RESTART_REQUIRED" };
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// Each entry holds three strings, indexed 0 English, 1 Ukrainian and 2 Russian, as Text
        /// selects them; every key passed to Text must exist here or the lookup throws.
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]> {
            {"title",new[]{"RalveTra settings","Налаштування оновлень VALTAREN","Настройки обновлений VALTAREN"}},
            {"tray",new[]{"Vehicle Performance Index updates","Оновлення Vehicle Performance Index","Обновления Vehicle Performance Index"}}, {"automatic",new[]{"Automatic updates","Автоматичне оновлення","Автоматическое обновление"}},
            {"logon",new[]{"Start Helper when I sign in to Windows","Запускати Helper під час входу в Windows","Запускать Helper при входе в Windows"}}, {"notify",new[]{"Show Windows notifications","Показувати сповіщення Windows","Показывать уведомления Windows"}},
            {"save",new[]{"Save","Зберегти","Сохранить"}}, {"repair",new[]{"Check and repair","Перевірити й відновити","Проверить и восстановить"}}, {"close",new[]{"Close","Закрити","Закрыть"}}, {"saveFailed",new[]{"RalveTra settings could not be saved.","Не вдалося зберегти налаштування оновлень VALTAREN.","Не удалось сохранить настройки обновлений VALTAREN."}},
            {"postPatch",new[]{"World of Tanks has updated. VALTAREN is checking automatically for a compatible release.","World of Tanks оновлено. VALTAREN автоматично шукає сумісний випуск.","World of Tanks обновлён. VALTAREN автоматически ищет совместимый выпуск."}},
            {"waiting",new[]{"VALTAREN is waiting for a compatible World of Tanks build.","VALTAREN очікує на сумісну збірку World of Tanks.","VALTAREN ожидает совместимую сборку World of Tanks."}},
            {"available",new[]{"A compatible update is available. Open RalveTra settings to review it.","Доступне сумісне оновлення. Відкрийте налаштування оновлень VALTAREN, щоб переглянути його.","Доступно совместимое обновление. Откройте настройки обновлений VALTAREN, чтобы просмотреть его."}},
            {"recovery",new[]{"RalveTra requires recovery. Open RalveTra settings.","Оновлення VALTAREN потребує відновлення. Відкрийте налаштування оновлень VALTAREN.","Обновлению VALTAREN требуется восстановление. Откройте настройки обновлений VALTAREN."}},
            {"offline",new[]{"VALTAREN is waiting for its update feed. It will check again automatically.","VALTAREN очікує на канал оновлень і перевірить його знову автоматично.","VALTAREN ожидает канал обновлений и проверит его снова автоматически."}},
            {"installed",new[]{"The RalveTra is installed. Start World of Tanks when ready.","Оновлення VALTAREN встановлено. Запустіть World of Tanks, коли будете готові.","Обновление VALTAREN установлено. Запустите World of Tanks, когда будете готовы."}},
            {"clientUpdating",new[]{"VALTAREN is waiting for the World of Tanks patch to finish.","VALTAREN очікує завершення оновлення World of Tanks.","VALTAREN ожидает завершения обновления World of Tanks."}},
            {"clientRepair",new[]{"World of Tanks reports damaged files. Complete Check and Repair before updating VALTAREN.","World of Tanks повідомляє про пошкоджені файли. Виконайте перевірку й відновлення перед оновленням VALTAREN.","World of Tanks сообщает о повреждённых файлах. Выполните проверку и восстановление перед обновлением VALTAREN."}},
            {"gameRunning",new[]{"VALTAREN is ready. Close World of Tanks when convenient to continue.","VALTAREN готовий. Закрийте World of Tanks, коли буде зручно, щоб продовжити.","VALTAREN готов. Закройте World of Tanks, когда будет удобно, чтобы продолжить."}},
            {"ready",new[]{"The RalveTra is ready. It will install when the game client is stable.","Оновлення VALTAREN готове. Його буде встановлено, коли клієнт гри стабільний.","Обновление VALTAREN готово. Оно будет установлено, когда клиент игры стабилен."}},
            {"confirm",new[]{"Install the verified VALTAREN updates when World of Tanks is closed?","Встановлювати перевірені оновлення VALTAREN, коли World of Tanks закрито?","Устанавливать проверенные обновления VALTAREN, когда World of Tanks закрыт?"}}
        };
        [STAThread]
        static int Main(string[] args) {
            // Exit codes: 2 when Profile.Elevated is true or the arguments are unknown, 1 for any
            // escaped exception, 0 for a normal end, and 4 from Monitor in the support case.
            if (Profile.Elevated()) return 2;
            try {
                if (args.Length == 2 && args[0] == "--support-check") return SupportSlots.HealthCheck(args[1]);
                if (args.Length == 1 && args[0] == "--settings") return Settings();
                // Any argument pattern other than the two above, apart from none at all, is
                // rejected before the mutex is touched.
                if (args.Length != 0) return 2;
                // The mutex name includes Profile.Scope, so one monitor runs per scope; the
                // finally releases it only after Enter has succeeded.
                using (Mutex instance = new Mutex(false, "Local\\VALTAREN.Helper." + Profile.Scope)) {
                    // When Enter does not take the mutex, this instance exits with 0 and leaves
                    // monitoring to the current holder.
                    if (!UpdateFiles.Enter(instance, 0)) return 0;
                    try { return Monitor(); } finally { instance.ReleaseMutex(); }
                }
            }
            catch (Exception) {
                // Only the settings path shows a message box; a monitor that fails, for example
                // through IOException "settings_busy" from SetAutomatic, ends silently with 1.
                if (args.Length == 1 && args[0] == "--settings") MessageBox.Show(Text("saveFailed"), "Vehicle Performance Index");
                return 1;
            }
        }

        private static int Monitor() {
            Profile profile = Profile.Read();
            // Watch returns null for a missing folder, and using accepts null, so absent mods,
            // res_mods or requests folders just go unwatched.
            if (profile == null) return 0;
            using (AutoResetEvent wake = new AutoResetEvent(false))
            using (FileSystemWatcher gameWatcher = Watch(profile.Root, wake, false))
            using (FileSystemWatcher modsWatcher = Watch(UpdateFiles.PathIn(profile.Root, "mods"), wake, false))
            using (FileSystemWatcher resourceWatcher = Watch(UpdateFiles.PathIn(profile.Root, "res_mods"), wake, false))
            using (FileSystemWatcher requestWatcher = Watch(UpdateFiles.PathIn(profile.GameState, "requests"), wake, true))
            using (ContextMenuStrip menu = new ContextMenuStrip())
            using (NotifyIcon icon = new NotifyIcon {
                Icon = SystemIcons.Information,
                Visible = profile.Notifications,
                Text = Text("tray"),
                ContextMenuStrip = menu
            }) {
                // Opening settings starts a separate process with --settings, so the dialog never
                // blocks this loop.
                menu.Items.Add(Text("title"), null, delegate { using (Profile.Start("VALTAREN-Helper", "--settings")) { } });
                // Both times start at MinValue, so the first pass always launches the updater.
                DateTime nextAutomaticCheck = DateTime.MinValue;
                DateTime nextManualCheck = DateTime.MinValue;
                string noticeKey = null;
                string clientKey = null;
                bool allowAutomatic = profile.AutomaticUpdates;
                // A jitter of 0 to 89 seconds is added to the long retry; with 45, a normal
                // updater exit schedules the next automatic check 945 seconds later.
                int retrySeconds = new Random().Next(0, 90);
                Process updater = null;
                bool requestScan = false;
                bool manualRequested = false;
                bool repairRequested = false;
                try {
                    while (true) {
                        Profile latest = Profile.Read();
                        // The monitor stops if the profile disappears or its Root changes, because
                        // the watchers are bound to the old root.
                        if (latest == null || latest.Root != profile.Root) return 0;
                        profile = latest;
                        icon.Visible = profile.Notifications;
                        DateTime now = DateTime.UtcNow;
                        // ReadRequests deletes each file as it is enumerated, so a request is
                        // consumed even when it is throttled below.
                        foreach (string type in ReadRequests(profile)) {
                            if (type == "SET_AUTO_ON" || type == "SET_AUTO_OFF") { profile = SetAutomatic(profile, type == "SET_AUTO_ON"); requestScan = true; }
                            else if (type == "CHECK") requestScan = true;
                            else if (now >= nextManualCheck) { nextManualCheck = now.AddMinutes(1); manualRequested = true; repairRequested = type == "REQUEST_REPAIR"; }
                        }
                        // A change in the client's game key or block reason, or in the automatic
                        // setting, forces a new updater run; on the first pass clientKey is null,
                        // so this also fires.
                        ClientState liveClient = ClientState.Inspect(profile.Root, ClientState.ProcessRunning);
                        string clientState = (liveClient.Game == null ? "" : liveClient.Game.Key) + "/" + liveClient.Block;
                        if (clientState != clientKey || profile.AutomaticUpdates != allowAutomatic) requestScan = true;
                        clientKey = clientState;
                        allowAutomatic = profile.AutomaticUpdates;
                        if (updater != null && updater.HasExited) {
                            // Exit code 3 retries after 120 seconds; any other code waits 900
                            // seconds plus the jitter.
                            nextAutomaticCheck = now.AddSeconds(updater.ExitCode == 3 ? 120 : 900 + retrySeconds);
                            updater.Dispose();
                            updater = null;
                            if (UpdateFiles.Has(Profile.Binary("VALTAREN-SupportHost"))) {
                                SupportSlots support = new SupportSlots(profile, Profile.LoadTrust(), null);
                                // With VALTAREN-SupportHost present, a queued support selection, or an
                                // active one that is not allowed, ends the monitor with exit code
                                // 4.
                                if (support.Queued || !support.Allowed(support.ReadSelection().Active)) return SupportSlots.Restart;
                            }
                            // The notice is read only after an updater exits, so status.json
                            // reflects the run that just finished.
                            if (profile.Notifications) Notice(profile, icon, ref noticeKey);
                        }
                        bool dueNow = updater == null && (manualRequested || requestScan || now >= nextAutomaticCheck);
                        if (dueNow) {
                            // A manual request runs the updater with --request, or --repair for a
                            // repair request; a scan, a wake or an expired timer runs it with
                            // --automatic.
                            updater = Profile.Start("VALTAREN-Updater", manualRequested ? (repairRequested ? "--repair" : "--request") : "--automatic");
                            requestScan = manualRequested = false;
                            nextAutomaticCheck = now.AddSeconds(30);
                        }
                        // The wait is 1 second while the updater runs, so its exit is noticed
                        // quickly, and 15 seconds when idle; any watcher event ends the wait and
                        // queues a scan.
                        if (wake.WaitOne(updater == null ? 15000 : 1000)) requestScan = true;
                        // No message loop runs on this thread, so DoEvents pumps messages for the
                        // tray icon and its context menu.
                        Application.DoEvents();
                    }
                } finally { if (updater != null) updater.Dispose(); }
            }
        }

        internal static Profile SetAutomatic(Profile expected, bool enabled) {
            // The profile mutex serialises read-modify-write of the profile; an abandoned mutex
            // counts as acquired, and a 2-second timeout throws IOException "settings_busy".
            using (Mutex profileLock = new Mutex(false, "Local\\VALTAREN.Profile." + Profile.Scope)) {
                bool acquired;
                try { acquired = profileLock.WaitOne(2000); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new IOException("settings_busy");
                try {
                    Profile current = expected.RequireCurrent(false);
                    // When the value already matches, nothing is written and the current profile
                    // is returned.
                    if (current.AutomaticUpdates == enabled) return current;
                    Profile requested = new Profile(current.Root, current.Notifications, current.Logon, enabled);
                    requested.Save();
                    return requested;
                } finally { profileLock.ReleaseMutex(); }
            }
        }

        static FileSystemWatcher Watch(string path, AutoResetEvent wake, bool requestFolder) {
            // A missing folder yields null instead of a watcher; the folder is not watched again
            // until the monitor restarts.
            if (!Directory.Exists(path)) return null;
            FileSystemWatcher watcher = new FileSystemWatcher(path) {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            FileSystemEventHandler change = delegate (object sender, FileSystemEventArgs args) {
                // The request folder wakes only on validly named request files; game folders wake
                // on version.xml, game_info.xml, paths.xml, update_data or a name matching
                // UpdateFiles.GameVersion.
                if (requestFolder ? RequestName.IsMatch(args.Name) : args.Name == "version.xml" || args.Name == "game_info.xml" || args.Name == "paths.xml" || args.Name == "update_data" || UpdateFiles.GameVersion.IsMatch(args.Name)) wake.Set();
            };
            watcher.Changed += change; watcher.Created += change; watcher.Deleted += change;
            watcher.Renamed += delegate (object sender, RenamedEventArgs args) {
                // The rename is handled as the new name changing plus a synthetic delete of the
                // old name, so renaming a watched file away also wakes the loop.
                change(sender, args); change(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, path, args.OldName));
            };
            // Watcher errors, such as buffer overflow, also wake the loop, so a scan covers any
            // events that were lost.
            watcher.Error += delegate { wake.Set(); };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        static void Notice(Profile profile, NotifyIcon icon, ref string last) {
            try {
                // status.json is read with an 8192-byte limit; read, parse and access failures are
                // swallowed, so no notice appears for that run.
                Dictionary<string, object> status = UpdateFiles.Json(UpdateFiles.Read(UpdateFiles.PathIn(profile.State, "status.json"), 8192));
                string state = status["state"] as string, reason = status["error_code"] as string;
                string visible = NoticeText(state, reason, Language());
                if (visible == null) return;
                // The key joins state, reason, game version, build, client part and available
                // core, so the same notice is not shown twice while none of these change.
                string key = state + "/" + reason + "/" + status["game_version"] + "/" + status["game_build"] + "/" + status["client_part"] + "/" + status["available_core"];
                if (key == last) return;
                // last is updated before the hangar check, so a notice left to the hangar is not
                // shown later for the same key.
                last = key;
                if (HangarShows(state, ClientState.ProcessRunning("WorldOfTanks"), HangarBanner(profile.Root))) return;
                icon.ShowBalloonTip(5000, "Vehicle Performance Index", visible, ToolTipIcon.Info);
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// True only when the game is running, the hangar banner is enabled and the state is in
        /// HangarStates.
        /// </summary>
        internal static bool HangarShows(string state, bool gameRunning, bool banner) { return gameRunning && banner && Array.IndexOf(HangarStates, state) >= 0; }
        internal static bool HangarBanner(string root) {
            // The first folder whose config.json exists decides; show_hangar disables the banner
            // only when it is explicitly the boolean false.
            foreach (string line in new[] { "valtaren-alpha05-rc", "valtaren-index" }) {
                try {
                    string path = UpdateFiles.PathIn(root, "mods", "configs", line, "config.json");
                    if (!UpdateFiles.Has(path)) continue;
                    object value;
                    return !UpdateFiles.Json(UpdateFiles.Read(path, 65536)).TryGetValue("show_hangar", out value) || !(value is bool) || (bool)value;
                }
                catch (IOException) { return true; }
                catch (InvalidDataException) { return true; }
                catch (UnauthorizedAccessException) { return true; }
            }
            return true;
        }

        internal static string NoticeText(string state, string reason) {
            return NoticeText(state, reason, "en");
        }

        internal static string NoticeText(string state, string reason, string language) {
            switch (state) {
                case "POST_PATCH_WAITING": return Text("postPatch", language);
                case "WAITING_FOR_COMPATIBILITY": return Text("waiting", language);
                case "UPDATE_AVAILABLE": return Text("available", language);
                case "RECOVERY_REQUIRED": return Text("recovery", language);
                case "OFFLINE": return Text("offline", language);
                case "RESTART_REQUIRED":
                case "READY_TO_INSTALL":
                    // RESTART_REQUIRED with no reason means the install is done; with a reason,
                    // both states share the reason texts, and unknown reasons fall back to
                    // "ready".
                    if (state == "RESTART_REQUIRED" && reason == null) return Text("installed", language);
                    switch (reason) { case "client_updating": return Text("clientUpdating", language); case "client_repair_required": return Text("clientRepair", language); case "game_running": return Text("gameRunning", language); default: return Text("ready", language); }
                // Unlisted states return null, and Notice then shows nothing.
                default: return null;
            }
        }

        internal static string Language() {
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Any UI language other than Ukrainian or Russian falls back to English.
            return language == "uk" || language == "ru" ? language : "en";
        }

        internal static string Text(string key) { return Text(key, null); }
        internal static string Text(string key, string language) {
            string[] text = Texts[key];
            switch (language ?? Language()) { case "uk": return text[1]; case "ru": return text[2]; default: return text[0]; }
        }

        internal static IEnumerable<string> ReadRequests(Profile profile) {
            string folder = UpdateFiles.PathIn(profile.GameState, "requests");
            if (!Directory.Exists(folder)) yield break;
            // At most 32 files are handled per call, oldest write time first and name as
            // tie-break; the rest wait for the next pass.
            foreach (string name in new DirectoryInfo(folder).EnumerateFiles("*.json")
                .Where(delegate (FileInfo file) { return RequestName.IsMatch(file.Name); })
                .OrderBy(delegate (FileInfo file) { return file.LastWriteTimeUtc; })
                .ThenBy(delegate (FileInfo file) { return file.Name; })
                .Take(32).Select(delegate (FileInfo file) { return file.Name; })) {
                string type = null;
                string entry = null;
                try {
                    entry = UpdateFiles.PathIn(folder, name);
                    byte[] data;
                    // The file is deleted in finally, so a malformed, oversized or stale request
                    // is removed rather than read again on every pass.
                    try { data = UpdateFiles.Read(entry, 2048); }
                    finally { UpdateFiles.SafeDelete(entry); }
                    Dictionary<string, object> request = UpdateFiles.Json(data);
                    UpdateFiles.Fields(request, new[] { "protocol", "request_id", "type", "created" });
                    UpdateFiles.Number(request, "protocol", 1, 1);
                    int now = UpdateFiles.UnixNow();
                    // created must fall within 120 seconds before and 20 seconds after now; with
                    // now = 1000, values from 880 to 1020 pass.
                    UpdateFiles.Number(request, "created", now - 120, now + 20);
                    if ((request["request_id"] as string) == Path.GetFileNameWithoutExtension(name)) {
                        type = UpdateFiles.Text(request, "type", 20);
                    }
                }
                catch (IOException) { }
                catch (InvalidDataException) { }
                catch (UnauthorizedAccessException) { }
                // A failed check leaves type null, and unknown types fail this list, so only the
                // five known commands are yielded.
                if (!new[] { "CHECK", "REQUEST_UPDATE", "REQUEST_REPAIR", "SET_AUTO_ON", "SET_AUTO_OFF" }.Contains(type)) continue;
                yield return type;
            }
        }

        static void Style(Form window, Button primary, params Control[] controls) {
            window.BackColor = ValtarenDesign.Design.Surface;
            window.ForeColor = ValtarenDesign.Design.Text;
            window.Font = new Font("Segoe UI", 9.5f);
            window.HandleCreated += delegate {
                int dark = 1;
                // Failures of the DWM call from a missing DLL or entry point are ignored, so
                // styling still works where the attribute cannot be set.
                try { DwmSetWindowAttribute(window.Handle, 20, ref dark, sizeof(int)); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            };
            foreach (Control control in controls) {
                control.ForeColor = ValtarenDesign.Design.Text;
                Button button = control as Button;
                if (button == null) continue;
                button.FlatStyle = FlatStyle.Flat;
                button.UseVisualStyleBackColor = false;
                // The primary button gets the selected surface and the secondary text colour as
                // its border; the other buttons use the raised surface and the plain border.
                button.BackColor = button == primary ? ValtarenDesign.Design.SurfaceSelected : ValtarenDesign.Design.SurfaceRaised;
                button.FlatAppearance.BorderColor = button == primary ? ValtarenDesign.Design.TextSecondary : ValtarenDesign.Design.Border;
                button.FlatAppearance.MouseOverBackColor = ValtarenDesign.Design.SurfaceHover;
                button.FlatAppearance.MouseDownBackColor = ValtarenDesign.Design.SurfaceSelected;
                button.Height = 30;
            }
        }
        static int Settings() {
            Profile profile = Profile.Read();
            // Code 2 tells the caller there is no profile to edit.
            if (profile == null) return 2;
            using (Form window = new Form {
                Text = Text("title"), ClientSize = new Size(440, 177), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen
            })
            using (CheckBox automatic = new CheckBox { Left = 16, Top = 16, Width = 405, Text = Text("automatic") })
            using (CheckBox logon = new CheckBox { Left = 16, Top = 49, Width = 405, Text = Text("logon") })
            using (CheckBox notify = new CheckBox { Left = 16, Top = 82, Width = 405, Text = Text("notify") })
            using (Panel divider = new Panel { Left = 16, Top = 116, Width = 408, Height = 1, BackColor = ValtarenDesign.Design.Divider })
            using (Button save = new Button { Left = 16, Top = 128, Width = 125, Text = Text("save"), DialogResult = DialogResult.OK })
            using (Button repair = new Button { Left = 152, Top = 128, Width = 150, Text = Text("repair") })
            using (Button close = new Button { Left = 310, Top = 128, Width = 114, Text = Text("close"), DialogResult = DialogResult.Cancel }) {
                Style(window, save, automatic, logon, notify, save, repair, close);
                automatic.Checked = profile.AutomaticUpdates;
                logon.Checked = profile.Logon;
                notify.Checked = profile.Notifications;
                // Repair starts the updater with --repair and has no DialogResult, so the dialog
                // stays open.
                repair.Click += delegate { using (Profile.Start("VALTAREN-Updater", "--repair")) { } };
                window.Controls.AddRange(new Control[] { automatic, logon, notify, divider, save, repair, close });
                window.AcceptButton = save;
                window.CancelButton = close;
                // Only Save returns OK; Close, Escape or closing the window leaves the profile
                // untouched.
                if (window.ShowDialog() != DialogResult.OK) return 0;
                // The profile is checked again after the dialog, since it may have changed while
                // the dialog was open.
                // The profile mutex that SetAutomatic takes serialises this read-modify-write with
                // the monitor's.
                using (Mutex profileLock = new Mutex(false, "Local\\VALTAREN.Profile." + Profile.Scope)) {
                    if (!UpdateFiles.Enter(profileLock, 2000)) throw new IOException("settings_busy");
                    try {
                        Profile current = profile.RequireCurrent(false);
                        // The scheduler is called only when the sign-in setting actually changed.
                        if (current.Logon != logon.Checked) Profile.Scheduler(logon.Checked);
                        Profile updated = new Profile(current.Root, notify.Checked, logon.Checked, automatic.Checked);
                        updated.Save();
                    } finally { profileLock.ReleaseMutex(); }
                }
                // Starting the helper without the settings flag brings up a monitor if none runs;
                // if one holds the mutex, the new process exits with 0 at once.
                using (Profile.Start("VALTAREN-Helper", "")) { }
                return 0;
            }
        }
    }
}
