// Stand-in for System.Speech.Synthesis (Mono ships no System.Speech): only the members Lyra.Desktop's
// MainForm calls. The installed voices are espeak-ng's (`espeak-ng --voices`); speech is an espeak-ng process.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace System.Speech.Synthesis
{
    public enum VoiceGender { NotSet, Male, Female, Neutral }

    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name, VoiceGender gender, string file) { Name = name; Gender = gender; File = file; }
        public string Name { get; }
        public VoiceGender Gender { get; }
        internal string File { get; }
    }

    public sealed class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; }
        public VoiceInfo VoiceInfo { get; }
        public bool Enabled => true;
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private VoiceInfo voice;
        private Process speaking;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            var list = new List<InstalledVoice>();
            // Pty Language Age/Gender VoiceName File [Other Languages]
            foreach (var line in Run("--voices").Split('\n').Skip(1))
            {
                var c = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (c.Length < 5) continue;
                var gender = c[2].EndsWith("F") ? VoiceGender.Female : c[2].EndsWith("M") ? VoiceGender.Male : VoiceGender.NotSet;
                list.Add(new InstalledVoice(new VoiceInfo(c[3], gender, c[4])));
            }
            return list.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            voice = GetInstalledVoices().Select(v => v.VoiceInfo).FirstOrDefault(v => v.Name == name)
                    ?? throw new ArgumentException("No installed voice is named " + name + ".");
        }

        /// <summary>espeak-ng plays on the default audio device unless told otherwise.</summary>
        public void SetOutputToDefaultAudioDevice() { }

        public void SpeakAsync(string textToSpeak)
        {
            var psi = new ProcessStartInfo("espeak-ng", voice == null ? "--stdin" : "--stdin -v " + voice.File)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            var p = Process.Start(psi);
            p.StandardInput.Write(textToSpeak);
            p.StandardInput.Close();
            p.ErrorDataReceived += (_, _) => { };
            p.BeginErrorReadLine();
            speaking = p;
        }

        public void SpeakAsyncCancelAll()
        {
            try { if (speaking != null && !speaking.HasExited) speaking.Kill(); } catch (InvalidOperationException) { }
            speaking = null;
        }

        public void Dispose() => SpeakAsyncCancelAll();

        private static string Run(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardOutput = true });
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
    }
}
