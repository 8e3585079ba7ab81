using System;
using System.Diagnostics;
using System.IO;

namespace Pelvitix.Util
{
    /// <summary>
    /// Memory figures of the process and the machine, in MB.
    /// </summary>
    public class OSInfo
    {
        private const long MB = 1024 * 1024;

        public long ProcessMemory
        {
            get { return Process.GetCurrentProcess().WorkingSet64 / MB; }
        }

        public long AvailableMemory
        {
            get
            {
                // Linux and Mono: MemAvailable in /proc/meminfo (kB); Windows: the performance counter.
                if (File.Exists("/proc/meminfo"))
                {
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemAvailable:"))
                        {
                            return long.Parse(line.Substring(13).Trim().Split(' ')[0]) / 1024;
                        }
                    }
                }
                using (PerformanceCounter counter = new PerformanceCounter("Memory", "Available MBytes"))
                {
                    return (long)counter.NextValue();
                }
            }
        }
    }
}
