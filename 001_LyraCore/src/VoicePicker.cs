using System.Collections.Generic;
using System.Linq;

namespace Lyra.Core
{
    /// <summary>A voice installed on this computer.</summary>
    public sealed record InstalledVoice(string Name, string Gender);

    public static class VoicePicker
    {
        /// <summary>The saved voice while it is installed, else the first female voice, else the first; null when none is installed.</summary>
        public static string? Pick(List<InstalledVoice> installed, string? saved) =>
            installed.FirstOrDefault(v => v.Name == saved)?.Name
            ?? installed.FirstOrDefault(v => v.Gender == "Female")?.Name
            ?? installed.FirstOrDefault()?.Name;
    }
}
