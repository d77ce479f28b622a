/*
 * Decides whether the offline setup may run. Verify authenticates the permit embedded in the
 * executable, checks every bundled resource and both bundled update packages against it, and
 * returns their inventory. RequireAllowed compares that inventory with the release feed already
 * accepted on this machine. Guard also checks install history and the installed Helper and Updater
 * binaries, so bundled files never replace newer ones. Every rejection is an InvalidDataException
 * with a short marker message, which Diagnostics reports as an integrity issue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RalveTra;

namespace FenreRo
{
    static class SetupPermit
    {
        /// <summary>
        /// Prefixed to the signed bytes and also required inside the payload, so a signature made
        /// for another purpose does not verify here.
        /// </summary>
        const string Purpose = "valtaren-public-offline-setup-v1";
        const int EnvelopeLimit = 262144;
        const int PayloadLimit = 262144;

        // Authenticates the embedded permit, verifies every bundled resource, and returns
        // the inventory listed by the permit.
        internal static Manifest Verify(byte[] envelope, Trust trust, int now)
        {
            // Only a stable, non-local trust configuration is accepted, and an oversized envelope
            // is refused before it is parsed.
            if (trust.LocalFeed || trust.Channel != "stable" || envelope.Length > EnvelopeLimit)
                throw new InvalidDataException("setup_scope");
            Dictionary<string, object> outer = UpdateFiles.Json(envelope);
            UpdateFiles.Fields(outer, "key", "payload", "signature");
            if (UpdateFiles.Text(outer, "key", 40) != trust.KeyId) throw new InvalidDataException("untrusted_key");
            byte[] payload = Convert.FromBase64String(UpdateFiles.Text(outer, "payload", PayloadLimit));
            byte[] signature = Convert.FromBase64String(UpdateFiles.Text(outer, "signature", 1024));
            // The signature covers the purpose line followed by the raw payload bytes, not the
            // parsed JSON.
            byte[] signed = Encoding.ASCII.GetBytes(Purpose + "\n").Concat(payload).ToArray();
            // An ephemeral, non-persisted key container keeps the imported public key out of the
            // machine key store.
            CspParameters csp = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = trust.Modulus, Exponent = new byte[] { 1, 0, 1 } });
                // Requires a 3072-bit modulus, whose signatures are exactly 384 bytes long, and a
                // SHA-256 signature that verifies.
                if (rsa.KeySize != 3072 || signature.Length != 384 ||
                    !rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("setup_signature");
            }
            Dictionary<string, object> permit = UpdateFiles.Json(payload);
            UpdateFiles.Fields(permit, "purpose", "edition", "region", "version", "channel", "key", "endpoint", "issued", "entries", "resources");
            // Every identity field must match this build and the trust settings. issued may be at
            // most 300 seconds ahead of now, which allows some clock skew.
            if (UpdateFiles.Text(permit, "purpose", 40) != Purpose || UpdateFiles.Text(permit, "edition", 10) != "public" ||
                UpdateFiles.Text(permit, "region", 2) != "EU" || UpdateFiles.Text(permit, "version", 10) != "1.2.1" ||
                UpdateFiles.Text(permit, "channel", 10) != trust.Channel || UpdateFiles.Text(permit, "key", 40) != trust.KeyId ||
                UpdateFiles.Text(permit, "endpoint", 512) != trust.Endpoint || UpdateFiles.Number(permit, "issued", 1, int.MaxValue) > now + 300L)
                throw new InvalidDataException("setup_identity");
            Dictionary<string, object> resources = UpdateFiles.Object(permit["resources"]);
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The envelope resource is excluded. Every other embedded resource must carry the
            // valtaren. prefix, appear in the permit's resources map and match the hash listed
            // there.
            string[] bundled = assembly.GetManifestResourceNames().Where(n => n != "valtaren.update-envelope").ToArray();
            if (bundled.Any(n => !n.StartsWith("valtaren.", StringComparison.Ordinal))) throw new InvalidDataException("setup_resources");
            UpdateFiles.Fields(resources, bundled.Select(n => n.Substring("valtaren.".Length)).ToArray());
            foreach (string identifier in bundled.Select(n => n.Substring("valtaren.".Length)))
                if (UpdateFiles.Hash(resources, identifier) != UpdateFiles.Sha(Installation.Payload(identifier))) throw new InvalidDataException("setup_asset_mismatch");
            Manifest inventory = new Manifest();
            // Each entry must meet all of these: not revoked, no standalone UI, exactly the one
            // listed game build, tagged as the bootstrap or as the core with crosshairs, unique by
            // Kind, and hashed the same as the bundled update-<Kind> payload.
            foreach (object raw in UpdateFiles.List(permit, "entries", 2))
            {
                Component entry = Manifest.ParseComponent(UpdateFiles.Object(raw), trust);
                if (entry.Revoked || entry.StandaloneUi || !entry.Games.SetEquals(new[] { "2.4.2.1#1011#2.4.2.24147" }) ||
                    !(entry.Tag == "bootstrap/1.0.0" || (entry.Tag == "core/1.2.1" && entry.HasCrosshairs)) ||
                    inventory.Entries.Any(existing => existing.Kind == entry.Kind) ||
                    entry.Sha != UpdateFiles.Sha(Installation.Payload("update-" + entry.Kind)))
                    throw new InvalidDataException("setup_inventory");
                inventory.Entries.Add(entry);
            }
            // Exactly two entries, one per kind, must be present.
            if (inventory.Entries.Count != 2) throw new InvalidDataException("setup_inventory");
            return inventory;
        }

        internal static void RequireAllowed(Manifest inventory, Manifest accepted)
        {
            // Without a retained feed there is nothing to compare against, so the check passes.
            if (accepted == null) return;
            if (accepted.Disabled) throw new InvalidDataException("channel_disabled");
            foreach (Component item in inventory.Entries)
            {
                // The feed must hold an unrevoked entry of the same kind that covers one of the
                // component's games and is identical in version, hash, size, UI flag, stock files
                // and files; an empty match fails too. Any newer version, or the same version
                // revoked or with another hash, means the bundle is superseded.
                IEnumerable<Component> existing = accepted.Entries.Where(x => x.Kind == item.Kind && x.Games.Overlaps(item.Games));
                bool exact = existing.Any(x => !x.Revoked && x.Version == item.Version && x.Sha == item.Sha && x.Size == item.Size &&
                    x.StandaloneUi == item.StandaloneUi &&
                    x.Stock.OrderBy(y => y.Key).SequenceEqual(item.Stock.OrderBy(y => y.Key)) &&
                    x.Files.OrderBy(y => y.Key).SequenceEqual(item.Files.OrderBy(y => y.Key)));
                if (!exact || existing.Any(x => x.Version > item.Version || (x.Version == item.Version && (x.Revoked || x.Sha != item.Sha))))
                    throw new InvalidDataException("setup_superseded");
            }
            // Update support itself is superseded by any newer support release, or by a revoked
            // release of version 1.2.1.
            if (accepted.Entries.Any(x => x.Kind == "support" && (x.Version > new Version(1, 2, 1) || (x.Version == new Version(1, 2, 1) && x.Revoked))))
                throw new InvalidDataException("support_superseded");
        }

        internal static void Guard(string root, Trust trust, Manifest inventory)
        {
            Profile profile = new Profile(root, true, false, true);
            InstallHistory history = new InstallHistory(profile.State);
            // A version below the floor already recorded on this machine for a kind is refused.
            if (inventory.Entries.Any(x => history.Floor(x.Kind) > x.Version)) throw new InvalidDataException("setup_downgrade");
            ReleaseFeed retained = new ReleaseFeed(profile.State, trust);
            // The retained feed is judged at the current Unix time.
            RequireAllowed(inventory, retained.Accepted(UpdateFiles.UnixNow()));
            foreach (string binary in new[] { "VALTAREN-Helper", "VALTAREN-Updater" })
            {
                string executable = Profile.Binary(binary);
                if (UpdateFiles.Has(executable) && AssemblyName.GetAssemblyName(executable).Version > new Version(1, 2, 1, 0))
                    throw new InvalidDataException("support_downgrade");
            }
        }
    }
}
