/*
 * Keeps a signed release list for each channel in a local cache and turns listed packages into
 * verified in-memory file sets. RecoveryOrigin records the last game key and core hash, and writes
 * to disk only when they change. Refresh reads the cached record, gets a new envelope from a local
 * feed or over HTTP, rejects replays against the cache and rewrites the cache. Accepted
 * re-verifies the cache without any network access. Stage loads a package from the asset cache or
 * its source. Unpack checks the package's hash and entries, and VerifyWotmod checks each inner
 * package's layout, metadata and meta.xml identity against the listed version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RalveTra {
	/// <summary>
	/// Holds the game key and core hash last recorded under the state folder; both stay null when
	/// no record file exists yet.
	/// </summary>
	internal sealed class RecoveryOrigin {
		private readonly string path;
		internal static string File(string state) { return UpdateFiles.PathIn(state, "recovery-origin.json"); }
		internal string Game { get; private set; }
		internal string Core { get; private set; }
		internal RecoveryOrigin(string state) {
			path = File(state);
			if (!UpdateFiles.Has(path)) return;
			Dictionary<string, object> data = UpdateFiles.Json(UpdateFiles.Read(path, 2048));
			UpdateFiles.Fields(data, "game", "core");
			Game = UpdateFiles.Text(data, "game", 128);
			Core = UpdateFiles.Hash(data, "core");
		}
		/// <summary>
		/// Returns early when both values already match, so repeated calls with the same pair leave
		/// the file untouched; the properties change only after the write returns.
		/// </summary>
		internal void Record(Fingerprint game, Component core) {
			if (game.Key == Game && core.Sha == Core) return;
			UpdateFiles.Write(path, UpdateFiles.Encode(new { game = game.Key, core = core.Sha }));
			Game = game.Key;
			Core = core.Sha;
		}
	}

	/// <summary>
	/// The cache file name includes the trust channel, so each channel keeps its own record;
	/// Offline reports whether the last Refresh fell back because the source could not be reached.
	/// </summary>
	internal sealed class ReleaseFeed {
	private readonly string state;
	private readonly Trust trust;
	internal bool Offline { get; private set; }
	internal ReleaseFeed(string state, Trust trust) { this.state = state; this.trust = trust; }
	private string Cache { get { return UpdateFiles.PathIn(state, "manifest-" + trust.Channel + ".json"); } }
	/// <summary>
	/// Returns the cached manifest re-verified at time now, or null when nothing is cached; this
	/// method has no expiry test of its own and makes no request.
	/// </summary>
	internal Manifest Accepted(int now) {
		if (!UpdateFiles.Has(Cache)) return null;
		return VerifyRecord(UpdateFiles.Json(UpdateFiles.Read(Cache, 512 * 1024)), now);
	}
	private string InstalledReceipt { get { return UpdateFiles.PathIn(state, "installed-manifest.json"); } }
	/// <summary>
	/// Yields only core and bootstrap entries from the receipt written by RememberInstalled; a
	/// missing receipt, or one that fails with any of the caught exception types, yields an empty
	/// sequence instead of throwing.
	/// </summary>
	internal IEnumerable<Component> OwnedHistory() {
		if (!UpdateFiles.Has(InstalledReceipt)) return Enumerable.Empty<Component>();
		try { return VerifyRecord(UpdateFiles.Json(UpdateFiles.Read(InstalledReceipt, 512 * 1024)), UpdateFiles.UnixNow()).Entries.Where(entry => entry.Kind == "core" || entry.Kind == "bootstrap"); }
		catch (IOException) { return Enumerable.Empty<Component>(); }
		catch (InvalidDataException) { return Enumerable.Empty<Component>(); }
		catch (UnauthorizedAccessException) { return Enumerable.Empty<Component>(); }
		catch (FormatException) { return Enumerable.Empty<Component>(); }
	}
	internal void RememberInstalled(Manifest manifest) {
		// Keeps the same three keys the manifest cache uses, so VerifyRecord can read the receipt;
		// there is no etag because this record is not a fetch cache.
		UpdateFiles.Write(InstalledReceipt, UpdateFiles.Encode(new {
			envelope = Convert.ToBase64String(manifest.Envelope), etag = (string)null, seen = UpdateFiles.UnixNow(),
		}));
	}
	private Manifest VerifyRecord(Dictionary<string, object> record, int now) {
		UpdateFiles.Fields(record, "envelope", "etag", "seen");
		int seen = UpdateFiles.Number(record, "seen", 1, int.MaxValue);
		// A seen time more than 300 seconds ahead of now means the clock went backwards since the
		// record was written; e.g. seen 10,000 and now 9,600 gives 9,900 < 10,000 and throws,
		// while now 9,800 passes.
		if (now + 300L < seen) throw new InvalidDataException("clock_rollback");
		// Passes the saved seen time, not now, as the verification time.
		return Manifest.Verify(Convert.FromBase64String(UpdateFiles.Text(record, "envelope", 512 * 1024)), trust, seen);
	}
	/// <summary>
	/// Returns the fresh manifest when the source sends a new envelope, otherwise the cached one
	/// while it is unexpired, otherwise null.
	/// </summary>
	internal Manifest Refresh(int now) {
		Manifest cached = null; string cachedEtag = null;
		if (UpdateFiles.Has(Cache)) {
			Dictionary<string, object> record = UpdateFiles.Json(UpdateFiles.Read(Cache, 512 * 1024));
			// A corrupt cache record throws here, before any request is made.
			cached = VerifyRecord(record, now); cachedEtag = record["etag"] as string;
		}
		// Reset on every call so it reflects only this attempt.
		Offline = false;
		byte[] envelope = null; string etag = null;
		try {
			if (trust.LocalFeed) {
				envelope = UpdateFiles.Read(UpdateFiles.PathIn(state, "feed", "manifest.signed.json"), 256 * 1024);
			} else {
				// The stored etag is sent only while the cached copy is unexpired; a 304 then
				// makes Fetch return null and the cache is used, while an expired cache forces a
				// full download.
				envelope = Fetch(trust.Endpoint, 256 * 1024, cached != null && cached.Expires > now ? cachedEtag : null, false, out etag);
			}
		}
		catch (FileNotFoundException) { Offline = true; }
		catch (DirectoryNotFoundException) { Offline = true; }
		catch (IOException) {
			// A local feed file that exists but cannot be read is an error rather than an offline
			// state, so it propagates.
			if (trust.LocalFeed) throw;
			Offline = true;
		}
		catch (WebException ex) {
			// Client errors other than 404 and 429 fail the refresh, e.g. 403 throws while 503
			// sets Offline; failures without a response count as offline unless they are TLS trust
			// or secure channel failures.
			HttpWebResponse http = ex.Response as HttpWebResponse;
			if (http != null) {
				using (http) {
					if ((int)http.StatusCode < 500 && http.StatusCode != HttpStatusCode.NotFound && http.StatusCode != (HttpStatusCode)429)
						throw new InvalidDataException("manifest_http");
				}
			}
			else if (ex.Status == WebExceptionStatus.TrustFailure || ex.Status == WebExceptionStatus.SecureChannelFailure)
				throw new InvalidDataException("manifest_tls");
			Offline = true;
		}
		// No envelope means offline or not modified; in either case the cache is returned only
		// while now is before its expiry.
		if (envelope == null) return cached == null || cached.Expires <= now ? null : cached;
		// A newer verified manifest supersedes cache; never accept an older or divergent snapshot silently
		Manifest fresh = Manifest.Verify(envelope, trust, now);
		// The replay rule: e.g. with cached sequence 12, fresh 11 throws, fresh 12 with a
		// different payload hash throws, and fresh 12 with an equal hash passes.
		if (cached != null && (fresh.Sequence < cached.Sequence || (fresh.Sequence == cached.Sequence && fresh.PayloadHash != cached.PayloadHash)))
			throw new InvalidDataException("manifest_replay");
		// The cache is rewritten only when there was none, the sequence moved, or the etag
		// changed, so an identical answer keeps the earlier seen time.
		if (cached == null || fresh.Sequence != cached.Sequence || cachedEtag != etag)
			UpdateFiles.Write(Cache, UpdateFiles.Encode(new { envelope = Convert.ToBase64String(envelope), etag = etag, seen = now }));
		return fresh;
	}
	/// <summary>
	/// Prefers the copy in the asset cache, which is named by hash; verifying is invoked just
	/// before unpacking on both the cache path and the download path.
	/// </summary>
	internal Dictionary<string, byte[]> Stage(Component item, Action verifying = null) {
		string folder = UpdateFiles.PathIn(state, "assets");
		string cache = UpdateFiles.PathIn(folder, item.Sha + ".zip");
		byte[] archive = null;
		if (UpdateFiles.Has(cache)) {
			archive = UpdateFiles.Read(cache, 32 * 1024 * 1024);
			// A cached archive with the wrong size or hash is deleted and fetched again rather
			// than rejected.
			if (archive.Length != item.Size || UpdateFiles.Sha(archive) != item.Sha) { UpdateFiles.SafeDelete(cache); archive = null; }
		}
		if (archive != null) { if (verifying != null) verifying(); return Unpack(item, archive); }
		// The listed size is the read cap for the local feed file.
		if (trust.LocalFeed) archive = UpdateFiles.Read(UpdateFiles.PathIn(state, "feed", item.Sha + ".zip"), item.Size);
		else {
			// Interrupted transfers are rethrown as WebException, so callers see one failure type
			// for network trouble; a failing response is disposed before rethrowing.
			try { string redirectValidator; archive = Fetch(item.Url, item.Size, null, true, out redirectValidator); }
			catch (WebException ex) { if (ex.Response != null) ex.Response.Dispose(); throw; }
			catch (IOException ex) { throw new WebException("asset_transfer_interrupted", ex); }
		}
		if (verifying != null) verifying();
		Dictionary<string, byte[]> files = Unpack(item, archive);
		// Runs after Unpack has checked the size and hash, so only archives that passed go into
		// the cache.
		UpdateFiles.Write(cache, archive);
		// Prunes the asset cache to six archives. Only 64-hex-digit names that are not reparse
		// points count; the current item sorts first, then the newest by write time, and every
		// archive past the sixth is deleted.
		foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*.zip").Where(file => Regex.IsMatch(file.Name, @"\A[0-9a-f]{64}\.zip\z") && !file.Attributes.HasFlag(FileAttributes.ReparsePoint)).OrderByDescending(file => file.Name == item.Sha + ".zip").ThenByDescending(file => file.LastWriteTimeUtc).Skip(6))
			UpdateFiles.SafeDelete(file.FullName);
		return files;
	}
	/// <summary>
	/// Checks the whole archive against the listed size and hash, then requires exactly the listed
	/// file names with matching content hashes.
	/// </summary>
	internal static Dictionary<string, byte[]> Unpack(Component item, byte[] archive) {
		if (archive == null || archive.Length != item.Size || UpdateFiles.Sha(archive) != item.Sha) throw new InvalidDataException("asset_hash");
		Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		using (MemoryStream archiveStream = new MemoryStream(archive, false))
		using (ZipArchive zip = new ZipArchive(archiveStream, ZipArchiveMode.Read)) {
			// Equal counts, together with the per-entry lookup and the duplicate check, mean every
			// listed file appears exactly once.
			if (zip.Entries.Count != item.Files.Count) throw new InvalidDataException("zip_entries");
			long total = 0; string hash; int mode; byte[] contents;
			foreach (ZipArchiveEntry entry in zip.Entries) {
				// The high 16 bits of ExternalAttributes hold a Unix mode; the 0xF000 mask keeps
				// the file-type bits, and only unset (0) or regular file (0x8000) is allowed.
				mode = (entry.ExternalAttributes >> 16) & 0xF000;
				// The running total is added inside the condition, so it grows only for entries
				// that passed the earlier tests; crossing 32 MiB throws.
				if (!item.Files.TryGetValue(entry.FullName, out hash) || files.ContainsKey(entry.FullName) || (mode != 0 && mode != 0x8000) || (entry.ExternalAttributes & 0x410) != 0 || entry.Length <= 0 || (total += entry.Length) > 32 * 1024 * 1024) throw new InvalidDataException("zip_entry");
				using (Stream stream = entry.Open()) contents = UpdateFiles.Read(stream, (int)entry.Length);
				// Length is compared again after reading because the declared entry length is the
				// read cap.
				if (contents.LongLength != entry.Length || UpdateFiles.Sha(contents) != hash) throw new InvalidDataException("file_hash");
				// Every kind except support is treated as a packaged mod and checked inside.
				if (item.Kind != "support") VerifyWotmod(entry.FullName, contents, item.Version);
				// The file named by Variant must not contain the hangar main page.
				if (entry.FullName == item.Variant && HasEntries(contents, "res/gui/gameface/_dist/production/mono/hangar/main/main.html")) throw new InvalidDataException("crosshairs_contains_hangar");
				files.Add(entry.FullName, contents);
			}
		}
		return files;
	}
	/// <summary>
	/// Returns true only when the component is flagged StandaloneUi, the first core file has the
	/// index script, and the second core file has the ready marker and all three hangar page files;
	/// a core file missing from files makes the dictionary indexer throw.
	/// </summary>
	internal static bool HasStandaloneUi(Component component, Dictionary<string, byte[]> files) {
		string[] core = Component.Names("core", component.Version);
		if (component.StandaloneUi && HasEntries(files[core[0]], "res/scripts/client/gui/mods/mod_valtaren_index.pyc")) return HasEntries(files[core[1]], "res/gui/valtaren/hangar_ui.ready", "res/gui/gameface/_dist/production/mono/hangar/main/main.html", "res/gui/gameface/_dist/production/mono/hangar/main/valtaren.js", "res/gui/gameface/_dist/production/mono/hangar/main/valtaren.css");
		return false;
	}
	/// <summary>
	/// An entry counts only if it is present and non-empty.
	/// </summary>
	private static bool HasEntries(byte[] bytes, params string[] names) {
		using (MemoryStream memory = new MemoryStream(bytes, false))
		using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Read))
			return names.All(name => archive.GetEntry(name) != null && archive.GetEntry(name).Length > 0);
	}
	private static void VerifyWotmod(string name, byte[] contents, Version version) {
		// The expected id comes from the file name: the bootstrap name, names starting with
		// valtaren.index_, and everything else as valtaren.native-ui.
		string id = name == "valtaren.bootstrap.wotmod" ? "valtaren.bootstrap" : name.StartsWith("valtaren.index_", StringComparison.Ordinal) ? "valtaren.index" : "valtaren.native-ui";
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		using (MemoryStream memory = new MemoryStream(contents, false))
		using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Read)) {
			long uncompressed = 0;
			if (archive.Entries.Count > 4096) throw new InvalidDataException("wotmod_entries");
			foreach (ZipArchiveEntry entry in archive.Entries) {
				string entryName = entry.FullName;
				int mode = (entry.ExternalAttributes >> 16) & 0xF000;
				// Apart from meta.xml, every entry must be a res/ path of letters, digits and _ .
				// / -, with no empty, dot, dot-dot or dot-ending segment; names compare
				// case-insensitively, so names that differ only by case count as duplicates.
				if (entryName != "meta.xml" && (!Regex.IsMatch(entryName, @"\Ares/[A-Za-z0-9_./-]+\z") || entryName.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.EndsWith(".")))
					|| !names.Add(entryName) || !(mode == 0 || mode == 0x8000) || (entry.ExternalAttributes & 0x410) != 0 || (uncompressed += entry.Length) > 32 * 1024 * 1024) throw new InvalidDataException("wotmod_entry");
			}
			// Non-bootstrap mods must carry a build metadata file that declares the public build,
			// the EU region, the listed version and one fixed ratings address.
			if (id != "valtaren.bootstrap") {
				ZipArchiveEntry metadata = archive.GetEntry("res/gui/valtaren/build/" + id + ".json");
				if (metadata == null) throw new InvalidDataException("missing_public_metadata");
				using (Stream stream = metadata.Open()) {
					Dictionary<string, object> data = UpdateFiles.Json(UpdateFiles.Read(stream, 8192));
					if (UpdateFiles.Text(data, "build", 16) != "public" || UpdateFiles.Text(data, "region", 8) != "EU"
						|| UpdateFiles.Text(data, "valtaren", 64) != version.ToString() || UpdateFiles.Text(data, "ratings_url", 256) != "https://ratings.example")
						throw new InvalidDataException("wrong_public_metadata");
				}
			}
			ZipArchiveEntry identityEntry = archive.GetEntry("meta.xml");
			// meta.xml is limited to 8 KiB and parsed with DTDs prohibited and no resolver.
			if (identityEntry == null || identityEntry.Length > 8192) throw new InvalidDataException("wotmod_metadata");
			using (Stream identity = identityEntry.Open())
			using (XmlReader reader = XmlReader.Create(identity, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8192 })) {
				XElement root = XDocument.Load(reader).Root;
				// A missing id or version element casts to null and fails the comparison.
				if ((string)root.Element(XName.Get("id")) != id || (string)root.Element(XName.Get("version")) != version.ToString()) throw new InvalidDataException("wotmod_identity");
			}
		}
	}
	/// <summary>
	/// Follows at most four hops with automatic redirects off, no credentials or cookies and
	/// 8-second timeouts; redirects are accepted only for release assets, over HTTPS, to one fixed
	/// asset host.
	/// </summary>
	private byte[] Fetch(string origin, int limit, string etag, bool asset, out string validator) {
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		validator = null; Uri current = new Uri(origin);
		bool releaseAsset = asset && Manifest.ReleaseAsset(origin);
		for (int hop = 0; hop < 4; hop++) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
			request.AllowAutoRedirect = false; request.Timeout = 8000; request.ReadWriteTimeout = 8000; request.UserAgent = "RalveTra/1";
			request.UseDefaultCredentials = false; request.Credentials = null; request.CookieContainer = null;
			// If-None-Match is sent only for manifest requests that have a stored etag.
			if (!asset && !string.IsNullOrEmpty(etag)) request.Headers[HttpRequestHeader.IfNoneMatch] = etag;
			// GetResponse throws on 304, so a not-modified answer to a conditional manifest
			// request is caught here and returned as null.
			HttpWebResponse responseValue; try { responseValue = (HttpWebResponse)request.GetResponse(); }
			catch (WebException ex) { responseValue = ex.Response as HttpWebResponse; if (!asset && responseValue != null && responseValue.StatusCode == HttpStatusCode.NotModified && etag != null) { responseValue.Dispose(); return null; } throw; }
			using (HttpWebResponse response = responseValue) {
				int code = (int)response.StatusCode;
				if (new[] { 301, 302, 303, 307, 308 }.Contains(code)) {
					Uri redirected;
					if (!releaseAsset || !Uri.TryCreate(current, response.Headers[HttpResponseHeader.Location], out redirected)
						|| !Manifest.Https(redirected) || redirected.Host != "release-assets.githubusercontent.com") throw new InvalidDataException("redirect_origin");
					current = redirected; continue;
				}
				if (!asset && code == 304 && etag != null) return null;
				// A declared length above the limit fails early; the read below still enforces the
				// limit, with a deadline of 90 seconds for assets or 20 for manifests.
				if (code != 200 || response.ContentLength > limit) throw new InvalidDataException("unexpected_response");
				// ETags longer than 256 characters are dropped so they are not stored.
				validator = response.Headers[HttpResponseHeader.ETag]; if (validator != null && validator.Length > 256) validator = null;
				using (Stream stream = response.GetResponseStream()) return UpdateFiles.Read(stream, limit, DateTime.UtcNow.AddSeconds(asset ? 90 : 20));
			}
		}
		// Reached after four redirect hops without a final answer.
		throw new InvalidDataException("redirect_limit");
	}
	}
}
