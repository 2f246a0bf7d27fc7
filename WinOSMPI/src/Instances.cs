using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WinOSMPI
{
    /// <summary>
    /// Finds the running instances of a program by process name. Mono names every other managed
    /// process after its runtime (mono-sgen), so such a process is matched by the assembly that
    /// its command line runs.
    /// </summary>
    class Instances
    {
        public static Process[] byName(String name)
        {
            return Process.GetProcesses().Where(p => isNamed(p, name)).ToArray();
        }

        public static bool isNamed(Process process, String name)
        {
            try
            {
                if (process.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!process.ProcessName.StartsWith("mono"))
                    return false;

                // The first argument after the runtime's own options names the assembly.
                String assembly = File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0')
                    .Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                return assembly != null && Path.GetFileNameWithoutExtension(assembly).Equals(name, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
