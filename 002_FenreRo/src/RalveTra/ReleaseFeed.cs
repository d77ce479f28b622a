/*
 * Keeps the add-on's signed release list and downloaded archives current, and manages side-by-side
 * slots for the support tools. ReleaseFeed loads the manifest from the local feed folder or over
 * HTTPS, rejects sequence replays and clock rollback against its cached copy, and unpacks archives
 * only after size, hash, entry and embedded metadata checks. SupportSlots uses that feed to stage
 * the newest eligible support build into a per-hash directory and queue it. It later promotes the
 * build after a health probe, or rolls back to the previous slot, and records the choice in
 * active.json. RecoveryOrigin records the game key and core hash last seen, and rewrites its file
 * only when they change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Web.Script.Serialization;
namespace RalveTra
{
    /// <summary>
    /// Loaded from recovery-origin.json in the given state folder when it exists, with the read
    /// capped at 2 KiB; otherwise Game and Core stay null, so the first Record with real values
    /// writes the file.
    /// </summary>
    internal sealed class RecoveryOrigin
    {
        readonly string path;
        internal static string File(string state) { return UpdateFiles.PathIn(state, "recovery-origin.json"); }
        internal string Game { get; private set; }
        internal string Core { get; private set; }
        internal RecoveryOrigin(string state)
        {
            path = File(state);
            if (!UpdateFiles.Has(path)) return;
            var data = UpdateFiles.Json(UpdateFiles.Read(path, 2 * 1024));
            UpdateFiles.Fields(data, new[] { "game", "core" });
            Game = UpdateFiles.Text(data, "game", 128); Core = UpdateFiles.Hash(data, "core");
        }
        /// <summary>
        /// Compares against the in-memory values, not the file, so repeated calls with the same
        /// pair cost no disk write; the properties change only after the write returns, so a failed
        /// write leaves them at the old values.
        /// </summary>
        internal void Record(Fingerprint game, Component core)
        {
            if (game.Key == Game && core.Sha == Core) return;
            UpdateFiles.Write(path, UpdateFiles.Encode(new { game = game.Key, core = core.Sha }));
            Game = game.Key; Core = core.Sha;
        }
    }
    /// <summary>
    /// Each channel caches its accepted manifest in the state folder as a record of base64
    /// envelope, ETag and the time it was stored; the installed receipt uses the same record shape.
    /// </summary>
    internal sealed class ReleaseFeed
    {
        readonly string state; readonly Trust trust;
        internal bool Offline { get; private set; }
        internal ReleaseFeed(string state, Trust trust) { this.state = state; this.trust = trust; }
        string Cache { get { return UpdateFiles.PathIn(state, "manifest-" + trust.Channel + ".json"); } }
        /// <summary>
        /// Returns the cached manifest without touching the network, or null when nothing is
        /// cached; Expires is not checked here, so callers compare it themselves, as TakePending
        /// and Promote do.
        /// </summary>
        internal Manifest Accepted(int now)
        {
            if (!UpdateFiles.Has(Cache)) return null;
            return VerifyRecord(UpdateFiles.Json(UpdateFiles.Read(Cache, 512*1024)), now);
        }
        string InstalledReceipt { get { return UpdateFiles.PathIn(state, "installed-manifest.json"); } }
        internal IEnumerable<Component> OwnedHistory()
        {
            if (!UpdateFiles.Has(InstalledReceipt)) return Enumerable.Empty<Component>();
            // Yields only core and bootstrap entries; a missing receipt, or one that fails with
            // any of the caught exception types, gives an empty sequence instead of an error.
            try { return VerifyRecord(UpdateFiles.Json(UpdateFiles.Read(InstalledReceipt, 512*1024)), UpdateFiles.UnixNow()).Entries.Where(entry=>entry.Kind=="core" || entry.Kind=="bootstrap"); }
            catch (IOException) { } catch (InvalidDataException) { } catch (UnauthorizedAccessException) { } catch (FormatException) { } return Enumerable.Empty<Component>();
        }
        /// <summary>
        /// Stores a null ETag and the current time as seen, so later VerifyRecord checks measure
        /// rollback against the install time.
        /// </summary>
        internal void RememberInstalled(Manifest manifest) { UpdateFiles.Write(InstalledReceipt, UpdateFiles.Encode(new { envelope = Convert.ToBase64String(manifest.Envelope), etag = (string)null, seen = UpdateFiles.UnixNow() })); }
        /// <summary>
        /// The manifest is verified as of the record's stored seen time rather than now, and a
        /// record whose seen time is more than 300 seconds ahead of now is refused.
        /// </summary>
        Manifest VerifyRecord(Dictionary<string, object> record, int now)
        {
            UpdateFiles.Fields(record, new[] { "envelope", "etag", "seen" });
            int seen = UpdateFiles.Number(record, "seen", 1, int.MaxValue);
            // Example: seen 1000 and now 650 gives 950 < 1000, so it throws clock_rollback; now
            // 700 gives 1000 < 1000, which is false, so it passes. The long sum cannot overflow
            // near int.MaxValue.
            if (now + 300L < seen) throw new InvalidDataException("clock_rollback");
            return Manifest.Verify(Convert.FromBase64String(UpdateFiles.Text(record, "envelope", 512*1024)), trust, seen);
        }
        /// <summary>
        /// The cache is verified first, so a corrupt or rolled-back cache throws before any fetch.
        /// Its ETag is sent only while the cached copy is unexpired, so a not-modified answer never
        /// revives an expired manifest.
        /// </summary>
        internal Manifest Refresh(int now)
        {
            Manifest cached = null; string etag = null; Dictionary<string, object> old;
            if (UpdateFiles.Has(Cache)) { old = UpdateFiles.Json(UpdateFiles.Read(Cache, 512*1024)); cached = VerifyRecord(old, now); etag = old["etag"] as String; }
            Offline = false; byte[] body = null; string newEtag = null;
            // A null body means offline or not modified, since Fetch returns null on 304. Missing
            // local feed files count as offline, but other local I/O errors propagate; for the web
            // feed any I/O error means offline.
            try { body = trust.LocalFeed ? UpdateFiles.Read(UpdateFiles.PathIn(state, "feed", "manifest.signed.json"), 256*1024) : Fetch(trust.Endpoint, 256*1024, cached != null && cached.Expires > now ? etag : null, false, out newEtag); }
            catch (FileNotFoundException) { Offline = true; } catch (DirectoryNotFoundException) { Offline = true; }
            catch (IOException) { if (trust.LocalFeed) throw; Offline = true; }
            catch (System.Net.WebException e)
            {
                var response = e.Response as System.Net.HttpWebResponse;
                // A status below 500 other than 404 and 429 is a hard error, while 5xx, 404 and
                // 429 fall through to offline. Example: 403 throws manifest_http, 503 goes
                // offline. Without a response, TLS failures throw manifest_tls and other failures
                // such as timeouts mean offline.
                if (response != null) { using (response) { if ((int)response.StatusCode < 500 && response.StatusCode != System.Net.HttpStatusCode.NotFound && response.StatusCode != (System.Net.HttpStatusCode)429) throw new InvalidDataException("manifest_http"); } }
                else if (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure) throw new InvalidDataException("manifest_tls");
                Offline = true;
            }
            // With no body the cached copy is used only while it is unexpired; otherwise the
            // result is null.
            if (body == null) return cached != null && cached.Expires > now ? cached : null;
            var fresh = Manifest.Verify(body, trust, now);
            // A lower sequence, or the same sequence with a different payload hash, is a replay.
            // Example: with 12 cached, fresh 11 throws, fresh 12 with the same hash passes, and
            // fresh 13 is accepted.
            if (cached != null && (fresh.Sequence < cached.Sequence || (fresh.Sequence == cached.Sequence && fresh.PayloadHash != cached.PayloadHash))) throw new InvalidDataException("manifest_replay");
            // The cache is rewritten only for a first copy, a new sequence or a changed ETag, so
            // seen keeps the time the current sequence was first stored.
            if (cached == null || fresh.Sequence != cached.Sequence || etag != newEtag) UpdateFiles.Write(Cache, UpdateFiles.Encode(new { envelope = Convert.ToBase64String(body), etag = newEtag, seen = now }));
            return fresh;
        }
        /// <summary>
        /// Returns the unpacked, verified file map and prefers assets/&lt;sha&gt;.zip; a cached
        /// archive with the wrong length or hash is deleted and fetched again. The verifying
        /// callback runs just before Unpack on both paths.
        /// </summary>
        internal Dictionary<string, byte[]> Stage(Component item, Action verifying = null)
        {
            string dir = UpdateFiles.PathIn(state, "assets"); string cache = UpdateFiles.PathIn(dir, item.Sha + ".zip"); byte[] archive = null;
            if (UpdateFiles.Has(cache)) { archive = UpdateFiles.Read(cache, 32 << 20); if (archive.Length != item.Size || UpdateFiles.Sha(archive) != item.Sha) { UpdateFiles.SafeDelete(cache); archive = null; } }
            if (archive != null) { if (verifying != null) verifying(); return Unpack(item, archive); }
            // The local feed reads feed/<sha>.zip capped at the declared size. On the remote path
            // a WebException disposes its response and rethrows, and an I/O error during transfer
            // becomes WebException asset_transfer_interrupted.
            if (trust.LocalFeed) archive = UpdateFiles.Read(UpdateFiles.PathIn(state, "feed", item.Sha + ".zip"), item.Size);
            else try { archive = Fetch(item.Url, item.Size, null, true, out _); } catch (WebException e) { if (e.Response != null) e.Response.Dispose(); throw; } catch (IOException e) { throw new WebException("asset_transfer_interrupted", e); }
            // The archive is cached only after Unpack succeeds, so a bad download never lands in
            // assets.
            if (verifying != null) verifying(); var files = Unpack(item, archive); UpdateFiles.Write(cache, archive);
            // Keeps at most six cached archives: the current one sorts first, then the newest by
            // last write time, and the rest are deleted.
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles("*.zip").Where(HasCompleteName).OrderByDescending(f => f.Name == item.Sha + ".zip").ThenByDescending(LastWritten).Skip(6)) UpdateFiles.SafeDelete(file.FullName);
            return files;
        }
        /// <summary>
        /// Size and hash of the whole archive are checked first; the zip must then hold exactly the
        /// manifest's file set, with matching counts and each listed name appearing once.
        /// </summary>
        internal static Dictionary<string, byte[]> Unpack(Component item, byte[] archive)
        {
            if (archive == null || archive.Length != item.Size || UpdateFiles.Sha(archive) != item.Sha) throw new InvalidDataException("asset_hash");
            var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (var input = new MemoryStream(archive, false)) using (var zip = new ZipArchive(input, ZipArchiveMode.Read)) {
            if (zip.Entries.Count != item.Files.Count) throw new InvalidDataException("zip_entries");
            long total = 0;
            // Rejects an entry whose upper-word type bits are neither 0 nor 32768, or that has any
            // of the 0x410 attribute bits, or is empty, or pushes the running uncompressed total
            // past 32 MiB (33554432 bytes). The total grows only after the earlier checks pass.
            foreach (var entry in zip.Entries) { int mode = (entry.ExternalAttributes >> 16) & 0xF000; string expected; if (!item.Files.TryGetValue(entry.FullName, out expected) || result.ContainsKey(entry.FullName) || ((mode != 0) && (mode != 32768)) || (entry.ExternalAttributes & 0x410) != 0 || entry.Length <= 0 || (total += entry.Length) > (32L << 20)) throw new InvalidDataException("zip_entry");
                // Reads at most the declared length, then compares the actual count and hash, so a
                // header that misstates its size fails file_hash.
                byte[] bytes; using (var stream = entry.Open()) bytes = UpdateFiles.Read(stream, (int)entry.Length);
                if (bytes.LongLength != entry.Length || UpdateFiles.Sha(bytes) != expected) throw new InvalidDataException("file_hash");
                // Every non-support file is opened as a nested .wotmod archive and checked for
                // identity and metadata.
                if (item.Kind != "support") VerifyWotmod(entry.FullName, bytes, item.Version);
                // The entry named by the component's Variant must not contain the hangar main
                // page.
                if (entry.FullName == item.Variant && HasEntries(bytes, "res/gui/gameface/_dist/production/mono/hangar/main/main.html")) throw new InvalidDataException("crosshairs_contains_hangar");
                result.Add(entry.FullName, bytes); }
            }
            return result;
        }
        /// <summary>
        /// True only when the component declares StandaloneUi and both core files from
        /// Component.Names hold the listed non-empty entries; files must contain both names, or the
        /// dictionary indexer throws KeyNotFoundException.
        /// </summary>
        internal static bool HasStandaloneUi(Component component, Dictionary<string, byte[]> files)
        {
            string[] names = Component.Names("core", component.Version);
            return component.StandaloneUi && HasEntries(files[names[0]], "res/scripts/client/gui/mods/mod_valtaren_index.pyc") &&
                HasEntries(files[names[1]], "res/gui/valtaren/hangar_ui.ready", "res/gui/gameface/_dist/production/mono/hangar/main/main.html", "res/gui/gameface/_dist/production/mono/hangar/main/valtaren.js", "res/gui/gameface/_dist/production/mono/hangar/main/valtaren.css");
        }
        /// <summary>
        /// Each name must exist with a nonzero uncompressed length.
        /// </summary>
        static bool HasEntries(byte[] bytes, params string[] names)
        {using (var input = new MemoryStream(bytes, false)) using (var entries = new ZipArchive(input, ZipArchiveMode.Read)) return names.All(name => entries.GetEntry(name) != null && entries.GetEntry(name).Length > 0);
        }
        /// <summary>
        /// Checks a nested package: at most 4096 entries, allowed entry paths, the build metadata
        /// file, and the id and version in meta.xml.
        /// </summary>
        static void VerifyWotmod(string name, byte[] contents, Version version)
        {
            // Example: valtaren.bootstrap.wotmod maps to valtaren.bootstrap, any name starting valtaren.index_
            // maps to valtaren.index, and every other name maps to valtaren.native-ui.
            string id = name == "valtaren.bootstrap.wotmod" ? "valtaren.bootstrap" : name.StartsWith("valtaren.index_", StringComparison.Ordinal) ? "valtaren.index" : "valtaren.native-ui";
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var input = new MemoryStream(contents, false))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                long total = 0;
                if (archive.Entries.Count > 4096) throw new InvalidDataException("wotmod_entries");
                foreach (var entry in archive.Entries)
                {
                    var entryName = entry.FullName;
                    int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                    // Apart from meta.xml, names must sit under res/ and use only letters, digits,
                    // underscore, dot, slash and hyphen, with no empty, dot, dot-dot or dot-ending
                    // segment; so res//a and res/a./b both fail.
                    if (!string.Equals(entryName, "meta.xml", StringComparison.Ordinal) && (!Regex.IsMatch(entryName, @"\Ares/[A-Za-z0-9_./-]+\z") ||
                        entryName.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(".")))) throw new InvalidDataException("wotmod_entry");
                    // Duplicates are found ignoring case, and the 32 MiB total uses declared
                    // lengths only, since contents are not read here.
                    if (!seen.Add(entryName) || (mode != 0 && mode != 32768) || (entry.ExternalAttributes & 0x410) != 0 || (total += entry.Length) > (32L << 20)) throw new InvalidDataException("wotmod_entry");
                }
                // The bootstrap package needs no build metadata; the others must declare a public
                // build, the EU region, the exact string form of the component version and the
                // fixed ratings address.
                if (id != "valtaren.bootstrap")
                {
                    var build = archive.GetEntry("res/gui/valtaren/build/" + id + ".json");
                    if (build == null) throw new InvalidDataException("missing_public_metadata");
                    using (var stream = build.Open()) { var data = UpdateFiles.Json(UpdateFiles.Read(stream, 8 * 1024)); if (UpdateFiles.Text(data, "build", 16) != "public" || UpdateFiles.Text(data, "region", 8) != "EU" || UpdateFiles.Text(data, "valtaren", 64) != version.ToString() || UpdateFiles.Text(data, "ratings_url", 256) != "https://ratings.example") throw new InvalidDataException("wrong_public_metadata"); }
                }
                var meta = archive.GetEntry("meta.xml");
                // meta.xml is capped at 8 KiB both by its header and by the reader's character
                // limit; DTDs are refused and no resolver is set.
                if (meta == null || meta.Length > 8 * 1024) throw new InvalidDataException("wotmod_metadata");
                using (var stream = meta.Open())
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 }))
                { XElement root = XDocument.Load(reader).Root; if ((string)root.Element("id") != id || (string)root.Element("version") != version.ToString()) throw new InvalidDataException("wotmod_identity"); }
            }
        }
        /// <summary>
        /// Follows redirects by hand and returns null only for a 304 on a manifest request that
        /// sent an ETag; validator receives the response ETag, dropped when longer than 256
        /// characters.
        /// </summary>
        byte[] Fetch(string origin, int limit, string etag, bool asset, out string validator)
        {
            // ServicePointManager settings are process-wide, so every later request in the process
            // also uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; validator = null;
            // exact marks asset URLs that Manifest.ReleaseAsset accepts; only those may follow
            // redirects.
            Uri current = new Uri(origin); bool exact = asset && Manifest.ReleaseAsset(origin);
            // Four requests at most, the origin plus up to three redirects, then redirect_limit.
            for (int jump = 0; jump < 4; jump++)
            {
                var request = (HttpWebRequest)WebRequest.Create(current); request.AllowAutoRedirect = false; request.Timeout = 8000; request.ReadWriteTimeout = 8000; request.UserAgent = "RalveTra/1"; request.UseDefaultCredentials = false; request.Credentials = null; request.CookieContainer = null;
                if (!asset && !string.IsNullOrEmpty(etag)) request.Headers[System.Net.HttpRequestHeader.IfNoneMatch] = etag;
                HttpWebResponse response;
                // A 304 can arrive through the exception or as a returned status; both paths treat
                // it as not modified only for manifest requests that sent an ETag, and every other
                // error is rethrown.
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) { response = e.Response as HttpWebResponse; if (!asset && response != null && response.StatusCode == HttpStatusCode.NotModified && etag != null) { response.Dispose(); return null; } throw; }
                using (response)
                {
                    int code = (int)response.StatusCode;
                    // A redirect is followed only for exact assets, to an HTTPS target resolved
                    // against the current URL on the one allowed host; anything else throws
                    // redirect_origin.
                    if (new[]{301,302,303,307,308}.Contains(code)) { Uri next; if (!exact || !Uri.TryCreate(current, response.Headers[HttpResponseHeader.Location], out next) || !Manifest.Https(next) || next.Host != "release-assets.githubusercontent.com") throw new InvalidDataException("redirect_origin"); current = next; continue; }
                    if (!asset && code == 304 && etag != null) return null;
                    // Only 200 is accepted. An unknown length reports -1 and passes here, so the
                    // read below enforces the limit.
                    if (code != 200 || response.ContentLength > limit) throw new InvalidDataException("unexpected_response");
                    validator = response.Headers[HttpResponseHeader.ETag]; if (validator != null && validator.Length > 256) validator = null;
                    // The body read is capped at limit, with a deadline of 90 seconds for assets
                    // and 20 for manifests.
                    using (var stream = response.GetResponseStream()) return UpdateFiles.Read(stream, limit, DateTime.UtcNow.AddSeconds(asset ? 90 : 20));
                }
            }
            throw new InvalidDataException("redirect_limit");
        }
        /// <summary>
        /// Files not named as 64 lowercase hex digits plus .zip, and reparse points, are never
        /// pruned.
        /// </summary>
        static bool HasCompleteName(FileInfo file) { return Regex.IsMatch(file.Name, @"\A[0-9a-f]{64}\.zip\z") && (file.Attributes & FileAttributes.ReparsePoint) == 0; }
        static DateTime LastWritten(FileInfo file) { return file.LastWriteTimeUtc; }
    }

    /// <summary>
    /// Slots live under Profile.Home/support: releases/&lt;sha&gt; holds each staged build with its
    /// receipt, active.json holds the Active, Previous and Rejected ids, and queued.json holds one
    /// staged id awaiting promotion.
    /// </summary>
    internal sealed class SupportSlots
    {
        internal const string Host = "VALTAREN-SupportHost";
        internal const int Restart = 4; internal sealed class Selection { public string Active { get; set; } public string Previous { get; set; } public string Rejected { get; set; } }
        readonly Profile profile; readonly Trust trust; readonly string state; readonly ReleaseFeed feed;
        internal SupportSlots(Profile profile, Trust trust, ReleaseFeed releaseFeed = null) { this.profile = profile; this.trust = trust; state = UpdateFiles.PathIn(Profile.Home, "support"); feed = releaseFeed ?? new ReleaseFeed(profile.State, trust); }
        string FileInState(string name) { return UpdateFiles.PathIn(state, name); }
        /// <summary>
        /// Only ids matching UpdateFiles.HashPattern become directory names; anything else throws
        /// support_slot.
        /// </summary>
        string DirectoryFor(string id) { if (!UpdateFiles.HashPattern.IsMatch(id)) throw new InvalidDataException("support_slot"); return UpdateFiles.PathIn(state, "releases", id); }
        internal bool Queued { get { return UpdateFiles.Has(FileInState("queued.json")); } }
        /// <summary>
        /// A missing active.json means no slot is selected, and Launch then falls back to
        /// Profile.Binary.
        /// </summary>
        internal Selection ReadSelection()
        {
            string path = FileInState("active.json"); if (!UpdateFiles.Has(path)) return new Selection();
            var data = UpdateFiles.Json(UpdateFiles.Read(path, 1024)); UpdateFiles.Fields(data, new[] { "Active", "Previous", "Rejected" });
            return new Selection { Active = Id(data, "Active"), Previous = Id(data, "Previous"), Rejected = Id(data, "Rejected") };
        }
        /// <summary>
        /// A JSON null stays null; any other value must pass UpdateFiles.Hash.
        /// </summary>
        static string Id(Dictionary<string, object> data, string key) { return data[key] != null ? UpdateFiles.Hash(data, key) : null; }
        internal void Select(Selection selection) { UpdateFiles.Write(FileInState("active.json"), UpdateFiles.Encode(selection)); }
        /// <summary>
        /// Writes the newest eligible build's files and a receipt holding the whole manifest
        /// envelope, re-verifies the slot with Open, and writes queued.json last, so an earlier
        /// failure leaves nothing queued.
        /// </summary>
        internal void Stage(Manifest manifest)
        {
            if (manifest == null || manifest.Disabled) return;
            profile.RequireCurrent(true); var selection = ReadSelection(); var active = selection.Active == null || !Allowed(selection.Active) ? null : Open(selection.Active, null);
            var floor = active == null ? Version.Parse("1.2.1.0") : new Version(active.Version.Major, active.Version.Minor, active.Version.Build, 0);
            // A candidate must be unrevoked, meant for this channel and not the rejected id; the
            // highest full version wins.
            var component = manifest.Entries.Where(item => item.Kind == "support" && !item.Revoked && item.Eligibility == trust.Channel &&
                item.Sha != selection.Rejected && new Version(item.Version.Major, item.Version.Minor, item.Version.Build, 0) > floor)
                .OrderByDescending(item => item.Version).FirstOrDefault();
            if (component == null) return;
            // The staged map must contain every name Component.Names lists for support, or the
            // indexer throws.
            var files = feed.Stage(component, null); string directory = DirectoryFor(component.Sha);
            foreach (var name in Component.Names("support", component.Version)) UpdateFiles.Write(UpdateFiles.PathIn(directory, name), files[name]);
            UpdateFiles.Write(UpdateFiles.PathIn(directory, "receipt.json"), UpdateFiles.Encode(new { envelope = Convert.ToBase64String(manifest.Envelope), seen = UpdateFiles.UnixNow() }));
            // Open rehashes the written files and checks their assembly names and versions against
            // the new receipt.
            Open(component.Sha, manifest); profile.RequireCurrent(true);
            UpdateFiles.Write(FileInState("queued.json"), UpdateFiles.Encode(new { id = component.Sha }));
        }
        /// <summary>
        /// queued.json is deleted before any check, so a refused id is dropped rather than retried.
        /// </summary>
        internal string TakePending()
        {
            string path = FileInState("queued.json"); if (!UpdateFiles.Has(path)) return null;
            var data = UpdateFiles.Json(UpdateFiles.Read(path, 1024)); UpdateFiles.Fields(data, new[] { "id" });
            string id = UpdateFiles.Hash(data, "id"); UpdateFiles.SafeDelete(path);
            // Returns null when automatic updates are off, or the id was rejected, or the cached
            // manifest is missing, disabled or expired, or no longer lists the slot.
            if (!profile.RequireCurrent(false).AutomaticUpdates || id == ReadSelection().Rejected) return null;
            var latest = feed.Accepted(UpdateFiles.UnixNow());
            if (latest == null || latest.Disabled || latest.Expires <= UpdateFiles.UnixNow() || Open(id, latest) == null) return null;
            return id;
        }
        /// <summary>
        /// Verifies a slot from its own receipt, as of the receipt's seen time. Returns null when
        /// that manifest is disabled, or when latest is given and lacks the id as an unrevoked
        /// entry for this channel.
        /// </summary>
        internal Component Open(string id, Manifest latest)
        {
            if (id == null) return null;
            var data = UpdateFiles.Json(UpdateFiles.Read(UpdateFiles.PathIn(DirectoryFor(id), "receipt.json"), 512*1024)); UpdateFiles.Fields(data, new[] { "envelope", "seen" });
            // A receipt dated more than 300 seconds ahead of the clock throws support_clock.
            int seen = UpdateFiles.Number(data, "seen", 1, int.MaxValue); if (seen > UpdateFiles.UnixNow() + 300L) throw new InvalidDataException("support_clock");
            var manifest = Manifest.Verify(Convert.FromBase64String(UpdateFiles.Text(data, "envelope", 512*1024)), trust, seen);
            // Single throws unless the receipt manifest has exactly one matching unrevoked support
            // entry.
            var component = manifest.Entries.Single(entry => entry.Kind == "support" && entry.Sha == id && !entry.Revoked && entry.Eligibility == trust.Channel);
            if (manifest.Disabled || (latest != null && !latest.Entries.Any(entry => entry.Kind == "support" && !entry.Revoked && entry.Sha == id && entry.Eligibility == trust.Channel))) return null;
            // Each file must hash to its listed value and be an assembly whose simple name equals
            // the file name without extension, with the component version at revision 0; for
            // example X.dll must carry the name X.
            foreach (var file in component.Files) { string path = UpdateFiles.PathIn(DirectoryFor(id), file.Key); var bytes = UpdateFiles.Read(path, 32 << 20); if (UpdateFiles.Sha(bytes) != file.Value) throw new InvalidDataException("support_hash"); var name = AssemblyName.GetAssemblyName(path); if (name.Name != Path.GetFileNameWithoutExtension(file.Key) || name.Version != new Version(component.Version.Major, component.Version.Minor, component.Version.Build, 0)) throw new InvalidDataException("support_version"); }
            return component;
        }
        /// <summary>
        /// A null id, meaning no slot, is always allowed; any exception, including a missing
        /// receipt or a bad hash, gives false.
        /// </summary>
        internal bool Allowed(string id)
        {
            if (id == null) return true;
            try { var latest = feed.Accepted(UpdateFiles.UnixNow()); var open = Open(id, null); return open != null && open.Version >= new Version(Version.Parse("1.2.1.0").ToString(3)) && (latest == null || !latest.Entries.Any(entry => entry.Kind == "support" && entry.Sha == id && entry.Revoked)); }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// A null id runs the binary from Profile.Binary; a slot is reverified with Open before its
        /// exe starts.
        /// </summary>
        internal Process Launch(string id, string name, string args)
        {
            if (id != null && Open(id, null) == null) throw new InvalidDataException("support_slot_invalid");
            return Profile.StartFile(id == null ? Profile.Binary(name) : UpdateFiles.PathIn(DirectoryFor(id), name + ".exe"), args);
        }
        /// <summary>
        /// Runs both tools with --support-check and the trust identity; each has 8 seconds and must
        /// exit 0, and a timeout kills the process and fails.
        /// </summary>
        internal bool Probe(string id)
        {
            foreach (var tool in new[] { "VALTAREN-Updater", "VALTAREN-Helper" })
                using (var process = Launch(id, tool, "--support-check " + trust.Identity))
                {
                    if (process == null) return false; if (!process.WaitForExit(8000)) { process.Kill(); process.WaitForExit(); return false; }
                    if (process.ExitCode != 0) return false;
                }
            return true;
        }
        /// <summary>
        /// Returns 0 only when the profile reads, its root exists and the loaded trust identity
        /// equals the expected one; otherwise 1.
        /// </summary>
        internal static int HealthCheck(string expectedTrust)
        {
            var profile = Profile.Read(); if (profile == null || !Directory.Exists(profile.Root) || Profile.LoadTrust(null).Identity != expectedTrust) return 1;
            return 0;
        }
        /// <summary>
        /// Example: with Active A and Previous P, an allowed P gives Active P and Rejected A;
        /// otherwise Active null and Rejected A. With no Active, the old Rejected is kept.
        /// </summary>
        internal Selection Rollback(Selection current)
        {
            var selection = new Selection { Active = Allowed(current.Previous) ? current.Previous : null, Rejected = current.Active ?? current.Rejected };
            Select(selection); return selection;
        }
        /// <summary>
        /// Switches to id only if it opens against an unexpired, enabled cached manifest, is newer
        /// than the active slot and passes healthy; any exception counts as a failure.
        /// </summary>
        internal Selection Promote(Selection current, string id, Func<string, bool> healthy)
        {
            if (id == null || id == current.Active) return current;
            bool switched = false;
            try { var active = Open(current.Active, null); var accepted = feed.Accepted(UpdateFiles.UnixNow()); var candidate = accepted != null && accepted.Expires > UpdateFiles.UnixNow() && !accepted.Disabled ? Open(id, accepted) : null;
                if (candidate != null && (active == null || candidate.Version > active.Version) && healthy(id))
                {
                    // The cached manifest and the automatic-updates setting are read again after
                    // healthy returns, so a change made while the probe ran still blocks the
                    // switch.
                    accepted = feed.Accepted(UpdateFiles.UnixNow()); switched = profile.RequireCurrent(false).AutomaticUpdates && accepted != null && !accepted.Disabled && accepted.Expires > UpdateFiles.UnixNow() && Open(id, accepted) != null;
                }
            } catch (Exception) { }
            // A failed promotion keeps Active and Previous and records id as Rejected, which Stage
            // and TakePending then skip.
            var result = switched ? new Selection { Active = id, Previous = current.Active } : new Selection { Active = current.Active, Previous = current.Previous, Rejected = id };
            Select(result); return result;
        }
    }
}
