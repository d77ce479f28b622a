/*
 * Starts the setup tool, either as its window or as an argument-driven apply or remove that
 * returns 0 on success, 1 after showing a localized error box, and 2 for rejected arguments.
 * Options travel as Base64 text over JSON, built by EncodeChoices and read back by DecodeChoices.
 * Failures become localized text: a SetupFailure is described directly, and any other exception is
 * first reduced to a SetupError key and detail.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace FenreRo
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // These switches take effect only if set before any path handling runs, so they must
            // stay first.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Dictionary<string, string> choices = null;
            // The options must be the last two arguments, for example "--apply", target, language,
            // "--choices", encoded.
            if (args.Length >= 2 && args[args.Length - 2] == "--choices")
            {
                choices = DecodeChoices(args[args.Length - 1]);
                if (choices == null)
                {
                    return 2;
                }
                // Dropping the option pair leaves only the three-part command that the length
                // checks below expect.
                args = args.Take(args.Length - 2).ToArray();
            }
            // The language must be known so the error box can be localized in it.
            if (args.Length == 3 && args[0] == "--apply" && Installation.Languages.Contains(args[2]))
            {
                try
                {
                    if (!UpdateSetup.CanInstallBundled(args[1]))
                    {
                        // Throwing here sends the busy case through the same localized error box
                        // as any other failure.
                        throw new SetupError("clientBusy");
                    }
                    var transaction = Installation.Run(args[1], args[2], _ => { }, choices);
                    // Commit runs only when Run returned without throwing.
                    transaction.Commit();
                    return 0;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        ErrorMessage(args[2], exception),
                        Texts.Get(args[2], "title"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return 1;
                }
            }
            if (args.Length == 3 && args[0] == "--remove" && Installation.Languages.Contains(args[2]))
            {
                try
                {
                    UpdateSetup.RequireClientReady(args[1]);
                    Installation.Remove(args[1], _ => { });
                    return 0;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        ErrorMessage(args[2], exception),
                        Texts.Get(args[2], "title"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return 1;
                }
            }
            if (args.Length != 0)
            {
                return 2;
            }
            Application.Run(new SetupWindow());
            return 0;
        }

        internal static string EncodeChoices(IDictionary<string, string> choices)
        {
            // Base64 holds no spaces or quotes, so the JSON passes as a single argument.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(choices)));
        }

        internal static Dictionary<string, string> DecodeChoices(string value)
        {
            try
            {
                var raw = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(value))) as Dictionary<string, object>;
                // Anything other than a JSON object, or any non-string value such as {"a":1}, is
                // rejected.
                if (raw == null || raw.Values.Any(item => !(item is string)))
                {
                    return null;
                }
                // Keys that differ only by case throw ArgumentException here, which is caught
                // below and gives null.
                return raw.ToDictionary(item => item.Key, item => (string)item.Value, StringComparer.OrdinalIgnoreCase);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        internal static string ErrorMessage(string language, Exception error)
        {
            var failure = error as SetupFailure;
            if (failure != null)
            {
                // A SetupFailure keeps its full description; other exceptions become a key and
                // detail below.
                return Diagnostics.Describe(language, failure);
            }
            SetupError item = Diagnose(error);
            return Texts.Get(language, item.Key, item.Detail);
        }

        internal static SetupError Diagnose(Exception error)
        {
            return Diagnostics.Diagnose(error);
        }
    }
}
