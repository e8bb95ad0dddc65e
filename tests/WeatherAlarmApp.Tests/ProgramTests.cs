/*
 * Checks the command-line front end outside the alarm roles. An unknown role, a missing role value
 * or an unknown option makes it exit with 2. --selftest and --diag exit with 0 and hand back a
 * report, which is searched for expected lines.
 */
using System.IO;
using Xunit;

namespace WeatherAlarmApp.Tests
{
    [Collection("Program")]
    public class ProgramTests
    {
        private readonly ProgramFixture fx;

        public ProgramTests(ProgramFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void UnknownRoleOrOption_ExitsWith2_AndLogsTheRole()
        {
            fx.Reset(34.2, 117.3);
            Assert.Equal(2, fx.RunMain("--run", "snow"));
            Assert.Contains("[unknown] 无效的闹钟类型：snow", fx.LastLogLine());
            // With no value after --run, the role is logged as (null) and the run still returns 2
            // rather than throwing.
            Assert.Equal(2, fx.RunMain("--run"));
            Assert.Contains("无效的闹钟类型：(null)", fx.LastLogLine());
            Assert.Equal(2, fx.RunMain("--bogus"));
        }

        [Fact]
        public void SelfTest_PassesEveryCheck_AndNamesTheVoice()
        {
            fx.Reset(34.2, 117.3);
            string report;
            // The out overload hands back the report text for the checks below.
            Assert.Equal(0, fx.RunMain(out report, "--selftest"));
            Assert.Contains("结果：全部通过", report);
            Assert.Contains("界面语音引擎：espeak-ng Mandarin（zh-CN）", report);
            Assert.Contains("实时天气（徐州市泉山区）：source=open-meteo", report);
        }

        [Fact]
        public void Diag_ReportsTheDataFolderWritable()
        {
            fx.Reset(34.2, 117.3);
            string report;
            Assert.Equal(0, fx.RunMain(out report, "--diag"));
            Assert.Contains("ARGS=--diag", report);
            Assert.Contains("DataDir_WRITE=OK (" + AppConfig.DataDir + ")", report);
        }
    }
}
