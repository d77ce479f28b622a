/*
 * Drives the Updater through whole update passes and checks their outcome by reading status.json
 * in the profile's state folder and the files left under the game's mods folder. Each test saves a
 * Profile in a fresh StandIn game directory and builds a new Updater for every pass from that
 * profile, Profile.LoadTrust(null) and a client-inspection delegate. It then calls Run with a mode
 * string. Between passes the tests edit client files such as version.xml, game_info.xml or the
 * executable to steer what the next pass sees. Parallel test runs are turned off for the assembly
 * so that passes from different tests never overlap on shared state such as Profile.Home and the
 * static Main entry point.
 */
extern alias tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using ClientState = tools::RalveTra.ClientState;
using Profile = tools::RalveTra.Profile;
using UpdateFiles = tools::RalveTra.UpdateFiles;
using Updater = tools::RalveTra.Updater;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// U1: update passes against the stand-in release feed served at the trust's endpoint.
public class UpdaterPass
{
    /// <summary>
    /// Both core packages carry version 1.2.2, which is the value later expected in status.json's
    /// available_core field.
    /// </summary>
    const string Index = "valtaren.index_1.2.2.wotmod", Native = "valtaren-native-ui_1.2.2.wotmod";

    static Profile Install(StandIn run, bool automatic = true)
    {
        // Only the last flag changes between tests; PassesThatOnlyReport passes false to turn
        // automatic updates off.
        var profile = new Profile(run.Game, true, false, automatic);
        profile.Save();
        return profile;
    }

    static Updater Make(Profile profile)
    {
        // Client inspection is handed over as a delegate that uses ClientState.ProcessRunning, so
        // the Updater decides when to inspect profile.Root.
        return new Updater(profile, Profile.LoadTrust(null), () => ClientState.Inspect(profile.Root, ClientState.ProcessRunning));
    }

    static string Status(Profile profile, string field = "state")
    {
        // The as cast yields null when the field is missing or is not a string; a missing
        // status.json throws instead.
        return UpdateFiles.Json(File.ReadAllBytes(Path.Combine(profile.State, "status.json")))[field] as string;
    }

    static string Mod(StandIn run, string name) { return Path.Combine(run.Game, "mods", "2.4.2.1", name); }

    static void SetVersionLine(StandIn run, string line)
    {
        string path = Path.Combine(run.Game, "version.xml");
        // The pattern matches the version line with any build number, so only the build changes;
        // for example "v.2.4.2.1 #1011" becomes "v.2.4.2.1 #1012".
        File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(path), "v\\.2\\.4\\.2\\.1 #[0-9]+", line));
    }

    [Fact]
    public void AutomaticPassInstallsTheNewerCoreAndStagesSupportThenFindsItCurrent()
    {
        using (var run = new StandIn())
        {
            Profile profile = Install(run);
            // Main is private and static, so reflection is used to run a pass the way the command
            // line does with "--automatic", expecting exit code 0.
            var main = typeof(Updater).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--automatic" } }));
            Assert.Equal("RESTART_REQUIRED", Status(profile));
            Assert.Equal("1.2.2", Status(profile, "available_core"));
            Assert.True(File.Exists(Mod(run, Index)) && File.Exists(Mod(run, Native)) && File.Exists(Mod(run, "valtaren.bootstrap.wotmod")));
            Assert.True(File.Exists(Path.Combine(Profile.Home, "support", "queued.json")));
            // The timestamp is kept so the following pass can be shown to find the core current
            // without rewriting the index.
            DateTime written = File.GetLastWriteTimeUtc(Mod(run, Index));
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.Equal("UP_TO_DATE", Status(profile));
            Assert.Equal(written, File.GetLastWriteTimeUtc(Mod(run, Index)));
            // A missing core file is put back; one with unknown content is refused and left alone.
            File.Delete(Mod(run, Native));
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.True(File.Exists(Mod(run, Native)));
            File.WriteAllText(Mod(run, Native), "not ours");
            // The exception message carries the error code, and the foreign content must survive
            // the refusal.
            Assert.Equal("existing_file_unverified", Assert.Throws<InvalidDataException>(() => Make(profile).Run("automatic", 0)).Message);
            Assert.Equal("not ours", File.ReadAllText(Mod(run, Native)));
        }
    }

    [Fact]
    public void ABusyClientDefersTheInstallAndAnInterruptedOneIsRecoveredFirst()
    {
        using (var run = new StandIn())
        {
            Profile profile = Install(run);
            string info = Path.Combine(run.Game, "game_info.xml"), stock = File.ReadAllText(info);
            // Raising the available build from 24147 to 24200 makes the client look busy updating,
            // so Run returns true, records client_updating and installs nothing.
            File.WriteAllText(info, stock.Replace("available=\"2.4.2.24147\"", "available=\"2.4.2.24200\""));
            Assert.True(Make(profile).Run("automatic", 0));
            Assert.Equal("READY_TO_INSTALL", Status(profile));
            Assert.Equal("client_updating", Status(profile, "error_code"));
            Assert.False(File.Exists(Mod(run, Index)));
            // A journal that says the index was being written while the client is busy: recovery waits.
            File.WriteAllText(Mod(run, Index), "half");
            string journal = Path.Combine(profile.State, "transaction.json");
            // The fingerprint is the client version, build and available version joined by "#".
            // The single change says the index had no earlier content and was being set to the
            // hash of "half", which matches the file just written.
            File.WriteAllBytes(journal, UpdateFiles.Encode(new Dictionary<string, object> { { "fingerprint", "2.4.2.1#1011#2.4.2.24147" },
                { "changes", new[] { new Dictionary<string, object> { { "name", Index }, { "before", null }, { "after", UpdateFiles.Sha(UpdateFiles.Utf8.GetBytes("half")) } } } } }));
            Assert.True(Make(profile).Run("automatic", 0));
            Assert.Equal("RECOVERY_REQUIRED", Status(profile));
            // Once the stock game_info.xml is restored, recovery goes ahead: the journal is
            // removed and the half-written index is replaced.
            File.WriteAllText(info, stock);
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.False(File.Exists(journal));
            Assert.Equal("RESTART_REQUIRED", Status(profile));
            Assert.NotEqual("half", File.ReadAllText(Mod(run, Index)));
        }
    }

    [Fact]
    public void ACrosshairsProviderGetsTheMergedHangarPageUntilItGoes()
    {
        using (var run = new StandIn())
        {
            Profile profile = Install(run);
            string provider = Mod(run, "crosshairs.wotmod"), page = Path.Combine(run.Game, "res_mods", "2.4.2.1", "gui/gameface/_dist/production/mono/hangar/main/main.html");
            // This builds a minimal provider package with a meta.xml declaring crosshairs_api_1.3
            // and its own hangar main.html.
            using (var zip = System.IO.Compression.ZipFile.Open(provider, System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("meta.xml").Open())) writer.Write("<root><id>crosshairs_api_1.3</id></root>");
                using (var writer = new StreamWriter(zip.CreateEntry("res/gui/gameface/_dist/production/mono/hangar/main/main.html").Open())) writer.Write("<html><body></body></html>");
            }
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.Contains("valtaren.js", File.ReadAllText(page));
            // The native UI hash is kept to show that a pass after the provider is gone replaces
            // that file as well as deleting the merged page.
            string native = UpdateFiles.Sha(File.ReadAllBytes(Mod(run, Native)));
            File.Delete(provider);
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.Equal("RESTART_REQUIRED", Status(profile));
            Assert.False(File.Exists(page));
            Assert.NotEqual(native, UpdateFiles.Sha(File.ReadAllBytes(Mod(run, Native))));
        }
    }

    [Fact]
    public void PassesThatOnlyReport()
    {
        using (var run = new StandIn())
        {
            // A check, or an automatic pass with automatic updates off, stops at the offer.
            Profile profile = Install(run, false);
            Assert.False(Make(profile).Run("check", 0));
            Assert.Equal("UPDATE_AVAILABLE", Status(profile));
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.Equal("UPDATE_AVAILABLE", Status(profile));
            // A pass that only reports writes nothing into the mods folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(run.Game, "mods", "2.4.2.1")));
            // A client build the feed has no core for waits; after a core was installed that is a patch.
            SetVersionLine(run, "v.2.4.2.1 #1012");
            // In confirmed mode, build 1012 has no core in the feed, so the pass waits; build 1011
            // installs; going back to 1012 after that install counts as a patch.
            Assert.False(Make(profile).Run("confirmed", 0));
            Assert.Equal("WAITING_FOR_COMPATIBILITY", Status(profile));
            SetVersionLine(run, "v.2.4.2.1 #1011");
            Assert.False(Make(profile).Run("confirmed", 0));
            Assert.Equal("RESTART_REQUIRED", Status(profile));
            SetVersionLine(run, "v.2.4.2.1 #1012");
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.Equal("POST_PATCH_WAITING", Status(profile));
            // An unrecognised client is an error.
            File.Delete(Path.Combine(run.Game, "WorldOfTanks.exe"));
            Assert.False(Make(profile).Run("automatic", 0));
            Assert.Equal("ERROR", Status(profile));
        }
    }
}
