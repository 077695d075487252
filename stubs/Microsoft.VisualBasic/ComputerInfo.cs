// Stand-in for the .NET Framework's Microsoft.VisualBasic assembly off Windows
// (Debian's Mono ships none to run with): ComputerInfo's one member the setup
// calls, read from /proc/meminfo.
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        // bytes; /proc/meminfo gives kB
        public ulong TotalPhysicalMemory
        {
            // Reads /proc/meminfo, while the real class asks Windows instead.
            get { return ulong.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value) * 1024; }
        }
    }
}
