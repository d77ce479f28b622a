/*
 * Turns any exception raised during setup into a SetupError with a short key and detail, and wraps
 * it with the failing stage, whether rollback worked and the log path. Diagnostics maps exceptions
 * to keys, builds codes of the form VALTAREN-<stage>-<KEY> and composes localized messages through
 * Texts. SetupLog writes a timestamped setup log under the profile home and keeps a bounded number
 * of old logs. Writes are serialized by one lock, and logging silently stops if the file cannot be
 * created or written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RalveTra;

namespace FenreRo
{
    /// <summary>
    /// Carries the stage and the diagnosed issue so the UI can show a code and a message. The
    /// message and inner exception are taken from cause, so cause must not be null.
    /// </summary>
    sealed class SetupFailure : Exception
    {
        internal readonly string Stage;
        internal readonly SetupError Issue;
        internal readonly bool Restored;
        internal readonly string Log;
        internal SetupFailure(string stage, Exception cause, bool restored, string log) : base(cause.Message, cause)
        {
            Stage = stage;
            // Diagnosed once, at construction. When cause is itself a SetupFailure, Diagnose
            // returns its Issue, so rewrapping keeps the first diagnosis.
            Issue = Diagnostics.Diagnose(cause);
            Restored = restored;
            Log = log;
        }
        /// <summary>
        /// Example: Stage "core" with Issue.Key "diskFull" gives "VALTAREN-CORE-DISKFULL".
        /// </summary>
        internal string Code { get { return Diagnostics.Code(Stage, Issue.Key); } }
    }

    static class Diagnostics
    {
        const int SharingViolation = unchecked((int)0x80070020);
        const int LockViolation = unchecked((int)0x80070021);
        const int DiskFull = unchecked((int)0x80070070);

        /// <summary>
        /// Checks run in a fixed order: an existing SetupFailure or SetupError passes through
        /// unchanged, then known exception types are matched. IOException messages are tested
        /// before HResult, so a marker such as "client_changed" wins over a lock or disk-full code.
        /// Anything else becomes "error", with the type name put before the message.
        /// </summary>
        internal static SetupError Diagnose(Exception error)
        {
            SetupFailure failure = error as SetupFailure;
            if (failure != null) return failure.Issue;
            SetupError typed = error as SetupError;
            if (typed != null) return typed;
            // An optional path attached by the thrower. It is used only to name an unverified
            // file, with the bootstrap package name as the fallback.
            string path = error.Data["valtaren.path"] as string;
            if (error is UnauthorizedAccessException) return new SetupError("denied", error.Message);
            if (error is OperationCanceledException) return new SetupError("settingsChanged", null);
            if (error is InvalidDataException)
            {
                if (error.Message == "existing_file_unverified") return new SetupError("unverified", path ?? "valtaren.bootstrap.wotmod");
                return new SetupError("integrity", error.Message);
            }
            IOException io = error as IOException;
            if (io != null)
            {
                // Marker messages thrown by other setup code; the whole first group collapses to
                // one user-facing key.
                switch (io.Message)
                {
                    case "client_changed":
                    case "target_changed":
                    case "post_install_check":
                    case "recovery_target_changed":
                    case "stock_changed":
                    case "hangar_provider_changed":
                        return new SetupError("clientChanged", null);
                    case "manifest_expired":
                        return new SetupError("expired", null);
                }
                // The file is held by another process; the message is kept as the detail.
                if (io.HResult == SharingViolation || io.HResult == LockViolation) return new SetupError("locked", io.Message);
                if (io.HResult == DiskFull) return new SetupError("diskFull", io.Message);
                return new SetupError("io", io.Message);
            }
            return new SetupError("error", error.GetType().Name + ": " + error.Message);
        }

        static string StageCode(string stage)
        {
            // An unknown or null stage falls back to "SET", so Code never fails because of the
            // stage.
            switch (stage)
            {
                case "preflight": return "PRE";
                case "support": return "SUP";
                case "core": return "CORE";
                case "bootstrap": return "BOOT";
                case "helper": return "HELP";
                case "remove": return "REM";
                default: return "SET";
            }
        }

        internal static string Code(string stage, string key)
        {
            // key must not be null. ToUpperInvariant keeps the code the same under every UI
            // culture.
            return "VALTAREN-" + StageCode(stage) + "-" + key.ToUpperInvariant();
        }

        internal static string Describe(string language, SetupFailure failure)
        {
            // Layout: the issue text, a blank line, the localized stage name with the code, then
            // whether the previous state was restored.
            string text = Texts.Get(language, failure.Issue.Key, failure.Issue.Detail) +
                Environment.NewLine + Environment.NewLine +
                Texts.Format(language, "failureStage", Texts.Get(language, "stage." + failure.Stage, null), failure.Code) +
                Environment.NewLine + Texts.Get(language, failure.Restored ? "restored" : "notRestored", null);
            // The log line is left out when logging was unavailable.
            if (failure.Log != null) text += Environment.NewLine + Texts.Get(language, "logPath", failure.Log);
            return text;
        }

        internal static string Summary(string language, SetupFailure failure)
        {
            // Single-line form with the code in parentheses.
            return Texts.Get(language, failure.Issue.Key, failure.Issue.Detail) + " (" + failure.Code + ")";
        }
    }

    static class SetupLog
    {
        /// <summary>
        /// Start deletes all but the 19 newest logs before it creates the new one, so at most 20
        /// remain.
        /// </summary>
        const int Keep = 20;
        static readonly object Sync = new object();
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Path of the active log, or null when logging is off; Write then does nothing.
        /// </summary>
        static string file;

        internal static string Current { get { return file; } }
        internal static string Folder { get { return Path.Combine(Profile.Home, "logs"); } }

        internal static string Start(string operation)
        {
            lock (Sync)
            {
                // Cleared first, so a failure below leaves logging disabled instead of appending
                // to the previous run's file.
                file = null;
                try
                {
                    string directory = Folder;
                    Directory.CreateDirectory(directory);
                    // Names embed a fixed-width timestamp, so descending ordinal order puts the
                    // newest first. Example: with 25 old logs, Skip(19) deletes the 6 oldest.
                    // Delete failures are ignored.
                    foreach (FileInfo old in new DirectoryInfo(directory).GetFiles("setup-*.log")
                        .OrderByDescending(item => item.Name, StringComparer.Ordinal).Skip(Keep - 1))
                    {
                        try { old.Delete(); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    // Millisecond precision keeps the names of two runs in the same second
                    // distinct and in sort order.
                    string name = "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture) + ".log";
                    file = Path.Combine(directory, name);
                    // Creating the file now surfaces permission problems at once, which turns
                    // logging off instead of failing on every Write.
                    File.WriteAllText(file, "", Utf8);
                }
                catch (Exception error)
                {
                    // Only process-level failures propagate; any other error just disables
                    // logging.
                    if (Fatal(error)) throw;
                    file = null;
                }
            }
            System.Reflection.Assembly executable = System.Reflection.Assembly.GetExecutingAssembly();
            Write("FenreRo " + executable.GetName().Version + " — " + operation);
            Write("Build: " + BuildText());
            Write("Windows " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? ", 64-bit" : "") +
                ", .NET " + Environment.Version + ", UI " + System.Globalization.CultureInfo.CurrentUICulture.Name);
            Write("Executable: " + executable.Location);
            return file;
        }

        static string BuildText()
        {
            try
            {
                // Joins the non-empty lines of the embedded build note into one, so the header
                // stays on a single log line. A missing resource or a read error gives "unknown".
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("valtaren.build"))
                {
                    if (stream == null) return "unknown";
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        return string.Join(" ", reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(line => line.Trim()));
                }
            }
            catch (Exception error)
            {
                if (Fatal(error)) throw;
                return "unknown";
            }
        }

        internal static void Write(string line)
        {
            lock (Sync)
            {
                if (file == null) return;
                try
                {
                    // Each line opens, appends and closes the file, so the log is complete after
                    // every write, even if setup ends abruptly later.
                    File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) +
                        "  " + line + Environment.NewLine, Utf8);
                }
                catch (Exception error)
                {
                    // Other write failures are swallowed so that logging can never abort an
                    // install or a removal.
                    if (Fatal(error)) throw;
                }
            }
        }

        internal static void Error(string context, Exception error)
        {
            // Exception.ToString includes the type, message, inner exceptions and stack trace.
            // Each Data entry, such as valtaren.path or valtaren.rollback, follows indented on its
            // own line.
            StringBuilder details = new StringBuilder(context + ": " + error);
            foreach (System.Collections.DictionaryEntry entry in error.Data)
                details.Append(Environment.NewLine + "    " + entry.Key + " = " + entry.Value);
            Write(details.ToString());
        }

        static bool Fatal(Exception error)
        {
            // The only failures the logging code rethrows rather than swallows.
            return error is OutOfMemoryException || error is StackOverflowException || error is System.Threading.ThreadAbortException;
        }
    }
}
