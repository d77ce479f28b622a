/*
 * Stand-in for the Windows Task Scheduler ("Schedule.Service", reached through COM), which Mono
 * does not have. Profile.Scheduler creates it in place of the COM object under Mono. It holds only
 * the members Profile.Scheduler calls; a registered task becomes an XDG autostart entry
 * "<task name>.desktop" in $XDG_CONFIG_HOME/autostart (~/.config/autostart) that runs the task's
 * action with mono in its working directory, so the program starts when the user signs in.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Schedule
{
    public sealed class Service
    {
        public void Connect() { }

        public TaskFolder GetFolder(string path) { return new TaskFolder(); }

        public TaskDefinition NewTask(int flags) { return new TaskDefinition(); }
    }

    public sealed class TaskFolder
    {
        static string Entry(string name)
        {
            // ApplicationData is $XDG_CONFIG_HOME under Mono, or ~/.config when it is unset.
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "autostart", name + ".desktop");
        }

        public void DeleteTask(string name, int flags)
        {
            string entry = Entry(name);
            // 0x80070002 (file not found) is what the scheduler reports for a missing task.
            if (!File.Exists(entry)) throw new COMException("The task does not exist: " + name, unchecked((int) 0x80070002));
            File.Delete(entry);
        }

        public void RegisterTaskDefinition(string name, TaskDefinition definition, int flags, string user, string password, int logonType, string sddl)
        {
            ExecAction action = definition.Actions.Created;
            string entry = Entry(name);
            // Exec quoting of the desktop entry format: the path in double quotes with ", `, $ and
            // \ escaped, then \ escaped again as a string value, and % doubled.
            string program = Regex.Replace(action.Path, @"[""`$\\]", @"\$0").Replace(@"\", @"\\").Replace("%", "%%");
            Directory.CreateDirectory(Path.GetDirectoryName(entry));
            File.WriteAllText(entry, "[Desktop Entry]\nType=Application\nName=" + name + "\nComment=" + definition.RegistrationInfo.Description +
                "\nExec=mono \"" + program + "\"\nPath=" + action.WorkingDirectory + "\n");
        }
    }

    public sealed class TaskDefinition
    {
        public readonly RegistrationInfo RegistrationInfo = new RegistrationInfo();
        public readonly Principal Principal = new Principal();
        public readonly TaskSettings Settings = new TaskSettings();
        public readonly TriggerCollection Triggers = new TriggerCollection();
        public readonly ActionCollection Actions = new ActionCollection();
    }

    public sealed class RegistrationInfo
    {
        public string Description;
    }

    public sealed class Principal
    {
        public string UserId;
        public int LogonType;
        public int RunLevel;
    }

    public sealed class TaskSettings
    {
        public int MultipleInstances;
        public bool DisallowStartIfOnBatteries;
        public bool StopIfGoingOnBatteries;
        public string ExecutionTimeLimit;
    }

    public sealed class Trigger
    {
        public string UserId;
    }

    public sealed class TriggerCollection
    {
        // The entry starts at every sign-in, so the trigger's user is not kept.
        public Trigger Create(int type) { return new Trigger(); }
    }

    public sealed class ExecAction
    {
        public string Path;
        public string WorkingDirectory;
    }

    public sealed class ActionCollection
    {
        // A desktop entry runs one command, so only the action created is kept.
        public ExecAction Created;

        public ExecAction Create(int type) { return Created = new ExecAction(); }
    }
}
