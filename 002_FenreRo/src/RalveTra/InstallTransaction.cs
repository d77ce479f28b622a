/*
 * Applies add-on writes and deletions under the client's mods and res_mods folders as a journaled
 * transaction. Apply checks each existing file against known hashes, backs it up by hash and
 * writes transaction.json. It then changes files one by one, with hash checks before and after
 * each. Recover uses a leftover journal to restore or remove each file. Check guards every write
 * against a client change, and while the journal exists Apply refuses to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace RalveTra {
    /// <summary>
    /// A null Before means the file was absent and a null After means delete; hashes are lowercase
    /// SHA-256 hex.
    /// </summary>
    internal sealed class Change {
        internal string Name;
        internal string Before, After;
        internal byte[] Contents;
    }

    internal sealed class Transaction {
        internal const string HangarOverlay = "valtaren-crosshairs-hangar";
        private readonly string root, state;
        private readonly ClientState expected;
        private readonly Func<ClientState> inspect;
        private readonly Action beforeWrite;
        /// <summary>
        /// No-op by default; it gets 0 once the journal is written, then the count of files changed
        /// so far.
        /// </summary>
        internal Action<int> Checkpoint = delegate {};
        internal Transaction(string root, string state, ClientState expected, Func<ClientState> inspect, Action beforeWrite) {
            this.root = root; this.state = state; this.expected = expected; this.inspect = inspect; this.beforeWrite = beforeWrite;
        }
        private string Journal { get { return UpdateFiles.PathIn(state, "transaction.json"); } }
        internal bool Pending { get { return UpdateFiles.Has(Journal); } }
        /// <summary>
        /// Case-sensitive: e.g. valtaren.index_1.2.3.wotmod passes but VALTAREN.index_1.2.3.wotmod does not.
        /// </summary>
        internal static bool IsOwnedName(string name) {
            return name == "valtaren.bootstrap.wotmod" ||
                Regex.IsMatch(name, @"\A(valtaren\.index|valtaren-native-ui)_[0-9]{1,5}(\.[0-9]{1,5}){2}\.wotmod\z");
        }
        /// <summary>
        /// version defaults to the expected game version; Recover passes the journal's version so
        /// it reaches the folder the install used.
        /// </summary>
        private string Target(string name, string version = null) {
            if (name == HangarOverlay) return UpdateFiles.PathIn(root, new[] { "res_mods", version ?? expected.Game.Version }
                .Concat("gui/gameface/_dist/production/mono/hangar/main/main.html".Split('/')).ToArray());
            if (!IsOwnedName(name)) throw new InvalidDataException("unowned_name");
            return UpdateFiles.PathIn(root, "mods", version ?? expected.Game.Version, name);
        }
        private string Backup(string hash) {
            if (!UpdateFiles.HashPattern.IsMatch(hash)) throw new InvalidDataException("backup_hash");
            return UpdateFiles.PathIn(state, "backups", hash + ".bin");
        }
        /// <summary>
        /// Runs before the journal, before each file and before each replace, so a client change
        /// stops the remaining writes.
        /// </summary>
        private void Check() { beforeWrite(); if (!ClientState.Same(expected, inspect())) throw new IOException("client_changed"); }
        internal bool Apply(Dictionary<string, byte[]> wanted, ISet<string> removal,
                IDictionary<string, HashSet<string>> known, Action finalized, Action authorize = null) {
            if (Pending) throw new InvalidOperationException("recovery_required");
            List<Change> work = new List<Change>();
            // A name in both wanted and removal takes wanted's contents.
            foreach (string name in wanted.Keys.Concat(removal).Distinct(StringComparer.Ordinal).OrderBy(name => name)) {
                byte[] contents; wanted.TryGetValue(name, out contents);
                string target = Target(name);
                byte[] current = UpdateFiles.Has(target) ? UpdateFiles.Read(target, 32 << 20) : null;
                Change item = new Change {
                    Name = name, Contents = contents,
                    Before = current == null ? null : UpdateFiles.Sha(current),
                    After = contents == null ? null : UpdateFiles.Sha(contents)
                };
                // Skips unchanged files, including removal of an already absent one where both
                // hashes are null.
                if (item.Before == item.After) continue;
                if (current != null) {
                    HashSet<string> allowed;
                    // Only content whose hash is listed for that name may be overwritten or
                    // deleted.
                    if (!known.TryGetValue(name, out allowed) || !allowed.Contains(item.Before)) {
                        InvalidDataException error = new InvalidDataException("existing_file_unverified");
                        error.Data["valtaren.path"] = target;
                        error.Data["valtaren.sha256"] = item.Before;
                        throw error;
                    }
                    // The backup is written before the journal exists, so every Before the journal
                    // names already has a copy.
                    UpdateFiles.Write(Backup(item.Before), current);
                }
                work.Add(item);
            }
            if (work.Count == 0) return false;
            Check();
            if (authorize != null) authorize();
            Dictionary<string, object> journal = new Dictionary<string, object> {
                { "fingerprint", expected.Game.Key },
                { "changes", work.Select(change => new Dictionary<string, object> { { "name", change.Name }, { "before", change.Before }, { "after", change.After } }).ToArray() }
            };
            // Until Complete, a crash leaves this journal behind, and Pending then blocks Apply
            // until Recover runs.
            UpdateFiles.Write(Journal, UpdateFiles.Encode(journal));
            Checkpoint(0);
            for (int index = 0; index < work.Count; index++) {
                Change change = work[index]; Check();
                string target = Target(change.Name);
                // Re-hashing right before the write makes content changed since planning abort the
                // install.
                if (UpdateFiles.FileSha(target) != change.Before) throw new IOException("target_changed");
                Put(target, change.Contents);
                if (UpdateFiles.FileSha(target) != change.After) throw new IOException("post_install_check");
                Checkpoint(index + 1);
            }
            // finalized runs while the journal still exists, so if it throws the install stays
            // pending.
            Check(); finalized(); Complete(work); return true;
        }

        internal void Recover(IDictionary<string, HashSet<string>> compatible) {
            if (!Pending) return;
            Dictionary<string, object> journal = UpdateFiles.Json(UpdateFiles.Read(Journal, 64 << 10));
            UpdateFiles.Fields(journal, "fingerprint", "changes");
            string fingerprint = UpdateFiles.Text(journal, "fingerprint", 128);
            // Expects three '#'-separated fields with a numeric middle one.
            string[] fields = fingerprint.Split('#'); int build;
            if (fields.Length != 3 || !int.TryParse(fields[1], out build)) throw new InvalidDataException("invalid_journal_fingerprint");
            Fingerprint parsed = new Fingerprint(fields[0], build, fields[2]);
            // A journal from another fingerprint restores nothing, and every listed file is
            // removed.
            bool current = parsed.Key == expected.Game.Key;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Change[] changes = UpdateFiles.List(journal, "changes", 120).Select(item => ReadChange(item, names)).ToArray();
            if (changes.Length == 0) throw new InvalidDataException("empty_journal");
            Dictionary<string, byte[]> desired = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            Dictionary<string, string> opened = new Dictionary<string, string>(StringComparer.Ordinal);
            // The first pass validates all files before touching any; each must hold its Before or
            // After hash.
            foreach (Change change in changes) {
                string target = Target(change.Name, parsed.Version);
                string original = UpdateFiles.FileSha(target);
                if (original != change.Before && original != change.After) throw new IOException("recovery_target_changed");
                HashSet<string> allowed;
                bool before = current && change.Before != null && compatible.TryGetValue(change.Name, out allowed) && allowed.Contains(change.Before);
                // Read only if the old content must return and is not already there, then verified
                // against Before.
                byte[] backup = before && original != change.Before ? UpdateFiles.Read(Backup(change.Before), 32 << 20) : null;
                if (backup != null && UpdateFiles.Sha(backup) != change.Before) throw new InvalidDataException("backup_hash");
                string goal = before ? change.Before : null;
                // Queued only when the file differs from its goal; e.g. Before=null, After=X with
                // the file at X queues a delete.
                if (goal != original) { desired.Add(change.Name, backup); opened.Add(change.Name, original); }
            }
            foreach (KeyValuePair<string, byte[]> pair in desired) {
                Check();
                string target = Target(pair.Key, parsed.Version);
                // Re-checks against the hash seen in the first pass, so a file changed in between
                // stops recovery.
                if (UpdateFiles.FileSha(target) != opened[pair.Key]) throw new IOException("recovery_target_changed");
                Put(target, pair.Value);
            }
            Check(); Complete(changes);
        }
        private static Change ReadChange(object item, HashSet<string> names) {
            Dictionary<string, object> row = UpdateFiles.Object(item);
            UpdateFiles.Fields(row, "name", "before", "after");
            string name = UpdateFiles.Text(row, "name", 100);
            // Duplicate names, compared case-insensitively, are rejected.
            if ((!IsOwnedName(name) && name != HangarOverlay) || !names.Add(name)) throw new InvalidDataException("invalid_journal_target");
            return new Change { Name = name, Before = OptionalHash(row, "before"), After = OptionalHash(row, "after") };
        }
        private static string OptionalHash(Dictionary<string, object> row, string key) {
            // Fields has ensured the key exists; a JSON null stays null.
            return row[key] == null ? null : UpdateFiles.Hash(row, key);
        }
        private void Complete(IEnumerable<Change> changes) {
            // The journal is deleted first: stale backups left by an interruption or a swallowed
            // delete error are harmless, but a journal without its backups could not be recovered.
            UpdateFiles.SafeDelete(Journal);
            foreach (string backup in changes.Select(change => change.Before).Where(hash => hash != null).Distinct()) {
                try { UpdateFiles.SafeDelete(Backup(backup)); }
                catch (IOException) {} catch (UnauthorizedAccessException) {} catch (InvalidDataException) {}
            }
        }
        private void Put(string path, byte[] bytes) {
            // Write calls Check after the temp file is written, just before the replace.
            if (bytes == null) { Check(); UpdateFiles.SafeDelete(path); }
            else UpdateFiles.Write(path, bytes, Check);
        }
        internal static Dictionary<string, HashSet<string>> Inventory(IEnumerable<Component> components) {
            // Maps each name to its allowed hashes, renames a component's Variant entry to its
            // Native name and unions hashes across components.
            return components.SelectMany(component => component.Files.Select(pair =>
                new KeyValuePair<string, string>(pair.Key == component.Variant ? component.Native : pair.Key, pair.Value)))
                .GroupBy(pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => new HashSet<string>(group.Select(pair => pair.Value)), StringComparer.Ordinal);
        }
    }
}
