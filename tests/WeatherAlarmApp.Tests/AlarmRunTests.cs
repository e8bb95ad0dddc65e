/*
 * Runs the program's entry point with "--run ROLE" for the fixed, rain and clear roles and checks
 * each run's exit code, the text it spoke and its last log line. Each test resets to one place's
 * coordinates, may edit and save the config, then runs one role or two in order. Where there are
 * two runs, rain comes before clear, and the clear run's result names the rain slot's outcome. The
 * Program collection makes xUnit run these tests one at a time, since they share the config, the
 * log file and process-wide environment variables.
 */
using System;
using Xunit;

namespace WeatherAlarmApp.Tests
{
    /// <summary>
    /// The scheduled tasks' "--run ROLE" against the weather stand-in's places: 徐州 has a wet
    /// morning, 南京 a dry one.
    /// </summary>
    [Collection("Program")]
    public class AlarmRunTests
    {
        private const double XuzhouLat = 34.2044, XuzhouLon = 117.2859;
        private const double NanjingLat = 32.0617, NanjingLon = 118.7778;
        private readonly ProgramFixture fx;

        public AlarmRunTests(ProgramFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void RunFixed_SpeaksTheMessage_OnceForEachSavedRound()
        {
            AppConfig cfg = fx.Reset(XuzhouLat, XuzhouLon);
            // Two rounds means exactly two spoken entries, each holding the same full message.
            cfg.Repeat = 2;
            // RunMain receives only arguments, so the edited config has to be saved for the run to
            // see it.
            cfg.Save();
            Assert.Equal(0, fx.RunMain("--run", "fixed"));
            string[] spoken = fx.Spoken();
            Assert.Equal(2, spoken.Length);
            Assert.Equal(spoken[0], spoken[1]);
            Assert.StartsWith("早上好！现在是七点半。", spoken[0]);
            Assert.Contains("徐州市泉山区今天早上七点到九点有小雨", spoken[0]);
            Assert.EndsWith("RESULT=RANG_FIXED_DONE", fx.LastLogLine());
        }

        [Fact]
        public void WetMorning_RainSlotRings_ClearSlotStaysSilent()
        {
            fx.Reset(XuzhouLat, XuzhouLon);
            Assert.Equal(0, fx.RunMain("--run", "rain"));
            // The WEATHER line is written before the result line, so the whole log is searched
            // instead of LastLogLine().
            Assert.Contains("WEATHER source=open-meteo desc=阴转小雨", System.IO.File.ReadAllText(AppConfig.LogPath));
            Assert.EndsWith("RESULT=RANG_RAIN_DONE", fx.LastLogLine());
            Assert.Contains("出门请带好雨具", fx.Spoken()[0]);

            Assert.Equal(0, fx.RunMain("--run", "clear"));
            Assert.EndsWith("[clear] RESULT=SKIP_RAIN_LATE", fx.LastLogLine());
            // Still one entry: Spoken() keeps the rain run's message, and the silent clear run
            // adds nothing to it.
            Assert.Single(fx.Spoken());
        }

        [Fact]
        public void DryMorning_RainSlotStaysSilent_ClearSlotRings()
        {
            fx.Reset(NanjingLat, NanjingLon);
            Assert.Equal(0, fx.RunMain("--run", "rain"));
            Assert.EndsWith("[rain] RESULT=SKIP_CLEAR_EARLY", fx.LastLogLine());
            Assert.Empty(fx.Spoken());

            Assert.Equal(0, fx.RunMain("--run", "clear"));
            Assert.EndsWith("RESULT=RANG_CLEAR_DONE", fx.LastLogLine());
            Assert.Contains("天气不错，适合出行", fx.Spoken()[0]);
        }

        [Fact]
        public void WeatherDown_RainSlotRingsFailSafe_ThenClearSlotStaysSilent()
        {
            fx.Reset(XuzhouLat, XuzhouLon);
            // Sends the weather request to a loopback port from FreePort(), where no weather can
            // be fetched. The variable applies to the whole process.
            Environment.SetEnvironmentVariable("WEATHERALARMAPP_API", "http://127.0.0.1:" + ProgramFixture.FreePort());
            Assert.Equal(0, fx.RunMain("--run", "rain"));
            Assert.EndsWith("RESULT=FAILSAFE_DONE", fx.LastLogLine());
            Assert.Contains("天气数据暂时获取失败", fx.Spoken()[0]);

            Assert.Equal(0, fx.RunMain("--run", "clear"));
            // After a fail-safe rain alarm the clear slot skips with its own reason, so that
            // morning rings only once.
            Assert.EndsWith("[clear] RESULT=SKIP_WEATHER_FAIL", fx.LastLogLine());
            Assert.Single(fx.Spoken());
        }
    }
}
