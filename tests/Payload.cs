/*
 * Drives the Setup assembly (alias setup) and the tools assembly (alias tools) through their own
 * APIs in xUnit tests. One test installs into a fresh StandIn game folder and removes again,
 * checking the same path list both times. Others check that envelope verification refuses a
 * flipped payload bit or a one-byte change in an embedded resource, and that RequireAllowed
 * refuses a feed with a newer core or support. The last two check the legal hash list and a
 * running release feed. StandIn redirects XDG_DATA_HOME for the length of each using block.
 */
extern alias setup;
extern alias tools;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using Component = setup::RalveTra.Component;
using Installation = setup::FenreRo.Installation;
using Manifest = setup::RalveTra.Manifest;
using Profile = setup::RalveTra.Profile;
using SetupPermit = setup::FenreRo.SetupPermit;
using SetupPipeline = setup::FenreRo.SetupPipeline;
using UpdateFiles = setup::RalveTra.UpdateFiles;

// The Setup's bundled payload and permit, and the stand-in release feed.
public class Payload
{
    /// <summary>
    /// Current Unix time in seconds, cast to int, passed as the time argument to Verify and
    /// Refresh.
    /// </summary>
    static int Now { get { return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

    /// <summary>
    /// Invokes a non-public static method by name, reaching types in an assembly loaded from bytes,
    /// which the aliased compile-time types cannot reach; Invoke wraps any thrown exception in
    /// TargetInvocationException.
    /// </summary>
    static object Call(Assembly assembly, string type, string method, params object[] args)
    {
        return assembly.GetType(type).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    // S1/S3: what the window runs, on a fresh stand-in client as the unprivileged user.
    [Fact]
    public void SetupInstallsIntoAStandInClientAndRemovesAgain()
    {
        using (var run = new StandIn())
        {
            string mods = Path.Combine(run.Game, "mods", "2.4.2.1"), configs = Path.Combine(run.Game, "mods", "configs", "valtaren-index");
            // Every file the install must create, inside and outside the game folder; placed[0] is
            // the first mod package, compared byte for byte below.
            string[] placed = new[] { "valtaren.index_1.2.1.wotmod", "valtaren-native-ui_1.2.1.wotmod", "valtaren.bootstrap.wotmod" }.Select(name => Path.Combine(mods, name))
                .Concat(Installation.LegalDocuments.Select(name => Path.Combine(configs, "legal", name))).Concat(new[] { Path.Combine(configs, "build.json"), Profile.Settings })
                .Concat(new[] { "VALTAREN-Helper", "VALTAREN-Updater", "VALTAREN-SupportHost" }.Select(Profile.Binary))
                .Concat(new[] { Path.Combine(Profile.Home, "logon-task"), StandIn.Autostart(Profile.Sid()) }).ToArray();
            // Installs with language "en" and a progress callback that does nothing.
            Assert.Equal(SetupPipeline.Outcome.Installed, SetupPipeline.Install(run.Game, "en", false, true, _ => { }));
            Assert.All(placed, path => Assert.True(File.Exists(path), path));
            // The newlines on both sides make this match a whole line of the autostart entry,
            // which runs the support host by its absolute path.
            Assert.Contains("\nExec=mono \"" + Profile.Binary("VALTAREN-SupportHost") + "\"\n", File.ReadAllText(StandIn.Autostart(Profile.Sid())));
            Assert.Equal(Installation.Payload("mod"), File.ReadAllBytes(placed[0]));
            Assert.Contains("\"language\":\"en\"", File.ReadAllText(Path.Combine(configs, "config.json")));
            // Remove must report true and delete the same list, including the per-user binaries
            // and the autostart entry.
            Assert.True(SetupPipeline.Remove(run.Game, _ => { }));
            Assert.All(placed, path => Assert.False(File.Exists(path), path));
        }
    }

    [Fact]
    public void ATamperedEnvelopeOrResourceIsRefused()
    {
        var trust = Profile.LoadTrust(typeof(Installation).Assembly);
        byte[] envelope = Installation.Payload("update-envelope");
        // The untouched envelope verifies and yields two entries.
        Assert.Equal(2, SetupPermit.Verify(envelope, trust, Now).Entries.Count);
        var outer = UpdateFiles.Json(envelope);
        byte[] payload = Convert.FromBase64String((string)outer["payload"]);
        // Flips the low bit of the middle byte, then re-encodes it, so the JSON still parses and
        // only the signature check can fail.
        payload[payload.Length / 2] ^= 1;
        outer["payload"] = Convert.ToBase64String(payload);
        Assert.Equal("setup_signature", Assert.Throws<InvalidDataException>(() => SetupPermit.Verify(UpdateFiles.Encode(outer), trust, Now)).Message);
        // A copy of the Setup whose default config differs in one byte from what the permit lists.
        byte[] image = File.ReadAllBytes(typeof(Installation).Assembly.Location), config = Installation.Payload("config");
        // Finds the first offset where the config resource appears in the assembly file; the range
        // stops one short of a match ending at the last byte, and First throws if none is found.
        int at = Enumerable.Range(0, image.Length - config.Length).First(i => image.Skip(i).Take(config.Length).SequenceEqual(config));
        // With config 100 bytes long at offset 5000, byte 5097 is changed.
        image[at + config.Length - 3] ^= 1;
        Assembly copy = Assembly.Load(image);
        // Wrapping null in an array passes one null argument instead of a null argument array.
        object copyTrust = Call(copy, "RalveTra.Profile", "LoadTrust", new object[] { null });
        var error = Assert.Throws<TargetInvocationException>(() => Call(copy, "FenreRo.SetupPermit", "Verify", Call(copy, "FenreRo.Installation", "Payload", "update-envelope"), copyTrust, Now));
        // The copy's envelope is unchanged, so the expected failure is the resource mismatch, not
        // the signature.
        Assert.Equal("setup_asset_mismatch", error.InnerException.Message);
    }

    [Fact]
    public void ARetainedFeedWithANewerCoreOrSupportSupersedesTheBundle()
    {
        Manifest bundle = SetupPermit.Verify(Installation.Payload("update-envelope"), Profile.LoadTrust(typeof(Installation).Assembly), Now), feed = new Manifest();
        feed.Entries.AddRange(bundle.Entries);
        // A feed holding only the bundle's own entries passes without throwing.
        SetupPermit.RequireAllowed(bundle, feed);
        var core = new Component { Kind = "core", Version = new Version(1, 2, 2), Sha = new string('0', 64) };
        // Gives the newer core the same games as the bundle's first entry.
        core.Games.UnionWith(bundle.Entries[0].Games);
        feed.Entries.Add(core);
        Assert.Equal("setup_superseded", Assert.Throws<InvalidDataException>(() => SetupPermit.RequireAllowed(bundle, feed)).Message);
        // Replaces the core with a newer support entry, which has its own message.
        feed.Entries[feed.Entries.Count - 1] = new Component { Kind = "support", Version = new Version(1, 2, 2) };
        Assert.Equal("support_superseded", Assert.Throws<InvalidDataException>(() => SetupPermit.RequireAllowed(bundle, feed)).Message);
    }

    [Fact]
    public void TheLegalHashListMatchesTheBundledDocuments()
    {
        string[] lines = UpdateFiles.Utf8.GetString(Installation.Payload("legal.LEGAL-SHA256.txt")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Each line is the hash, two spaces and the name, in LegalDocuments order, leaving out the
        // list itself.
        Assert.Equal(Installation.LegalDocuments.Where(name => name != "LEGAL-SHA256.txt").Select(name => UpdateFiles.Sha(Installation.Payload("legal." + name)) + "  " + name), lines);
    }

    // Needs the stand-in feed server (stubs/release/serve start, as .ci/run does).
    [Fact]
    public void TheStandInFeedServesReleasesTheUpdaterAccepts()
    {
        using (var run = new StandIn())
        {
            var trust = tools::RalveTra.Profile.LoadTrust(typeof(tools::RalveTra.Profile).Assembly);
            var feed = new tools::RalveTra.ReleaseFeed(Path.Combine(run.Folder, "state"), trust);
            tools::RalveTra.Manifest manifest = feed.Refresh(Now);
            // Offline is checked after Refresh, and the message names the command that starts the
            // server.
            Assert.False(feed.Offline, "no feed at " + trust.Endpoint + ": run stubs/release/serve start");
            var game = new tools::RalveTra.Fingerprint("2.4.2.1", 1011, "2.4.2.24147");
            // Eligible core releases for this client fingerprint, newest first.
            var core = manifest.Eligible(trust, game, "core").ToArray();
            Assert.Equal(new[] { "1.2.2", "1.2.1" }, core.Select(item => item.Version.ToString()));
            // The older release must be the one bundled as update-core.
            Assert.Equal(UpdateFiles.Sha(Installation.Payload("update-core")), core[1].Sha);
            Assert.Equal(3, feed.Stage(core[0]).Count);
            Assert.Equal(2, feed.Stage(manifest.Entries.Single(item => item.Kind == "support" && item.Version == new Version(1, 2, 2))).Count);
        }
    }
}
