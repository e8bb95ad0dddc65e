// Stand-in for Windows' speech engine: System.Speech.Synthesis.SpeechSynthesizer with only the
// members that WeatherAlarmApp calls, speaking through espeak-ng.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Speech.Synthesis
{
    public class SpeechSynthesizer : IDisposable
    {
        // espeak-ng's Mandarin, the one voice this stand-in has.
        private static readonly VoiceInfo Mandarin = new VoiceInfo("espeak-ng Mandarin", "cmn", new CultureInfo("zh-CN"));

        private VoiceInfo voice = Mandarin;

        // 0 to 100, as in System.Speech.
        public int Volume { get; set; } = 100;

        // -10 to 10, as in System.Speech.
        public int Rate { get; set; }

        public VoiceInfo Voice
        {
            get { return voice; }
        }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new List<InstalledVoice> { new InstalledVoice(Mandarin) }.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            if (name != Mandarin.Name)
            {
                throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", "name");
            }
            voice = Mandarin;
        }

        /// <summary>
        /// Speaks synchronously. With SPEECH_STUB_DIR set, the speech goes to the next numbered
        /// .wav there, beside a .txt with the text; otherwise to the sound device.
        /// </summary>
        public void Speak(string textToSpeak)
        {
            string dir = Environment.GetEnvironmentVariable("SPEECH_STUB_DIR");
            string textFile;
            string wavArgument = "";
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
                string stem = Path.Combine(dir, (Directory.GetFiles(dir, "*.wav").Length + 1).ToString("D3"));
                textFile = stem + ".txt";
                wavArgument = " -w \"" + stem + ".wav\"";
            }
            else
            {
                textFile = Path.GetTempFileName();
            }
            File.WriteAllText(textFile, textToSpeak, new UTF8Encoding(false));

            // Volume 100 is espeak-ng's normal amplitude; each step of Rate changes the speed by
            // a factor of 3^(1/10), so -10 and 10 are a third and three times the normal 175 words
            // a minute.
            int speed = (int)Math.Round(175 * Math.Pow(3, Rate / 10.0));
            string arguments = string.Format(CultureInfo.InvariantCulture, "-v {0} -a {1} -s {2}{3} -f \"{4}\"",
                voice.Id, Volume, Math.Max(80, speed), wavArgument, textFile);
            ProcessStartInfo psi = new ProcessStartInfo("espeak-ng", arguments);
            psi.UseShellExecute = false;
            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
            }
            if (string.IsNullOrEmpty(dir))
            {
                File.Delete(textFile);
            }
        }

        public void Dispose()
        {
        }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public VoiceInfo VoiceInfo { get; private set; }

        public bool Enabled
        {
            get { return true; }
        }
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, string id, CultureInfo culture)
        {
            Name = name;
            Id = id;
            Culture = culture;
        }

        public string Name { get; private set; }

        // The voice's espeak-ng name.
        public string Id { get; private set; }

        public CultureInfo Culture { get; private set; }
    }
}
