/*
 * Manages copies of the helper programs under a support folder, each in a directory named by its
 * package hash. Stage picks the newest eligible support package above the active build, writes its
 * files and a receipt holding the signed manifest, and queues it; TakePending later consumes that
 * queue. Open re-verifies a slot from its receipt, the current listing, the file hashes and the
 * assembly names. Promote makes a healthy candidate active and keeps the old one as Previous,
 * otherwise it marks the candidate Rejected; Rollback returns to Previous. active.json holds the
 * shared selection state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RalveTra {
	internal sealed class SupportSlots {
		/// <summary>
		/// Each property is a slot hash or null; a null Active makes Launch use the bundled
		/// binaries.
		/// </summary>
		internal sealed class Selection {
			public string Active { get; set; }
			public string Previous { get; set; }
			public string Rejected { get; set; }
		}
		internal const string Host = "VALTAREN-SupportHost";
		internal const int Restart = 4;
		private readonly Profile profile;
		private readonly Trust trust;
		private readonly string state;
		private readonly ReleaseFeed feed;
		internal SupportSlots(Profile profile, Trust trust, ReleaseFeed releaseFeed = null) {
			this.profile = profile; this.trust = trust;
			state = UpdateFiles.PathIn(Profile.Home, "support");
			feed = releaseFeed ?? new ReleaseFeed(profile.State, trust);
		}
		private string FileInState(string name) { return UpdateFiles.PathIn(state, name); }
		private string DirectoryFor(string id) {
			// An id that does not match the hash pattern is rejected before it is used as a folder
			// name.
			if (!UpdateFiles.HashPattern.IsMatch(id)) throw new InvalidDataException("support_slot");
			return UpdateFiles.PathIn(state, "releases", id);
		}
		internal bool Queued { get { return UpdateFiles.Has(FileInState("queued.json")); } }
		internal Selection ReadSelection() {
			string path = FileInState("active.json");
			if (!UpdateFiles.Has(path)) return new Selection();
			Dictionary<string, object> data = UpdateFiles.Json(UpdateFiles.Read(path, 1024));
			UpdateFiles.Fields(data, "Active", "Previous", "Rejected");
			return new Selection { Active = Id(data, "Active"), Previous = Id(data, "Previous"), Rejected = Id(data, "Rejected") };
		}
		/// <summary>
		/// A null value yields null; any other value must pass the hash check.
		/// </summary>
		private static string Id(Dictionary<string, object> data, string key) { return data[key] == null ? null : UpdateFiles.Hash(data, key); }
		internal void Select(Selection selection) { UpdateFiles.Write(FileInState("active.json"), UpdateFiles.Encode(selection)); }
		internal void Stage(Manifest manifest) {
			if (manifest == null || manifest.Disabled) return;
			profile.RequireCurrent(true);
			// An active slot that fails Allowed is treated as absent, so the floor falls back to
			// 1.2.1.0.
			Selection selection = ReadSelection(); Component current = selection.Active == null || !Allowed(selection.Active) ? null : Open(selection.Active, null);
			Version floor = current == null ? Version.Parse("1.2.1.0") : new Version(current.Version.Major, current.Version.Minor, current.Version.Build, 0);
			Component candidate = manifest.Entries.Where(item => item.Kind == "support" && !item.Revoked && item.Eligibility == trust.Channel && item.Sha != selection.Rejected && new Version(item.Version.Major, item.Version.Minor, item.Version.Build, 0) > floor).OrderByDescending(item => item.Version).FirstOrDefault();
			if (candidate == null) return;
			Dictionary<string, byte[]> files = feed.Stage(candidate);
			string directory = DirectoryFor(candidate.Sha);
			foreach (string name in Component.Names("support", candidate.Version)) UpdateFiles.Write(UpdateFiles.PathIn(directory, name), files[name]);
			UpdateFiles.Write(UpdateFiles.PathIn(directory, "receipt.json"), UpdateFiles.Encode(new { envelope = Convert.ToBase64String(manifest.Envelope), seen = UpdateFiles.UnixNow() }));
			// The written slot is re-opened against this manifest, so a mismatching file throws
			// before anything is queued; the profile check is repeated before queued.json is
			// written.
			Open(candidate.Sha, manifest); profile.RequireCurrent(true);
			UpdateFiles.Write(FileInState("queued.json"), UpdateFiles.Encode(new { id = candidate.Sha }));
		}
		internal string TakePending() {
			string path = FileInState("queued.json");
			if (!UpdateFiles.Has(path)) return null;
			Dictionary<string, object> data = UpdateFiles.Json(UpdateFiles.Read(path, 1024));
			UpdateFiles.Fields(data, "id"); string id = UpdateFiles.Hash(data, "id"); UpdateFiles.SafeDelete(path);
			// The queue file is deleted before these checks, so an id that is refused or fails is
			// dropped, not retried.
			if (!profile.RequireCurrent(false).AutomaticUpdates || id == ReadSelection().Rejected) return null;
			Manifest latest = feed.Accepted(UpdateFiles.UnixNow());
			// Returns the id only if the cached accepted manifest is enabled, unexpired and still
			// lists this slot.
			return latest != null && !latest.Disabled && latest.Expires > UpdateFiles.UnixNow() && Open(id, latest) != null ? id : null;
		}
		internal Component Open(string id, Manifest latest) {
			if (id == null) return null;
			string directory = DirectoryFor(id);
			Dictionary<string, object> receipt = UpdateFiles.Json(UpdateFiles.Read(UpdateFiles.PathIn(directory, "receipt.json"), 512 * 1024));
			UpdateFiles.Fields(receipt, "envelope", "seen"); int seen = UpdateFiles.Number(receipt, "seen", 1, int.MaxValue);
			// A receipt time more than 300 seconds in the future is treated as a clock problem.
			if (seen > UpdateFiles.UnixNow() + 300L) throw new InvalidDataException("support_clock");
			Manifest verified = Manifest.Verify(Convert.FromBase64String(UpdateFiles.Text(receipt, "envelope", 512 * 1024)), trust, seen);
			// Single throws unless exactly one matching support entry exists in the receipt's
			// manifest.
			Component component = verified.Entries.Single(entry => entry.Kind == "support" && entry.Sha == id && !entry.Revoked && entry.Eligibility == trust.Channel);
			// Returns null rather than throwing when the receipt's manifest is disabled or latest
			// no longer lists the slot; a null latest skips the listing check.
			if (verified.Disabled || latest != null && !latest.Entries.Any(entry => entry.Kind == "support" && !entry.Revoked && entry.Sha == id && entry.Eligibility == trust.Channel)) return null;
			foreach (KeyValuePair<string, string> file in component.Files) {
				string path = UpdateFiles.PathIn(directory, file.Key);
				byte[] contents = UpdateFiles.Read(path, 32 * 1024 * 1024);
				if (UpdateFiles.Sha(contents) != file.Value) throw new InvalidDataException("support_hash");
				AssemblyName name = AssemblyName.GetAssemblyName(path);
				// Each file must be an assembly whose name matches its file name and whose version
				// is the component's first three parts with revision 0.
				if (name.Name != Path.GetFileNameWithoutExtension(file.Key) || name.Version != new Version(component.Version.Major, component.Version.Minor, component.Version.Build, 0)) throw new InvalidDataException("support_version");
			}
			return component;
		}
		internal bool Allowed(string id) {
			// Null stands for the bundled binaries and is always allowed.
			if (id == null) return true;
			try {
				Manifest latest = feed.Accepted(UpdateFiles.UnixNow()); Component current = Open(id, null);
				// ToString(3) drops the revision, so the minimum is 1.2.1; any exception,
				// including an unreadable slot, counts as not allowed.
				return current != null && current.Version >= new Version(Version.Parse("1.2.1.0").ToString(3)) && (latest == null || !latest.Entries.Any(entry => entry.Kind == "support" && entry.Sha == id && entry.Revoked));
			} catch (Exception) { return false; }
		}
		internal Process Launch(string id, string name, string args) {
			if (id != null && Open(id, null) == null) throw new InvalidDataException("support_slot_invalid");
			return Profile.StartFile(id == null ? Profile.Binary(name) : UpdateFiles.PathIn(DirectoryFor(id), name + ".exe"), args);
		}
		internal bool Probe(string id) {
			// Both programs must start and exit with code 0 within 8 seconds; a process that hangs
			// is killed and the probe fails.
			foreach (string name in new[] { "VALTAREN-Updater", "VALTAREN-Helper" }) using (Process process = Launch(id, name, "--support-check " + trust.Identity)) {
				if (process == null) return false; if (!process.WaitForExit(8000)) { process.Kill(); process.WaitForExit(); return false; } if (process.ExitCode != 0) return false;
			} return true;
		}
		/// <summary>
		/// Returns 0 only when a profile is readable, its root exists and the loaded trust identity
		/// equals the expected one; otherwise returns 1.
		/// </summary>
		internal static int HealthCheck(string expectedTrust) {
			Profile profile = Profile.Read();
			return profile == null || !Directory.Exists(profile.Root) || Profile.LoadTrust(null).Identity != expectedTrust ? 1 : 0;
		}
		internal Selection Rollback(Selection current) {
			// Previous becomes Active only if it is still allowed; the failed Active, or the
			// earlier Rejected when there was none, becomes Rejected, and Previous is cleared.
			Selection result = new Selection { Active = Allowed(current.Previous) ? current.Previous : null, Rejected = current.Active ?? current.Rejected };
			Select(result); return result;
		}
		internal Selection Promote(Selection current, string id, Func<string, bool> healthy) {
			// A null id or the already active id returns the selection unchanged and unwritten.
			if (id == null || id == current.Active) return current; bool promoted = false;
			try { Component old = Open(current.Active, null); Manifest latest = feed.Accepted(UpdateFiles.UnixNow()); Component candidate = latest == null || latest.Expires <= UpdateFiles.UnixNow() || latest.Disabled ? null : Open(id, latest);
				// After the health check, the accepted manifest and the automatic-updates setting
				// are read again, so a change made during the check still blocks promotion.
				if (candidate != null && (old == null || candidate.Version > old.Version) && healthy(id)) { latest = feed.Accepted(UpdateFiles.UnixNow()); promoted = profile.RequireCurrent(false).AutomaticUpdates && latest != null && !latest.Disabled && latest.Expires > UpdateFiles.UnixNow() && Open(id, latest) != null; } }
			catch (Exception) { }
			// Any exception leaves promoted false, so the candidate is recorded as Rejected while
			// Active and Previous stay as they were.
			Selection result = promoted ? new Selection { Active = id, Previous = current.Active } : new Selection { Active = current.Active, Previous = current.Previous, Rejected = id };
			Select(result); return result;
		}
	}
}
