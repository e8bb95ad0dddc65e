using System;
using System.Media;
using System.Speech.Synthesis;
using System.Threading;

namespace WeatherAlarmApp
{
    /// <summary>
    /// Speaks the wake-up message with Windows' speech engine, in a Chinese voice when one is
    /// installed.
    /// </summary>
    public static class TtsService
    {
        /// <summary>
        /// Plays repeat rounds: the alarm sound when cfg.AlarmSound, then the text. cfg's interval
        /// of silence lies between rounds, not after the last one.
        /// </summary>
        public static void Play(string text, AppConfig cfg, int repeat)
        {
            using (SpeechSynthesizer synth = CreateSynthesizer())
            {
                synth.Volume = cfg.Volume;
                synth.Rate = cfg.Rate;
                for (int round = 0; round < repeat; round++)
                {
                    if (round > 0)
                    {
                        Thread.Sleep(cfg.IntervalSeconds * 1000);
                    }
                    if (cfg.AlarmSound)
                    {
                        PlayAlarmSound();
                    }
                    synth.Speak(text);
                }
            }
        }

        /// <summary>
        /// The last resort after an unexpected error: needs no saved config, so it uses the
        /// defaults.
        /// </summary>
        public static void EmergencyAlarm()
        {
            Play("闹钟时间到了，该起床了！", new AppConfig(), 1);
        }

        public static string GetVoiceInfoText()
        {
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
            {
                // Without a Chinese voice, Play speaks with the default one.
                VoiceInfo voice = FindChineseVoice(synth) ?? synth.Voice;
                return voice == null ? "未安装语音" : voice.Name + "（" + voice.Culture.Name + "）";
            }
        }

        private static SpeechSynthesizer CreateSynthesizer()
        {
            SpeechSynthesizer synth = new SpeechSynthesizer();
            VoiceInfo voice = FindChineseVoice(synth);
            if (voice != null)
            {
                synth.SelectVoice(voice.Name);
            }
            return synth;
        }

        private static VoiceInfo FindChineseVoice(SpeechSynthesizer synth)
        {
            foreach (InstalledVoice installed in synth.GetInstalledVoices())
            {
                if (installed.Enabled && installed.VoiceInfo.Culture.Name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase))
                {
                    return installed.VoiceInfo;
                }
            }
            return null;
        }

        private static void PlayAlarmSound()
        {
            // The system sound plays asynchronously, so the speech waits a moment for it.
            SystemSounds.Exclamation.Play();
            Thread.Sleep(1500);
        }
    }
}
