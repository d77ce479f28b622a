/*
 * Defines the client readiness states and the fixed version strings shared by the helper and
 * updater.
 */
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalveTra
{
    internal enum ClientReadiness { Unknown, Stable, ClientRunning, PatchPendingOrActive, RepairRequired }

    internal static class SupportVersions
    {
        internal const string Helper = "1.2.1.0";
        internal const string Updater = "1.2.1.0";
    }
}
