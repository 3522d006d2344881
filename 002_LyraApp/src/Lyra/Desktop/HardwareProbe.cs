/*
 * Gathers a snapshot of machine state as a flat list of readings. CPU, memory, disk and battery
 * figures come from WMI queries, GPU figures from parsing the output of an external command run
 * through Run, and the model-server state from a short HTTP request. Every probe catches its own
 * failures and falls back to readings marked Unavailable with a reason, so one broken source never
 * stops the others. Number and Text are the single place where a raw value becomes either a
 * Supported or an Unavailable reading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Management;          // CPU, RAM, disks: native Windows WMI
using Lyra.Core;

namespace Lyra.Desktop
{
    /// <summary>
    /// Desktop hardware probe. CPU, RAM and disks are read without shelling out
    /// (WMI); only the GPU asks the vendor tool, because that is where
    /// NVIDIA does publish the numbers. Each reading carries its own
    /// availability so a value that could not be gotten is shown as such, not as an invented zero.
    /// </summary>
    public sealed class HardwareProbe
    {
        /// <summary>
        /// The probes run one after another in a fixed order, and each returns the same ids whether
        /// it succeeds or fails. A consumer can therefore rely on one stable set of fifteen ids:
        /// one for CPU, three for memory, four for disks, four for GPU, two for battery and one for
        /// the model server.
        /// </summary>
        public List<HardwareReading> Collect()
        {
            var all = new List<HardwareReading>();
            all.AddRange(Cpu());
            all.AddRange(Memory());
            all.AddRange(Disks());
            all.AddRange(Gpu());
            all.AddRange(Battery());
            all.Add(Ollama());
            return all;
        }

        /// <summary>
        /// Null and non-finite values such as NaN or Infinity both become Unavailable. A reason
        /// passed in by the caller replaces the generic Windows message.
        /// </summary>
        private static HardwareReading Number(string id, double? value, string unavailableReason = null)
        {
            if (value == null || !HardwareShare.IsFinite(value.Value))
                return new HardwareReading(id, null, null, Availability.Unavailable, unavailableReason ?? "not reported by Windows");
            return new HardwareReading(id, value.Value, null, Availability.Supported, null);
        }

        /// <summary>
        /// Blank or whitespace-only text counts as missing.
        /// </summary>
        private static HardwareReading Text(string id, string value, string unavailableReason = null)
        {
            if (string.IsNullOrWhiteSpace(value)) return new HardwareReading(id, null, null, Availability.Unavailable, unavailableReason ?? "not reported");
            return new HardwareReading(id, null, value, Availability.Supported, null);
        }

        /// <summary>
        /// Returns null rather than throwing when a property is absent, holds an embedded object,
        /// cannot be converted, or converts to a non-finite number. Callers can then treat every
        /// failure the same way.
        /// </summary>
        private static double? Num(ManagementBaseObject o, string prop)
        {
            try
            {
                var v = o[prop];
                if (v == null || v is ManagementBaseObject) return null;
                var d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return HardwareShare.IsFinite(d) ? (double?)d : null;
            }
            catch { return null; }
        }

        private List<HardwareReading> Cpu()
        {
            try
            {
                // A machine can report several processor instances, for example one per socket.
                // Their loads are averaged, so loads of 20 and 60 give 40.
                using (var s = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor"))
                {
                    var loads = new List<double>();
                    foreach (ManagementObject mo in s.Get())
                    {
                        var v = Num(mo, "LoadPercentage");
                        if (v != null) loads.Add(v.Value);
                    }
                    // If no instance reported a load, the code falls through to the Unavailable
                    // reading below.
                    if (loads.Count > 0)
                        return new List<HardwareReading> { Number("cpu.usage", loads.Average()) };
                }
            }
            catch { }
            return new List<HardwareReading> { Number("cpu.usage", null, "Windows did not report CPU load") };
        }

        private List<HardwareReading> Memory()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    // Only the first instance is used, because the return exits the loop.
                    foreach (ManagementObject mo in s.Get())
                    {
                        var totalKb = Num(mo, "TotalVisibleMemorySize");
                        var freeKb = Num(mo, "FreePhysicalMemory");
                        // A missing or zero total would make the percentage divide by zero.
                        // Breaking out of the loop falls through to the all-Unavailable result.
                        if (totalKb == null || totalKb <= 0) break;
                        // Both WMI values are in kilobytes. A total of 16,000,000 and a free value
                        // of 4,000,000 give 12,000,000 KB used, which becomes 12,288,000,000 bytes
                        // and 75% usage. If the free value is missing, the null carries through
                        // the lifted arithmetic, leaving only mem.total available.
                        double? usedKb = freeKb == null ? null : (double?)(totalKb.Value - freeKb.Value);
                        return new List<HardwareReading>
                        {
                            Number("mem.total", totalKb.Value * 1024),
                            Number("mem.used", usedKb * 1024, "Windows reported no free memory"),
                            Number("mem.usage", usedKb == null ? null : (double?)(100.0 * usedKb.Value / totalKb.Value), "Windows reported no free memory"),
                        };
                    }
                }
            }
            catch { }
            return new List<HardwareReading> { Number("mem.total", null), Number("mem.used", null), Number("mem.usage", null) };
        }

        private List<HardwareReading> Disks()
        {
            var readings = new List<HardwareReading>();
            // Only drives C and D are probed. Each one always adds exactly two readings, even when
            // the drive does not exist.
            foreach (var letter in new[] { "c", "d" })
            {
                double? size = null, free = null;
                try
                {
                    using (var s = new ManagementObjectSearcher(
                        "SELECT Size, FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" + letter.ToUpperInvariant() + ":'"))
                    {
                        // When no disk matches, size and free stay null. When several match, the
                        // last one wins.
                        foreach (ManagementObject mo in s.Get())
                        {
                            size = Num(mo, "Size");
                            free = Num(mo, "FreeSpace");
                        }
                    }
                }
                catch { }
                readings.Add(Number("disk." + letter + ".free", free, letter.ToUpperInvariant() + ": is not readable"));
                // Usage is the used fraction of the drive's size. A size of 500 and a free value
                // of 125 give 100 × (1 − 0.25) = 75. A zero size is excluded to avoid dividing by
                // zero.
                double? usage = size != null && size.Value > 0 && free != null
                    ? (double?)(100.0 * (1.0 - free.Value / size.Value)) : null;
                readings.Add(Number("disk." + letter + ".usage", usage, letter.ToUpperInvariant() + ": is not readable"));
            }
            return readings;
        }

        /// <summary>
        /// These ids match, in the same order, the readings produced on the success path below.
        /// When the command fails, every id is reported Unavailable.
        /// </summary>
        private static readonly string[] GpuIds = { "gpu.util", "gpu.vram_used", "gpu.vram_total", "gpu.temp" };

        private List<HardwareReading> Gpu()
        {
            // Runs the command with an 8-second limit. The options ask for bare comma-separated
            // numbers with no header or units, in the field order that At reads.
            var csv = Run("nvidia-smi", "--query-gpu=utilization.gpu,memory.used,memory.total,temperature.gpu --format=csv,noheader,nounits", 8);
            if (csv == null)
                return GpuIds.Select(id => Number(id, null, "nvidia-smi did not answer")).ToList();
            // Only the first non-blank line is read, so on a machine with several GPUs only the
            // first one is reported.
            var first = (csv.Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? "");
            var parts = first.Split(',');
            // Missing fields and text that will not parse, for example a "[N/A]" field, both
            // become null instead of failing the whole line.
            double? At(int i)
            {
                if (i >= parts.Length) return null;
                double d;
                return double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (double?)d : null;
            }
            var util = At(0); var used = At(1); var total = At(2); var temp = At(3);
            // Memory fields are given in MiB and converted to bytes, so 2048 becomes
            // 2,147,483,648.
            return new List<HardwareReading>
            {
                Number("gpu.util", util),
                Number("gpu.vram_used", used == null ? null : (double?)(used.Value * 1024 * 1024)),
                Number("gpu.vram_total", total == null ? null : (double?)(total.Value * 1024 * 1024)),
                Number("gpu.temp", temp),
            };
        }

        private List<HardwareReading> Battery()
        {
            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery"))
                {
                    // Only the first battery is reported. A machine with no battery returns no
                    // instance, skips this loop, and gets the "no battery reported" fallback.
                    foreach (ManagementObject mo in s.Get())
                    {
                        var lvl = Num(mo, "EstimatedChargeRemaining");
                        var status = Num(mo, "BatteryStatus");
                        string state = null;
                        if (status != null)
                        {
                            // Codes not listed, such as 10, leave the state null, which Text
                            // reports as Unavailable.
                            switch ((int)status.Value)
                            {
                                case 1: state = "Discharging"; break;
                                case 2: state = "AC only"; break;
                                case 3: state = "Full"; break;
                                case 4: state = "Low"; break;
                                case 5: state = "Critical"; break;
                                case 6: case 7: case 8: case 9: state = "Charging";  break;
                                case 11: state = "Partially charged"; break;
                            }
                        }
                        return new List<HardwareReading>
                        {
                            Number("battery.charge", lvl, "Windows did not report a battery charge"),
                            Text("battery.state", state, "Windows did not report a power state"),
                        };
                    }
                }
            }
            catch { }          // no battery: a desktop, not an error
            return new List<HardwareReading> { Number("battery.charge", null, "no battery reported"), Text("battery.state", null, "no battery reported") };
        }

        private HardwareReading Ollama()
        {
            try
            {
                // The 3-second timeout keeps this blocking call from stalling the whole collection
                // when nothing is listening.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    var resp = http.GetAsync(OllamaEndpoint.Build("/api/tags")).GetAwaiter().GetResult();
                    // A non-success HTTP status is still a reading with a value, so it is reported
                    // as Supported with the text "offline".
                    return Text("ollama.state", resp.IsSuccessStatusCode ? "online" : "offline");
                }
            }
            catch
            {
                // Because "offline" is non-blank, this reading is also Supported, and the reason
                // argument is not used.
                return Text("ollama.state", "offline", "no answer at 127.0.0.1:11434");
            }
        }

        /// <summary>
        /// Returns the command's standard output, or null on any failure: the process could not
        /// start, it exceeded the time limit, or the output read did not finish within 2 seconds.
        /// </summary>
        private static string Run(string file, string args, int seconds)
        {
            try
            {
                var psi = new ProcessStartInfo(file, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return null;
                    var read = p.StandardOutput.ReadToEndAsync();
                    // A process that does not exit within the limit is killed, and its partial
                    // output is discarded.
                    if (!p.WaitForExit(seconds * 1000)) { try { p.Kill(); } catch { } return null; }
                    try { return read.Wait(2000) ? read.Result : null; } catch { return null; }
                }
            }
            catch { return null; }
        }
    }
}
