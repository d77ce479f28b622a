using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// One test's own world: a fresh stand-in game client laid by stubs/game/lay into a temp folder, and
// a per-user data folder inside it (XDG_DATA_HOME, so Profile.Home lies there too). Dispose ends the
// programs started from that folder (such as the Helper the Setup starts), restores XDG_DATA_HOME
// and deletes the folder.
sealed class StandIn : IDisposable
{
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
    readonly string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    internal string Game { get { return Path.Combine(Folder, "game"); } }

    // The autostart entry of this user's logon task; the config folder is the user's own (Mono keeps
    // its key store there, so it outlives every test).
    internal static string Autostart(string sid)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "autostart", "VALTAREN Helper " + sid + ".desktop");
    }

    internal StandIn()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        using (Process lay = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs/game/lay") + "\" \"" + Game + "\"") { UseShellExecute = false }))
        {
            lay.WaitForExit();
            if (lay.ExitCode != 0) throw new InvalidOperationException("stubs/game/lay failed");
        }
    }

    public void Dispose()
    {
        foreach (string id in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)))
            try
            {
                if (!File.ReadAllText("/proc/" + id + "/cmdline").Contains(Folder)) continue;
                using (Process program = Process.GetProcessById(int.Parse(id))) { program.Kill(); program.WaitForExit(5000); }
            }
            catch (Exception) { }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
