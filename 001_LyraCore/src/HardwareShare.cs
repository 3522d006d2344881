using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lyra.Core
{
    /// <summary>Availability for a hardware field. Unknown is reported and is NEVER zero.</summary>
    public enum Availability { Supported, Unavailable, PermissionNeeded }

    /// <summary>One bounded hardware reading. Numbers stay numbers; nothing is inferred from text.</summary>
    public readonly record struct HardwareReading(
        string Id,
        double? Number,
        string Text,
        Availability Availability,
        string Detail = null);

    /// <summary>
    /// The small, vetted payload shared with the bridge. Pure: the sender reads the hardware and asks
    /// ShouldShare; BuildPayload turns the bounded readings into the bridge protocol body.
    /// </summary>
    public static class HardwareShare
    {
        public const string DeviceLabel = "dell-7760-windows";
        public const int MinIntervalMinutes = 1;
        public const int MaxIntervalMinutes = 1440;    // a day; never unbounded
        public const int MaxReadings = 80;             // the known vetted set is 16
        private static readonly int MaxDetailChars = 200;

        // Exactly the sixteen vetted readings; no id outside these is ever sent.
        private static readonly string[] NumericIds =
        {
            "cpu.usage", "mem.total", "mem.used", "mem.usage",
            "disk.c.free", "disk.c.usage", "disk.d.free", "disk.d.usage",
            "gpu.util", "gpu.vram_used", "gpu.vram_total", "gpu.temp", "battery.charge",
        };
        private static readonly string[] StateIds =
        {
            "ollama.state", "battery.state", "disk.smart_health",
        };
        private static readonly HashSet<string> Numeric = new(NumericIds, StringComparer.Ordinal);
        private static readonly HashSet<string> State = new(StateIds, StringComparer.Ordinal);
        // The COMPLETE reportable set, kept public so a test can prove no id outside it is emitted.
        public static readonly IReadOnlyCollection<string> Reportable =
            NumericIds.Concat(StateIds).ToList().AsReadOnly();

        private static readonly Regex Tokenish = new("[A-Za-z0-9+/_\\-]{24,}", RegexOptions.Compiled);
        private static readonly Regex DrivePath = new(@"[A-Za-z]:[\\/]", RegexOptions.Compiled);
        // Words that mark a detail as sensitive; such a detail is dropped.
        private static readonly string[] BannedWords =
        {
            "bearer", "secret", "token", "password", "passphrase", "apikey", "api_key", "credential", "-----begin",
        };

        /// <summary>True for an id from the known hardware set; the collector emits only these.</summary>
        public static bool IsReportable(string id) => Numeric.Contains(id) || State.Contains(id);

        public static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// Local scrub for the optional display string. Refuses secrets, bearer/token words and full
        /// drive paths; returns null when nothing genuinely useful remains.
        /// </summary>
        public static string SanitizeDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return null;
            // One line: newlines are flattened to spaces before the length cap so even a long
            // multi-line string reduces to text the scrub below can see.
            var d = detail.Replace("\r", " ").Replace("\n", " ").Trim();
            if (d.Length == 0) return null;
            if (d.Length > MaxDetailChars) d = d.Substring(0, MaxDetailChars);
            var lower = d.ToLowerInvariant();
            if (BannedWords.Any(w => lower.Contains(w))) return null;
            if (Tokenish.IsMatch(d) || DrivePath.IsMatch(d)) return null;
            return d;
        }

        private static string SafeDevice(string device)
        {
            var safe = SanitizeDetail(device);
            return string.IsNullOrEmpty(safe) ? DeviceLabel : safe;
        }

        /// <summary>The bridge protocol body for the readings. Capped and parseable; unknown is explicit.</summary>
        public static string BuildPayload(IReadOnlyList<HardwareReading> readings, string device = null)
        {
            // Hand-built: every string value is escaped by the serializer; state text is bounded.
            var sb = new StringBuilder();
            sb.Append("{\"action\":\"push_sensors\",\"device\":")
              .Append(JsonSerializer.Serialize(SafeDevice(device))).Append(",\"sensors\":[");
            var sent = new HashSet<string>(StringComparer.Ordinal);
            var first = true;
            foreach (var r in readings)
            {
                if (sent.Count >= MaxReadings) break;
                if (!IsReportable(r.Id) || !sent.Add(r.Id)) continue; // unvetted name or duplicate: skip

                string value;
                string availability;
                if (r.Availability != Availability.Supported)
                {
                    value = "null";
                    availability = r.Availability == Availability.PermissionNeeded
                        ? "permission-needed" : "unavailable";
                }
                else if (State.Contains(r.Id))
                {
                    var t = (r.Text ?? "").Trim();
                    if (t.Length == 0) { value = "null"; availability = "unavailable"; }
                    else
                    {
                        value = JsonSerializer.Serialize(t.Length > 40 ? t.Substring(0, 40) : t);
                        availability = "supported";
                    }
                }
                else if (Numeric.Contains(r.Id))
                {
                    if (r.Number is { } num && IsFinite(num))
                    {
                        value = num.ToString("R", CultureInfo.InvariantCulture); // round-trip, no exponent loss
                        availability = "supported";
                    }
                    else { value = "null"; availability = "unavailable"; }
                }
                else continue; // not a vetted reading: never sent

                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":").Append(JsonSerializer.Serialize(r.Id))
                  .Append(",\"value\":").Append(value)
                  .Append(",\"availability\":").Append(JsonSerializer.Serialize(availability));
                var d = SanitizeDetail(r.Detail);
                if (d != null) sb.Append(",\"detail\":").Append(JsonSerializer.Serialize(d));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        public static int IntervalMinutes(int requested) =>
            requested < MinIntervalMinutes ? MinIntervalMinutes
            : requested > MaxIntervalMinutes ? MaxIntervalMinutes : requested;

        /// <summary>Pure schedule decision: only when sharing is explicitly on AND consent is given AND the interval is due.</summary>
        public static bool ShouldShare(bool enabled, bool consented, DateTime nowUtc, DateTime? lastSentUtc, int requestedIntervalMinutes)
        {
            if (!enabled || !consented) return false;
            if (lastSentUtc is null) return true;
            var elapsed = nowUtc - lastSentUtc.Value;
            if (elapsed < TimeSpan.Zero) return true; // clock went backwards: a late share beats a missed one
            return elapsed.TotalSeconds >= IntervalMinutes(requestedIntervalMinutes) * 60.0;
        }

        /// <summary>How many readings the bridge accepted, from the response; 0 when unreadable.</summary>
        public static int AcceptedFromResponse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("accepted", out var acc) && acc.ValueKind == JsonValueKind.Number)
                    return acc.GetInt32();
            }
            catch
            {
                // bridge error shape unknown: report nothing accepted
            }
            return 0;
        }
    }
}
