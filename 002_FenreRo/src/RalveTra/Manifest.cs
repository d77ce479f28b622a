/*
 * Turns a signed JSON envelope into a list of releases, then filters them against the installed
 * game. Verify first checks the size, the key id and an RSA SHA-256 signature against the Trust
 * modulus. It then checks the payload's schema, scope and time window, and passes each entry to
 * ParseComponent, which checks file names, game fingerprints and stock paths. Trust holds the key,
 * channel and endpoint that every step compares against, and Fingerprint supplies the key that
 * Eligible matches. Any failed check throws InvalidDataException with a short code, so a caller
 * gets either a fully checked Manifest or nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RalveTra {
    internal sealed class Fingerprint {
        internal readonly string Version;
        internal readonly int Build;
        internal readonly string Part;
        internal Fingerprint(string version, int build, string part) {
            // Version and part must both match the game version pattern and build must be
            // positive, so every Fingerprint that exists holds checked values.
            if (!UpdateFiles.GameVersion.IsMatch(version) || build < 1 || !UpdateFiles.GameVersion.IsMatch(part)) throw new InvalidDataException("invalid_game_version");
            Version = version; Build = build; Part = part;
        }
        /// <summary>
        /// Version V, build 12 and part P give "V#12#P"; Component.Games stores these strings and
        /// Eligible matches them with ordinal equality.
        /// </summary>
        internal string Key { get { return Version + "#" + Build.ToString(CultureInfo.InvariantCulture) + "#" + Part; } }
    }

    internal sealed class Component {
        internal string Kind;
        internal Version Version;
        internal bool Revoked;
        internal bool StandaloneUi;
        internal string Eligibility;
        internal string Url;
        internal int Size;
        internal string Sha;
        /// <summary>
        /// Holds Fingerprint keys, while Files and Stock map a file name or a "package|path" pair
        /// to its hash.
        /// </summary>
        internal readonly HashSet<string> Games = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Stock = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A three-part version prints as "1.2.3", so a core entry gets the tag "core/1.2.3", and
        /// Verify rejects a second entry with the same tag.
        /// </summary>
        internal string Tag { get { return Kind + "/" + Version; } }
        internal string Variant { get { return "valtaren-native-crosshairs_" + Version + ".wotmod"; } }
        /// <summary>
        /// Always uses the core naming, giving "valtaren-native-ui_" plus the version, whatever Kind
        /// holds.
        /// </summary>
        internal string Native { get { return Names("core", Version)[1]; } }
        internal IEnumerable<string> Targets { get { return Files.Keys.Where(name => name != Variant); } }
        internal bool HasCrosshairs { get { return Kind == "core" && Files.ContainsKey(Variant); } }
        /// <summary>
        /// Lists the exact file names each kind must carry; any other kind throws, which is how
        /// ParseComponent rejects an unknown component.
        /// </summary>
        internal static string[] Names(string kind, Version version) {
            if (kind == "bootstrap") return new[] { "valtaren.bootstrap.wotmod" };
            if (kind == "support") return new[] { "VALTAREN-Helper.exe", "VALTAREN-Updater.exe" };
            if (kind == "core") return new[] { "valtaren.index_" + version + ".wotmod", "valtaren-native-ui_" + version + ".wotmod" };
            throw new InvalidDataException("invalid_component");
        }
    }

    internal sealed class Manifest {
        internal const int Protocol = 1;
        /// <summary>
        /// 32 MiB per asset and 256 KiB per envelope.
        /// </summary>
        internal const int AssetLimit = 33554432;
        internal const int EnvelopeLimit = 262144;
        internal const string ReleaseRepository = "/telrelin-gif/valtaren-releases/releases/download/";
        /// <summary>
        /// Accepts exactly three dot-separated numbers with no leading zeros and at most five
        /// digits each, so "1.2.3" passes and "01.2.3" and "1.2" fail.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){2}\z");
        /// <summary>
        /// A package name ending in .pkg, a '|', then a path; segments are checked again at use.
        /// </summary>
        static readonly Regex StockPath = new Regex(@"\A[a-zA-Z0-9_.-]+\.pkg\|[a-zA-Z0-9_./-]+\z");
        internal int Sequence;
        internal int Expires;
        internal bool Disabled;
        internal string PayloadHash;
        internal byte[] Envelope;
        internal readonly List<Component> Entries = new List<Component>();
        internal static Version ParseVersion(string text) {
            if (!VersionPattern.IsMatch(text)) throw new InvalidDataException("invalid_component_version");
            return Version.Parse(text);
        }
        internal static Manifest Verify(byte[] envelope, Trust trust, int now) {
            // The size is checked before any JSON parsing, so an oversized input is never parsed.
            if (envelope.Length > EnvelopeLimit) throw new InvalidDataException("envelope_size");
            var outer = UpdateFiles.Json(envelope);
            UpdateFiles.Fields(outer, "key", "payload", "signature");
            // The key id must equal the trusted one before any decoding or signature work is done.
            if (UpdateFiles.Text(outer, "key", 40) != trust.KeyId) throw new InvalidDataException("untrusted_key");
            byte[] payload, signature;
            try {
                payload = Convert.FromBase64String(UpdateFiles.Text(outer, "payload", EnvelopeLimit));
                signature = Convert.FromBase64String(UpdateFiles.Text(outer, "signature", 1024));
            } catch (FormatException exception) { throw new InvalidDataException("invalid_encoding", exception); }
            // An ephemeral provider with PersistKeyInCsp false keeps the imported public key out
            // of the machine key store.
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                rsa.PersistKeyInCsp = false;
                // Only the modulus comes from Trust; the exponent is fixed at 65537.
                rsa.ImportParameters(new RSAParameters { Modulus = trust.Modulus, Exponent = new byte[] { 1, 0, 1 } });
                // A 384-byte modulus gives 3072 bits only when its top byte is nonzero, so the
                // KeySize check also rejects short keys.
                if (rsa.KeySize != 3072 || signature.Length != 384 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("invalid_signature");
            }
            // Only the signed bytes are parsed from here on, so unsigned outer data can't reach
            // the release list.
            var manifest = UpdateFiles.Json(payload);
            UpdateFiles.Fields(manifest, "schema", "protocol", "minimum_updater", "channel", "region", "sequence", "issued", "expires", "disabled", "entries");
            UpdateFiles.Number(manifest, "schema", 1, 1);
            UpdateFiles.Number(manifest, "protocol", 1, 1);
            if (ParseVersion(UpdateFiles.Text(manifest, "minimum_updater", 25)) > Trust.UpdaterVersion ||
                UpdateFiles.Text(manifest, "channel", 10) != trust.Channel || UpdateFiles.Text(manifest, "region", 2) != "EU")
                throw new InvalidDataException("manifest_scope");
            var issued = UpdateFiles.Number(manifest, "issued", 1, int.MaxValue);
            var expires = UpdateFiles.Number(manifest, "expires", 1, int.MaxValue);
            // 2592000 seconds for stable and 1209600 seconds for every other channel.
            var maximum = (trust.Channel == "stable" ? 30 : 14) * 86400;
            // Issued may lie up to 300 seconds past now. The long arithmetic avoids overflow near
            // int.MaxValue. For stable, issued 1000 and expires 2593001 span 2592001 seconds and
            // are rejected.
            if (issued > now + 300L || expires <= now || expires <= issued || expires - (long)issued > maximum) throw new InvalidDataException("manifest_time");
            var result = new Manifest {
                Sequence = UpdateFiles.Number(manifest, "sequence", 1, int.MaxValue),
                Expires = expires,
                Disabled = UpdateFiles.Bool(manifest, "disabled"),
                PayloadHash = UpdateFiles.Sha(payload),
                Envelope = envelope
            };
            // At most 50 entries, and entries sharing a Tag are rejected even when their other
            // fields differ.
            foreach (var item in UpdateFiles.List(manifest, "entries", 50)) {
                var entry = ParseComponent(UpdateFiles.Object(item), trust);
                if (result.Entries.Any(previous => previous.Tag == entry.Tag)) throw new InvalidDataException("duplicate_release");
                result.Entries.Add(entry);
            }
            return result;
        }
        internal static Component ParseComponent(Dictionary<string, object> entry, Trust trust = null) {
            var required = new[] { "component", "version", "revoked", "eligibility", "url", "size", "sha256", "games", "files", "stock" };
            // standalone_ui is optional: it is required only when it is present, and a missing one
            // reads as false.
            if (entry.ContainsKey("standalone_ui")) required = required.Concat(new[] { "standalone_ui" }).ToArray();
            UpdateFiles.Fields(entry, required);
            var item = new Component {
                Kind = UpdateFiles.Text(entry, "component", 10),
                Version = ParseVersion(UpdateFiles.Text(entry, "version", 25)),
                Revoked = UpdateFiles.Bool(entry, "revoked"),
                StandaloneUi = entry.ContainsKey("standalone_ui") && UpdateFiles.Bool(entry, "standalone_ui"),
                Eligibility = UpdateFiles.Text(entry, "eligibility", 10),
                Url = UpdateFiles.Text(entry, "url", 512),
                Size = UpdateFiles.Number(entry, "size", 1, AssetLimit),
                Sha = UpdateFiles.Hash(entry, "sha256")
            };
            // The URL must equal the endpoint resolved with "assets/<sha>.zip", and ChannelAsset
            // is always false for a local feed, so a local-feed Trust rejects every entry.
            if (trust == null || item.Eligibility != trust.Channel || !ChannelAsset(item, trust))
                throw new InvalidDataException("release_origin");
            if (item.StandaloneUi && item.Kind != "core") throw new InvalidDataException("standalone_component");
            var names = Component.Names(item.Kind, item.Version);
            var files = UpdateFiles.Object(entry["files"]);
            // The crosshairs file is optional and is expected only for core; once it is present,
            // its hash is required like the others.
            if (item.Kind == "core" && files.ContainsKey(item.Variant)) names = names.Concat(new[] { item.Variant }).ToArray();
            UpdateFiles.Fields(files, names);
            foreach (var name in names) item.Files.Add(name, UpdateFiles.Hash(files, name));
            // At most 40 game fingerprints, and a repeated key throws.
            foreach (var rawGame in UpdateFiles.List(entry, "games", 40)) {
                var game = UpdateFiles.Object(rawGame);
                UpdateFiles.Fields(game, "version", "build", "part");
                var fingerprint = new Fingerprint(UpdateFiles.Text(game, "version", 32), UpdateFiles.Number(game, "build", 1, int.MaxValue),
                    UpdateFiles.Text(game, "part", 32));
                if (!item.Games.Add(fingerprint.Key)) throw new InvalidDataException("duplicate_game");
            }
            var stock = UpdateFiles.Object(entry["stock"]);
            // A core needs 9 to 32 stock files, and bootstrap and support entries must list none.
            if (item.Kind == "core" ? stock.Count < 9 || stock.Count > 32 : stock.Count != 0) throw new InvalidDataException("stock_requirements");
            // A support entry lists no games, so Eligible never returns it for any fingerprint.
            if (item.Kind == "support" && item.Games.Count != 0) throw new InvalidDataException("stock_requirements");
            foreach (var pair in stock) {
                // Splitting on '|' and '/' rejects empty, "." and ".." segments, so "a.pkg|x/../y"
                // fails even though the pattern allows it.
                if (!StockPath.IsMatch(pair.Key) || pair.Key.Split('|', '/').Any(part => part.Length == 0 || part == "." || part == ".."))
                    throw new InvalidDataException("stock_path");
                item.Stock.Add(pair.Key, UpdateFiles.Hash(stock, pair.Key));
            }
            return item;
        }
        internal static bool ReleaseAsset(string text) {
            Uri uri;
            // Requires https on the default port, host github.com, no query, user info or
            // fragment, and a path of tag then .zip name under the release download folder.
            return Uri.TryCreate(text, UriKind.Absolute, out uri) && Https(uri) && uri.Host == "github.com" && uri.Query.Length == 0 &&
                Regex.IsMatch(uri.AbsolutePath, @"\A/telrelin-gif/valtaren-releases/releases/download/[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+\.zip\z");
        }
        static bool ChannelAsset(Component item, Trust trust) {
            if (trust == null || trust.LocalFeed) return false;
            // Relative resolution replaces the last segment, so ".../feed/manifest.signed.json"
            // becomes ".../feed/assets/<sha>.zip".
            var expected = new Uri(new Uri(trust.Endpoint), "assets/" + item.Sha + ".zip");
            return item.Url == expected.AbsoluteUri;
        }
        internal static bool Https(Uri uri) { return uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0; }
        /// <summary>
        /// A disabled manifest yields nothing at all; otherwise the entries that are not revoked
        /// and match the channel and game come newest first.
        /// </summary>
        internal IEnumerable<Component> Eligible(Trust trust, Fingerprint game, string kind) {
            if (Disabled) return Enumerable.Empty<Component>();
            return Entries.Where(entry => entry.Kind == kind && !entry.Revoked && entry.Eligibility == trust.Channel && entry.Games.Contains(game.Key)).OrderByDescending(entry => entry.Version);
        }
    }

    internal sealed class Trust {
        /// <summary>
        /// Four-part, so a three-part minimum equal in its first three parts compares lower and is
        /// accepted.
        /// </summary>
        internal static readonly Version UpdaterVersion = new Version(1, 2, 1, 0);
        internal readonly string KeyId;
        internal readonly byte[] Modulus;
        internal readonly string Channel;
        internal readonly string Endpoint;
        internal readonly bool LocalFeed;
        /// <summary>
        /// A digest over all five trust fields, so a change to any of them gives a different value.
        /// </summary>
        internal string Identity { get { return UpdateFiles.Sha(UpdateFiles.Encode(new {
            key = KeyId, modulus = Convert.ToBase64String(Modulus), channel = Channel, endpoint = Endpoint, local = LocalFeed
        })); } }
        internal Trust(string key, byte[] modulus, string channel, string endpoint, bool localFeed) {
            Uri uri;
            // A local feed is allowed only on the private channel with an empty endpoint.
            // Otherwise the endpoint must be absolute https with no query, ending in
            // "/manifest.signed.json", and ChannelAsset resolves asset URLs against it.
            if (!Regex.IsMatch(key, @"\A[a-zA-Z0-9-]{1,40}\z") || modulus.Length != 384 ||
                !new[] { "private", "beta", "stable" }.Contains(channel) ||
                (localFeed ? channel != "private" || endpoint != "" : !Uri.TryCreate(endpoint, UriKind.Absolute, out uri) || !Manifest.Https(uri) || uri.Query.Length != 0 ||
                !uri.AbsolutePath.EndsWith("/manifest.signed.json", StringComparison.Ordinal)))
                throw new InvalidDataException("invalid_trust");
            KeyId = key; Modulus = modulus; Channel = channel; Endpoint = endpoint; LocalFeed = localFeed;
        }
    }
}
