/*
 * Checks a signed update manifest and turns it into release records that can be queried. Verify
 * checks the envelope size, the key id and an RSA signature over the payload, then the payload's
 * scope and time window. Only after that does it build a Manifest, with ParseComponent building
 * one Component per entry. A Trust supplies the key, channel and endpoint that every check
 * compares against. Eligible then filters the stored entries against one game Fingerprint.
 * LegacyInventory merges fixed bootstrap hashes into a caller's table of known file hashes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RalveTra
{
internal static class LegacyInventory
{
    /// <summary>
    /// Fixed hex digests that AddTo merges under the bootstrap file name.
    /// </summary>
    private static readonly string[] Bootstrap = new[] {
        "11bc9bfe591c73ee87979d6e1ea84628a5d7c47ab8c10d005b01fa201bd098ff",
        "1b91da92ba173ee67aa42f33fd634e0ef90a0530eae86a7461882e58cb12c598",
        "77267e3d0d13626157ce1c6869f71190a434cc30e92ac171d6fa95290f4c7937",
        "f0446b113f199388aed42199b354a3fbd3fb7d05f404f5a669ec1cc9b7e3eb1d",
        "201b780c55b0c1021c42a0e3a5f8b6b0226dc20b47d1f73983925f14f1024f55",
        "d30b61170254e29c80272f3315dfdabe71a29793c4a256d39d956ca889d860ae",
        "974d2488b67e8e3b727ea01fc7240bb62b8c3dc61c1267bbbffec94aea1bc2d9"
    };

    internal static IEnumerable<string> BootstrapHashes
    {
        get
        {
            foreach (string value in Bootstrap) yield return value;
        }
    }

    /// <summary>
    /// Changes the given dictionary in place and returns that same instance. The bootstrap set is
    /// created with ordinal comparison only when it is missing. UnionWith adds only hashes not
    /// already present, so repeated calls leave the set unchanged.
    /// </summary>
    internal static Dictionary<string, HashSet<string>> AddTo(Dictionary<string, HashSet<string>> known)
    {
        HashSet<string> bootstrap;
        if (!known.TryGetValue("valtaren.bootstrap.wotmod", out bootstrap))
        {
            known["valtaren.bootstrap.wotmod"] = bootstrap = new HashSet<string>(StringComparer.Ordinal);
        }
        bootstrap.UnionWith(BootstrapHashes);
        return known;
    }
}

internal sealed class Fingerprint
{
    internal readonly string Version;
    internal readonly int Build;
    internal readonly string Part;

    /// <summary>
    /// Build must be at least 1; version and part must both match UpdateFiles.GameVersion or
    /// construction fails.
    /// </summary>
    internal Fingerprint(string version, int build, string part)
    {
        if (!UpdateFiles.GameVersion.IsMatch(version) || build < 1 || !UpdateFiles.GameVersion.IsMatch(part)) throw new InvalidDataException("invalid_game_version");
        Version = version;
        Build = build;
        Part = part;
    }

    /// <summary>
    /// Joins the three parts with '#', for example "1.2#5#x", giving the ordinal string stored in
    /// Component.Games.
    /// </summary>
    internal string Key { get { return Version + "#" + Build.ToString(CultureInfo.InvariantCulture) + "#" + Part; } }
}

internal sealed class Component
{
    internal string Kind, Url, Eligibility, Sha;
    internal System.Version Version;
    internal bool Revoked, StandaloneUi;
    internal int Size;

    internal string Tag { get { return Kind + "/" + Version; } }
    internal string Variant { get { return "valtaren-native-crosshairs_" + Version + ".wotmod"; } }
    /// <summary>
    /// Always uses the core naming, so it returns the second core file name for this Version
    /// whatever Kind is.
    /// </summary>
    internal string Native { get { return Names("core", Version)[1]; } }
    /// <summary>
    /// Every file name except the optional crosshairs variant.
    /// </summary>
    internal IEnumerable<string> Targets { get { return Files.Keys.Where(delegate(string name) { return name != Variant; }); } }
    internal bool HasCrosshairs { get { return Kind == "core" && Files.ContainsKey(Variant); } }
    internal readonly HashSet<string> Games = new HashSet<string>(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> Stock = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Gives the exact file names a release of each kind must list. An unknown kind throws, which
    /// also rejects unknown component values during parsing.
    /// </summary>
    internal static string[] Names(string kind, System.Version version)
    {
        if (kind == "bootstrap") return new[] { "valtaren.bootstrap.wotmod" };
        if (kind == "support") return new[] { "VALTAREN-Helper.exe", "VALTAREN-Updater.exe" };
        if (kind == "core") return new[] { "valtaren.index_" + version + ".wotmod", "valtaren-native-ui_" + version + ".wotmod" };
        throw new InvalidDataException("invalid_component");
    }
}

internal sealed class Trust
{
    internal readonly string KeyId;
    internal readonly byte[] Modulus;
    internal readonly string Channel;
    internal readonly string Endpoint;
    internal readonly bool LocalFeed;
    internal static readonly Version UpdaterVersion = new Version("1.2.1.0");
    /// <summary>
    /// A digest over all five trust fields, so changing any one of them gives a different Identity.
    /// </summary>
    internal string Identity { get { return UpdateFiles.Sha(UpdateFiles.Encode(new { key = KeyId, modulus = Convert.ToBase64String(Modulus), channel = Channel, endpoint = Endpoint, local = LocalFeed })); } }

    internal Trust(string key, byte[] modulus, string channel, string endpoint, bool localFeed)
    {
        Uri uri;
        // The key id is 1 to 40 letters, digits or hyphens. The modulus must be 384 bytes, which
        // is 3072 bits. A local feed is allowed only on the private channel with an empty
        // endpoint. Any other feed needs an absolute https URI with no query whose path ends in
        // /manifest.signed.json.
        if (!Regex.IsMatch(key, "\\A[a-zA-Z0-9-]{1,40}\\z") || modulus.Length != 384 || !new[] { "private", "beta", "stable" }.Contains(channel) || (localFeed ? channel != "private" || endpoint != "" : !Uri.TryCreate(endpoint, UriKind.Absolute, out uri) || !Manifest.Https(uri) || uri.Query.Length != 0 || !uri.AbsolutePath.EndsWith("/manifest.signed.json", StringComparison.Ordinal))) throw new InvalidDataException("invalid_trust");
        KeyId = key;
        Modulus = modulus;
        Channel = channel;
        Endpoint = endpoint;
        LocalFeed = localFeed;
    }
}

internal sealed class Manifest
{
    internal const int Protocol = 1, AssetLimit = 32 * 1024 * 1024, EnvelopeLimit = 256 * 1024;
    internal const string ReleaseRepository = "/example-owner/valtaren-releases/releases/download/";
    /// <summary>
    /// Exactly three dot-separated numbers of up to five digits each, with no leading zeros;
    /// "01.2.3" and "1.2" are rejected.
    /// </summary>
    private static readonly Regex VersionPattern = new Regex("\\A(0|[1-9][0-9]{0,4})(\\.(0|[1-9][0-9]{0,4})){2}\\z");
    /// <summary>
    /// A package name ending in .pkg, then '|', then a path inside it, such as
    /// "gui.pkg|gui/flash/a.swf".
    /// </summary>
    private static readonly Regex StockPath = new Regex("\\A[a-zA-Z0-9_.-]+\\.pkg\\|[a-zA-Z0-9_./-]+\\z");
    internal readonly List<Component> Entries = new List<Component>();
    internal int Sequence, Expires;
    internal bool Disabled;
    internal string PayloadHash;
    internal byte[] Envelope;

    internal static Version ParseVersion(string text)
    {
        if (!VersionPattern.IsMatch(text)) throw new InvalidDataException("invalid_component_version");
        return Version.Parse(text);
    }

    internal static Manifest Verify(byte[] envelope, Trust trust, int now)
    {
        // The size is checked before any parsing, so oversized input is never read as JSON.
        if (envelope.Length > EnvelopeLimit) throw new InvalidDataException("envelope_size");
        var item = UpdateFiles.Json(envelope);
        UpdateFiles.Fields(item, "key", "payload", "signature");
        // The key id is compared before decoding, so an envelope for another key fails with
        // untrusted_key.
        if (UpdateFiles.Text(item, "key", 40) != trust.KeyId) throw new InvalidDataException("untrusted_key");
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(UpdateFiles.Text(item, "payload", EnvelopeLimit));
            signature = Convert.FromBase64String(UpdateFiles.Text(item, "signature", 1024));
        }
        catch (FormatException failure)
        {
            throw new InvalidDataException("invalid_encoding", failure);
        }
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            // Only the trusted modulus is imported, with a fixed public exponent. The KeySize test
            // below confirms that it gives a 3072-bit key.
            rsa.ImportParameters(new RSAParameters { Modulus = trust.Modulus, Exponent = new byte[] { 1, 0, 1 } });
            // The payload is parsed only after this check passes, so no unsigned bytes reach the
            // field checks.
            if (rsa.KeySize != 3072 || signature.Length != 384 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("invalid_signature");
        }
        var body = UpdateFiles.Json(payload);
        UpdateFiles.Fields(body, "schema", "protocol", "minimum_updater", "channel", "region", "sequence", "issued", "expires", "disabled", "entries");
        UpdateFiles.Number(body, "schema", 1, 1);
        UpdateFiles.Number(body, "protocol", 1, 1);
        if (ParseVersion(UpdateFiles.Text(body, "minimum_updater", 25)) > Trust.UpdaterVersion || UpdateFiles.Text(body, "channel", 10) != trust.Channel || UpdateFiles.Text(body, "region", 2) != "EU") throw new InvalidDataException("manifest_scope");
        int issued = UpdateFiles.Number(body, "issued", 1, Int32.MaxValue), expires = UpdateFiles.Number(body, "expires", 1, Int32.MaxValue);
        // The longest allowed window is 30 days (2,592,000 s) on stable and 14 days (1,209,600 s)
        // otherwise.
        int maxAge = (trust.Channel == "stable" ? 30 : 14) * 86400;
        // An issue time up to 300 seconds after now is allowed. The long arithmetic keeps now +
        // 300 and expires − issued from overflowing near Int32.MaxValue.
        if (issued > now + 300L || expires <= now || expires <= issued || expires - (long)issued > maxAge) throw new InvalidDataException("manifest_time");
        // Entries are still parsed when disabled is true; Eligible alone honours the flag.
        var manifest = new Manifest { Sequence = UpdateFiles.Number(body, "sequence", 1, Int32.MaxValue), Expires = expires, Disabled = UpdateFiles.Bool(body, "disabled"), PayloadHash = UpdateFiles.Sha(payload), Envelope = envelope };
        foreach (object raw in UpdateFiles.List(body, "entries", 50))
        {
            Component entry = ParseComponent(UpdateFiles.Object(raw), trust);
            // Tag is kind/version, such as "core/1.2.3", so one component version may appear only
            // once.
            if (manifest.Entries.Any(delegate(Component previous) { return previous.Tag == entry.Tag; })) throw new InvalidDataException("duplicate_release");
            manifest.Entries.Add(entry);
        }
        return manifest;
    }

    /// <summary>
    /// A null trust always ends in release_origin, so every entry accepted here matches the trust's
    /// channel and its asset URL.
    /// </summary>
    internal static Component ParseComponent(Dictionary<string, object> entry, Trust trust = null)
    {
        string[] requiredFields = new[] { "component", "version", "revoked", "eligibility", "url", "size", "sha256", "games", "files", "stock" };
        // The standalone_ui field is allowed only when present, so older entries without it still
        // pass the field check.
        if (entry.ContainsKey("standalone_ui")) requiredFields = requiredFields.Concat(new[] { "standalone_ui" }).ToArray();
        UpdateFiles.Fields(entry, requiredFields);
        var result = new Component { Kind = UpdateFiles.Text(entry, "component", 10), Version = ParseVersion(UpdateFiles.Text(entry, "version", 25)), Revoked = UpdateFiles.Bool(entry, "revoked"), StandaloneUi = entry.ContainsKey("standalone_ui") && UpdateFiles.Bool(entry, "standalone_ui"), Eligibility = UpdateFiles.Text(entry, "eligibility", 10), Url = UpdateFiles.Text(entry, "url", 512), Size = UpdateFiles.Number(entry, "size", 1, AssetLimit), Sha = UpdateFiles.Hash(entry, "sha256") };
        if (trust == null || result.Eligibility != trust.Channel || !ChannelAsset(result, trust)) throw new InvalidDataException("release_origin");
        if (result.StandaloneUi && result.Kind != "core") throw new InvalidDataException("standalone_component");
        string[] names = Component.Names(result.Kind, result.Version);
        var files = UpdateFiles.Object(entry["files"]);
        // The crosshairs variant is optional, and its hash is required only when the files object
        // names it.
        if (result.Kind == "core" && files.ContainsKey(result.Variant)) names = names.Concat(new[] { result.Variant }).ToArray();
        UpdateFiles.Fields(files, names);
        foreach (string name in names) result.Files.Add(name, UpdateFiles.Hash(files, name));
        foreach (object node in UpdateFiles.List(entry, "games", 40))
        {
            var pair = UpdateFiles.Object(node);
            UpdateFiles.Fields(pair, "version", "build", "part");
            var game = new Fingerprint(UpdateFiles.Text(pair, "version", 32), UpdateFiles.Number(pair, "build", 1, Int32.MaxValue), UpdateFiles.Text(pair, "part", 32));
            if (!result.Games.Add(game.Key)) throw new InvalidDataException("duplicate_game");
        }
        var stock = UpdateFiles.Object(entry["stock"]);
        // A core release must list 9 to 32 stock files. A bootstrap or support release must list
        // none.
        if ((result.Kind == "core") ? (stock.Count < 9 || stock.Count > 32) : stock.Count != 0) throw new InvalidDataException("stock_requirements");
        if (result.Kind == "support" && result.Games.Count != 0) throw new InvalidDataException("stock_requirements");
        foreach (var pair in stock)
        {
            // The regex allows dots, so splitting on '|' and '/' is also needed to reject empty,
            // "." and ".." segments, as in "a.pkg|gui/../x".
            if (!StockPath.IsMatch(pair.Key) || pair.Key.Split('|', '/').Any(delegate(string part) { return part.Length == 0 || part == "." || part == ".."; })) throw new InvalidDataException("stock_path");
            result.Stock.Add(pair.Key, UpdateFiles.Hash(stock, pair.Key));
        }
        return result;
    }

    internal static bool ReleaseAsset(string text)
    {
        Uri uri;
        return Uri.TryCreate(text, UriKind.Absolute, out uri) && Https(uri) && uri.Host == "github.com" && uri.Query.Length == 0 && Regex.IsMatch(uri.AbsolutePath, "\\A/example-owner/valtaren-releases/releases/download/[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+\\.zip\\z");
    }

    private static bool ChannelAsset(Component item, Trust trust)
    {
        if (trust == null || trust.LocalFeed) return false;
        Uri expected = new Uri(new Uri(trust.Endpoint), "assets/" + item.Sha + ".zip");
        return item.Url == expected.AbsoluteUri;
    }

    internal static bool Https(Uri uri)
    {
        // Requires https on the default port, with no user info and no fragment.
        return uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0;
    }

    /// <summary>
    /// A disabled manifest yields nothing. Otherwise it returns matching, unrevoked entries for
    /// this channel and game, newest version first. The result is evaluated lazily against Entries.
    /// </summary>
    internal IEnumerable<Component> Eligible(Trust trust, Fingerprint game, string kind)
    {
        if (Disabled) return Enumerable.Empty<Component>();
        return Entries.Where(delegate(Component entry) { return entry.Kind == kind && !entry.Revoked && entry.Eligibility == trust.Channel && entry.Games.Contains(game.Key); }).OrderByDescending(delegate(Component entry) { return entry.Version; });
    }
}
}
