/*
 * Tests the task options by running the program with one option and reading back two things: the
 * result file, which starts with OK| or FAIL| and then the option and a message, and the task list
 * from TaskSchedulerHelper.Query(). Most tests install the smart pair first through InstallSmart,
 * then run one more option and check each role's task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xunit;

namespace WeatherAlarmApp.Tests
{
    /// <summary>
    /// The elevated copy's task operations, against the schtasks.exe stand-in.
    /// </summary>
    [Collection("Program")]
    public class TaskTests
    {
        private readonly ProgramFixture fx;

        public TaskTests(ProgramFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Indexes the queried tasks by role, and a repeated role overwrites the earlier entry.
        /// Query also lists roles with no task (Exists false), which is why tasks["fixed"] can be
        /// read after a smart install.
        /// </summary>
        private Dictionary<string, TaskStatus> Query()
        {
            Dictionary<string, TaskStatus> byRole = new Dictionary<string, TaskStatus>();
            foreach (TaskStatus task in TaskSchedulerHelper.Query()) byRole[task.Role] = task;
            return byRole;
        }

        private void Operation(string operation, string expectedResult)
        {
            // Exit code 0 is expected exactly when the result starts with OK|, and 1 otherwise, so
            // one helper checks both success and failure.
            Assert.Equal(expectedResult.StartsWith("OK|") ? 0 : 1, fx.RunMain(operation));
            Assert.StartsWith(expectedResult, File.ReadAllText(AppConfig.ResultPath));
        }

        private AppConfig InstallSmart()
        {
            AppConfig cfg = fx.Reset(34.2, 117.3);
            cfg.RainTime = "06:45";
            cfg.ClearTime = "07:15";
            // Only index 2 is set, and the rain task's next run is asserted to be a Wednesday, so
            // index 0 is Monday.
            cfg.Weekdays = new bool[] { false, false, true, false, false, false, false };
            cfg.Save();
            Operation("--install-tasks", "OK|--install-tasks|");
            return cfg;
        }

        [Fact]
        public void InstallSmart_RegistersRainAndClear_AndAFixedInstallReplacesThem()
        {
            AppConfig cfg = InstallSmart();
            Dictionary<string, TaskStatus> tasks = Query();
            Assert.True(tasks["rain"].Exists && tasks["rain"].Enabled);
            Assert.True(tasks["clear"].Exists && tasks["clear"].Enabled);
            Assert.False(tasks["fixed"].Exists);
            // NextRunText is parsed with en-US rules. For example, rain must come back as a
            // Wednesday at 06:45.
            DateTime rainNext = DateTime.Parse(tasks["rain"].NextRunText, CultureInfo.GetCultureInfo("en-US"));
            DateTime clearNext = DateTime.Parse(tasks["clear"].NextRunText, CultureInfo.GetCultureInfo("en-US"));
            Assert.Equal(new TimeSpan(6, 45, 0), rainNext.TimeOfDay);
            Assert.Equal(new TimeSpan(7, 15, 0), clearNext.TimeOfDay);
            Assert.Equal(DayOfWeek.Wednesday, rainNext.DayOfWeek);

            // Reinstalling in fixed mode must delete the rain and clear tasks as well as add the
            // fixed one.
            cfg.Mode = AlarmMode.Fixed;
            cfg.Save();
            Operation("--install-tasks", "OK|--install-tasks|");
            tasks = Query();
            Assert.False(tasks["rain"].Exists || tasks["clear"].Exists);
            Assert.True(tasks["fixed"].Exists);
        }

        [Fact]
        public void DisableThenEnable_FlipsEveryTask()
        {
            InstallSmart();
            Operation("--disable-tasks", "OK|--disable-tasks|已暂停 2 个计划任务");
            Assert.False(Query()["rain"].Enabled || Query()["clear"].Enabled);
            // A disabled task reports an empty NextRunText.
            Assert.Equal("", Query()["rain"].NextRunText);
            Operation("--enable-tasks", "OK|--enable-tasks|已恢复 2 个计划任务");
            Assert.True(Query()["rain"].Enabled && Query()["clear"].Enabled);
        }

        [Fact]
        public void DisableLegacy_DisablesOtherWeatherAlarmTasks_AndLeavesOursAlone()
        {
            InstallSmart();
            // Registers a task under a name the app does not use, with the schtasks.exe in
            // StubsDir, so FindLegacyTasks has one to return, with a leading backslash.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(fx.StubsDir, "schtasks.exe"),
                "/Create /TN WeatherAlarm_Morning /TR \"powershell.exe -File weather.ps1\" /SC WEEKLY /D MON /ST 07:00");
            psi.UseShellExecute = false;
            using (Process process = Process.Start(psi)) process.WaitForExit();
            Assert.Equal(new List<string> { "\\WeatherAlarm_Morning" }, TaskSchedulerHelper.FindLegacyTasks());

            Operation("--disable-legacy", "OK|--disable-legacy|已停用旧版任务：\\WeatherAlarm_Morning");
            Assert.Empty(TaskSchedulerHelper.FindLegacyTasks());
            Assert.True(Query()["rain"].Enabled);
        }

        [Fact]
        public void Uninstall_LeavesNoTask()
        {
            InstallSmart();
            Operation("--uninstall-tasks", "OK|--uninstall-tasks|已删除 2 个计划任务");
            Assert.DoesNotContain(TaskSchedulerHelper.Query(), task => task.Exists);
        }

        [Fact]
        public void FailingSchtasksCall_ComesBackAsFail_WithItsMessage()
        {
            AppConfig cfg = fx.Reset(34.2, 117.3);
            // With all seven days false, the weekly /D argument has no value, and schtasks' own
            // error text is carried into the FAIL result.
            cfg.Weekdays = new bool[7];
            cfg.Save();
            Operation("--install-tasks", "FAIL|--install-tasks|注册计划任务失败：ERROR: Invalid syntax. Value expected for '/D'.");
            Assert.False(Query()["rain"].Exists);
        }
    }
}
