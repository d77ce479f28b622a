/*
 * Runs the jobs of the setup and tool programs end to end by calling each program's non-public
 * static Main through reflection inside a StandIn run, then checking exit codes, files and running
 * processes. WithForms drives dialogs by handing every open form to a callback, Until polls a
 * condition against a deadline, and Processes scans /proc to find launched programs. Installed and
 * Request prepare the profile, program binaries and request files that the programs read. The
 * monitor and SupportHost tests end those programs by deleting Profile.Settings and writing an
 * empty update_data file, then wait for Main to return 0.
 */
extern alias setup;
extern alias tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Helper = tools::RalveTra.Helper;
using Installation = setup::FenreRo.Installation;
using Profile = tools::RalveTra.Profile;
using ReleaseFeed = tools::RalveTra.ReleaseFeed;
using SetupProgram = setup::FenreRo.Program;
using SupportHost = tools::RalveTra.SupportHost;
using SupportSlots = tools::RalveTra.SupportSlots;
using Texts = setup::FenreRo.Texts;
using UpdateFiles = tools::RalveTra.UpdateFiles;

// The jobs of the four programs (but U1, S1 and S3), through their own entry points on a stand-in.
public class Jobs
{
    static int Main(Type program, params string[] args)
    {
        // Main takes one string array, so args is wrapped in an object array; without that, Invoke
        // would treat each string as a separate argument. Anything Main throws arrives wrapped in
        // a TargetInvocationException.
        return (int)program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    // Runs a program's Main on an STA thread whose timer hands each open form to act.
    static int WithForms(Func<int> run, Action<Form> act)
    {
        int code = -1;
        // A Windows Forms timer ticks through the message loop of the thread that created it, so
        // act runs only while run is pumping messages, for example while a dialog is open.
        var thread = new Thread(() => {
            using (var timer = new System.Windows.Forms.Timer { Interval = 200 }) {
                // The open forms are copied first because act may close a form, which changes
                // Application.OpenForms during the loop.
                timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) act(form); };
                timer.Start();
                code = run();
            }
        });
        // Windows Forms dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A dialog that never closes fails the test after 60 seconds instead of hanging it.
        Assert.True(thread.Join(60000), "still running");
        return code;
    }

    static void Until(Func<bool> done, int seconds = 60)
    {
        // Checks done every 100 ms and fails once the deadline passes; with seconds 10 the
        // condition gets about 100 tries.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100)) Assert.True(DateTime.UtcNow < end, "timed out");
    }

    // The profile and installed programs that Setup leaves in Profile.Home.
    static Profile Installed(StandIn run, bool automatic)
    {
        var profile = new Profile(run.Game, true, false, automatic);
        profile.Save();
        foreach (string tool in new[] { "Helper", "Updater" })
            File.WriteAllBytes(Profile.Binary("VALTAREN-" + tool), Installation.Payload("update-" + tool.ToLowerInvariant()));
        return profile;
    }

    // Programs whose command line ends with the program's path and its arguments.
    static int[] Processes(string path, string args = "")
    {
        // /proc/<pid>/cmdline separates arguments with NUL bytes, so with args "--repair\0" this
        // matches a command line whose last two items are path and --repair. With args empty it
        // matches when path is the last item.
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit))
            .Where(id => { try { return File.ReadAllText("/proc/" + id + "/cmdline").EndsWith(path + "\0" + args); } catch (IOException) { return false; } })
            .Select(int.Parse).ToArray();
    }

    static void Request(StandIn run, string type)
    {
        string id = Guid.NewGuid().ToString("N"), folder = Path.Combine(run.Game, "mods", "configs", "ralvetra", "requests");
        // The requests folder must already exist; the monitor test creates it before its first
        // request.
        File.WriteAllBytes(Path.Combine(folder, id + ".json"), UpdateFiles.Encode(new { protocol = 1, request_id = id, type = type, created = UpdateFiles.UnixNow() }));
    }

    // S4, S5 and S2: silent apply with conflict choices, silent removal putting the moved mod back.
    [Fact]
    public void ApplyAndRemoveOnAStandInClient()
    {
        using (var run = new StandIn())
        {
            string mods = Path.Combine(run.Game, "mods", "2.4.2.1"), other = Path.Combine(mods, "other.wotmod");
            string loose = Path.Combine(run.Game, "res_mods", "2.4.2.1", "gui", "valtaren", "hangar_ui.ready");
            // The package and the loose file both provide res/gui/valtaren/hangar_ui.ready, so
            // apply meets two conflicts.
            using (var zip = ZipFile.Open(other, ZipArchiveMode.Create))
            {
                using (var meta = new StreamWriter(zip.CreateEntry("meta.xml").Open())) meta.Write("<root><id>other.mod</id></root>");
                using (var ready = new StreamWriter(zip.CreateEntry("res/gui/valtaren/hangar_ui.ready").Open())) ready.Write("other");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(loose));
            File.WriteAllText(loose, "loose");
            byte[] package = File.ReadAllBytes(other);
            string boxes = "";
            // The title of each dialog is appended to boxes and the dialog is closed, so boxes
            // records every message box in order.
            Func<string[], int> setup = args => WithForms(() => Main(typeof(SetupProgram), args), form => { boxes += form.Text + ";"; form.Close(); });
            // Keys pair the client-relative path with the file's SHA-256. The package maps to
            // valtaren-package and the loose file to keep.
            var choices = new Dictionary<string, string> {
                { "mods/2.4.2.1/other.wotmod|" + UpdateFiles.Sha(package), "valtaren-package" },
                { "res_mods/2.4.2.1/gui/valtaren/hangar_ui.ready|" + UpdateFiles.Sha(File.ReadAllBytes(loose)), "keep" } };
            // Without choices, apply exits with 1 after one box with the English title.
            Assert.Equal(1, setup(new[] { "--apply", run.Game, "en" }));
            Assert.Equal(Texts.Get("en", "title") + ";", boxes);
            Assert.Equal(2, setup(new[] { "--apply", run.Game, "de", "--choices", SetupProgram.EncodeChoices(choices) }));
            Assert.Equal(2, setup(new[] { "--apply", run.Game, "en", "--choices" }));
            // With the choices encoded, apply moves other.wotmod out of the folder, installs the
            // main package and leaves the loose file in place.
            Assert.Equal(0, setup(new[] { "--apply", run.Game, "en", "--choices", SetupProgram.EncodeChoices(choices) }));
            Assert.True(File.Exists(Path.Combine(mods, Installation.MainPackage)));
            Assert.False(File.Exists(other));
            Assert.True(File.Exists(loose));
            // Removal deletes the main package and puts other.wotmod back byte for byte.
            Assert.Equal(0, setup(new[] { "--remove", run.Game, "uk" }));
            Assert.False(File.Exists(Path.Combine(mods, Installation.MainPackage)));
            Assert.Equal(package, File.ReadAllBytes(other));
            // run.Folder as the client path exits with 1 and shows a box with the Russian title.
            Assert.Equal(1, setup(new[] { "--remove", run.Folder, "ru" }));
            Assert.Equal(Texts.Get("en", "title") + ";" + Texts.Get("ru", "title") + ";", boxes);
        }
    }

    // H3 and U2: the support check of both tools.
    [Fact]
    public void SupportCheckMatchesProfileFolderAndTrust()
    {
        using (var run = new StandIn())
        {
            string trust = Profile.LoadTrust(null).Identity;
            foreach (Type tool in new[] { typeof(Helper), typeof(tools::RalveTra.Updater) })
            {
                // With no saved profile, a valid trust identity still gives 1; with no identity at
                // all the exit code is 2.
                Assert.Equal(1, Main(tool, "--support-check", trust));
                Assert.Equal(2, Main(tool, "--support-check"));
                new Profile(run.Game, true, false).Save();
                Assert.Equal(0, Main(tool, "--support-check", trust));
                // Upper-casing the identity gives 1, so the identity is compared case-sensitively.
                Assert.Equal(1, Main(tool, "--support-check", trust.ToUpperInvariant()));
                // A profile whose folder does not exist also gives 1.
                new Profile(run.Folder + "/gone", true, false).Save();
                Assert.Equal(1, Main(tool, "--support-check", trust));
                // Deleting the settings lets the next tool start again without a profile.
                File.Delete(Profile.Settings);
            }
        }
    }

    // H2: Save writes the dialog's choices to the profile, adds or removes the logon task with the
    // sign-in box, and starts the monitor.
    [Fact]
    public void SettingsSaveWritesTheProfile()
    {
        using (var run = new StandIn())
        {
            Installed(run, true);
            foreach (bool logon in new[] { true, false })
            {
                int code = WithForms(() => Main(typeof(Helper), "--settings"), form => {
                    // Unchecks automatic updates and notifications, sets the sign-in box for this
                    // round, then saves.
                    form.Controls.OfType<CheckBox>().First(item => item.Text == Helper.Text("automatic")).Checked = false;
                    form.Controls.OfType<CheckBox>().First(item => item.Text == Helper.Text("logon")).Checked = logon;
                    form.Controls.OfType<CheckBox>().First(item => item.Text == Helper.Text("notify")).Checked = false;
                    form.Controls.OfType<Button>().First(item => item.Text == Helper.Text("save")).PerformClick();
                });
                Assert.Equal(0, code);
                Profile saved = Profile.Read();
                Assert.False(saved.AutomaticUpdates || saved.Notifications);
                Assert.Equal(logon, saved.Logon);
                // The autostart entry named by Profile.Sid() must follow the sign-in box in both
                // rounds.
                Assert.Equal(logon, File.Exists(StandIn.Autostart(Profile.Sid())));
                Assert.Equal(logon, File.Exists(Path.Combine(Profile.Home, "logon-task")));
            }
            // Saving also leaves a running Helper process.
            Until(() => Processes(Profile.Binary("VALTAREN-Helper")).Length != 0, 10);
        }
    }

    // H1: the monitor runs the Updater at once and on a request file, and shows one notice per new
    // status; it ends when the profile is gone.
    [Fact]
    public void MonitorRunsTheUpdaterOnRequestAndGivesOneNoticePerStatus()
    {
        using (var run = new StandIn())
        {
            Profile profile = Installed(run, false);
            Directory.CreateDirectory(Path.Combine(run.Game, "mods", "configs", "ralvetra", "requests"));
            string status = Path.Combine(profile.State, "status.json");
            var shown = new List<string>();
            bool open = false;
            int code = -1;
            // Main with no arguments runs the monitor.
            var monitor = new Thread(() => code = Main(typeof(Helper)));
            monitor.SetApartmentState(ApartmentState.STA);
            monitor.Start();
            var watch = new Thread(() => {
                // A balloon's text is recorded only when balloons appear after none were shown, so
                // one balloon that stays open is counted once.
                while (monitor.IsAlive)
                {
                    Form[] balloons;
                    // Reading OpenForms from this thread can fail while forms open or close; the
                    // loop then tries again.
                    try { balloons = Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "BalloonWindow").ToArray(); }
                    catch (InvalidOperationException) { continue; }
                    if (balloons.Length != 0 && !open) lock (shown) shown.Add(balloons[0].Text);
                    open = balloons.Length != 0;
                    Thread.Sleep(50);
                }
            });
            watch.Start();
            Until(() => { lock (shown) return shown.Count == 1; });
            var first = UpdateFiles.Json(File.ReadAllBytes(status));
            Assert.Equal(Helper.NoticeText((string)first["state"], (string)first["error_code"], Helper.Language()), shown[0]);
            Thread.Sleep(5500);
            Request(run, "CHECK");
            // Waits until the status timestamp rises past the first one and no Updater with
            // --automatic is still running.
            Until(() => (int)UpdateFiles.Json(File.ReadAllBytes(status))["timestamp"] > (int)first["timestamp"] && Processes(Profile.Binary("VALTAREN-Updater"), "--automatic\0").Length == 0);
            Thread.Sleep(3000);
            // After the second run, still only one notice has been recorded and the request file
            // has been removed.
            Assert.Single(shown);
            Assert.Empty(Directory.GetFiles(Path.Combine(run.Game, "mods", "configs", "ralvetra", "requests")));
            // A repair request runs the Updater with --repair; it then waits on its question.
            Request(run, "REQUEST_REPAIR");
            // The repair Updater stays running on its question until it is killed.
            Until(() => Processes(Profile.Binary("VALTAREN-Updater"), "--repair\0").Length == 1, 30);
            Process.GetProcessById(Processes(Profile.Binary("VALTAREN-Updater"), "--repair\0")[0]).Kill();
            File.Delete(Profile.Settings);
            File.WriteAllText(Path.Combine(run.Game, "update_data"), "");
            Assert.True(monitor.Join(30000));
            Assert.Equal(0, code);
        }
    }

    // W1 and W2: the watchdog promotes the slot the Updater staged once its probe passes, starts
    // settings from the active slot, rolls back after the slot's Helper fails and stops when the
    // profile is gone.
    [Fact]
    public void SupportHostPromotesAStagedSlotAndRollsBackAfterAFailedRun()
    {
        using (var run = new StandIn())
        {
            Profile profile = Installed(run, true);
            var trust = Profile.LoadTrust(null);
            // Stages support from a freshly refreshed feed, which writes queued.json with the slot
            // id.
            new SupportSlots(profile, trust).Stage(new ReleaseFeed(profile.State, trust).Refresh(UpdateFiles.UnixNow()));
            string support = Path.Combine(Profile.Home, "support"), id = (string)UpdateFiles.Json(File.ReadAllBytes(Path.Combine(support, "queued.json")))["id"];
            string slot = Path.Combine(support, "releases", id, "VALTAREN-Helper.exe");
            // Reads one key of active.json, such as Active or Rejected.
            Func<string, object> selection = key => UpdateFiles.Json(File.ReadAllBytes(Path.Combine(support, "active.json")))[key];
            int code = -1;
            var host = new Thread(() => code = Main(typeof(SupportHost)));
            host.Start();
            // The host first starts the Helper inside the staged slot; that slot then counts as
            // Active.
            Until(() => Processes(slot).Length != 0);
            Assert.Equal(id, selection("Active"));
            Assert.Equal(0, Main(typeof(SupportHost), "--settings"));
            Until(() => Processes(slot, "--settings\0").Length != 0, 10);
            // Killing the slot's Helper makes the host fall back to the installed Helper, clear
            // Active and record the id under Rejected.
            using (Process helper = Process.GetProcessById(Processes(slot)[0])) helper.Kill();
            Until(() => Processes(Profile.Binary("VALTAREN-Helper")).Length != 0);
            Assert.Null(selection("Active"));
            Assert.Equal(id, selection("Rejected"));
            File.Delete(Profile.Settings);
            File.WriteAllText(Path.Combine(run.Game, "update_data"), "");
            Assert.True(host.Join(30000));
            Assert.Equal(0, code);
        }
    }
}
