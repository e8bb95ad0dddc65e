/*
 * Runs one alarm slot named "rain", "clear" or "fixed". It loads the settings, stops on
 * non-workdays, fetches the morning weather and asks Decide whether to ring. When the answer is
 * yes, it speaks a Chinese message built by BuildMessage through TtsService. Every step is
 * appended to a shared log file, and that log also serves as state: HasRungToday scans it so that
 * a later clear slot can tell whether the rain slot already rang after a weather failure. SelfTest
 * runs Decide and BuildMessage against synthetic weather. Exit codes are 0 for rang or skipped, 2
 * for an unknown role and 1 for a fatal error.
 */
using System;
using System.IO;
using System.Text;

namespace WeatherAlarmApp
{
    /// <summary>
    /// Outcome of Decide; Result is the tag written after "RESULT=" in the log, and HasRungToday
    /// later searches for these tags.
    /// </summary>
    public class Decision
    {
        public bool ShouldRing;
        public bool WeatherFailed;
        public string Result = "";
    }

    public static class AlarmRunner
    {
        /// <summary>
        /// Entry point for one scheduled slot; returns the process exit code described at the top
        /// of the file.
        /// </summary>
        public static int Run(string role)
        {
            string normalized = NormalizeRole(role);
            // An unrecognised role is rejected before any config or network access and is logged
            // under the role "unknown".
            if (normalized == null)
            {
                AppendLog("unknown", "无效的闹钟类型：" + (role == null ? "(null)" : role));
                return 2;
            }

            try
            {
                AppConfig cfg = AppConfig.Load();
                DateTime now = DateTime.Now;

                if (!cfg.IsWorkday(now))
                {
                    AppendLog(normalized, "RESULT=SKIP_NOT_WORKDAY");
                    return 0;
                }

                // Read before this run writes any log line, so only earlier runs today can count;
                // Decide consults it only for the clear slot when the weather fetch fails.
                bool rainAlreadyRang = HasRungToday("rain");

                WeatherSnapshot wx = null;
                string fetchError = null;
                // A fetch failure is captured rather than thrown, so the failsafe branch of Decide
                // handles it instead of the fatal handler below.
                try
                {
                    wx = WeatherService.GetMorningWeather(cfg);
                }
                catch (Exception ex)
                {
                    fetchError = ex.Message;
                }

                Decision decision = Decide(cfg, normalized, wx, fetchError != null, rainAlreadyRang);

                if (wx != null)
                {
                    AppendLog(normalized, "WEATHER " + wx.ToString());
                }
                if (fetchError != null)
                {
                    AppendLog(normalized, "WARN 天气获取失败：" + fetchError);
                }

                if (!decision.ShouldRing)
                {
                    AppendLog(normalized, "RESULT=" + decision.Result);
                    return 0;
                }

                // Logged before playback, so HasRungToday counts this ring even if TtsService.Play
                // later throws.
                AppendLog(normalized, "RESULT=" + decision.Result);
                string message = BuildMessage(cfg, normalized, wx, decision.WeatherFailed);

                int repeat = cfg.Repeat;
                // Guards against a non-positive repeat count so playback happens at least once.
                if (repeat < 1)
                {
                    repeat = 1;
                }
                TtsService.Play(message, cfg, repeat);
                AppendLog(normalized, "RESULT=" + decision.Result + "_DONE");
                return 0;
            }
            catch (Exception ex)
            {
                AppendLog(normalized, "FATAL " + ex.Message);
                try
                {
                    TtsService.EmergencyAlarm();
                }
                catch
                {
                }
                return 1;
            }
        }

        /// <summary>
        /// Trims and lower-cases the input, so " Rain " becomes "rain"; null, empty or any other
        /// word gives null.
        /// </summary>
        public static string NormalizeRole(string role)
        {
            if (string.IsNullOrEmpty(role))
            {
                return null;
            }
            string lower = role.Trim().ToLowerInvariant();
            if (lower == "rain" || lower == "clear" || lower == "fixed")
            {
                return lower;
            }
            return null;
        }

        /// <summary>
        /// Pure decision table. When the weather is missing, rain and fixed always ring with
        /// FAILSAFE, and clear rings only if the rain slot has not rung today. With weather
        /// present, fixed always rings, rain rings only on precipitation, and clear rings only
        /// without it, so on a normal day exactly one of the rain and clear slots rings.
        /// </summary>
        public static Decision Decide(AppConfig cfg, string role, WeatherSnapshot wx, bool weatherFailed, bool rainAlreadyRang)
        {
            Decision d = new Decision();
            d.WeatherFailed = weatherFailed;

            if (weatherFailed || wx == null)
            {
                if (role == "rain" || role == "fixed")
                {
                    d.ShouldRing = true;
                    d.Result = "FAILSAFE";
                }
                else
                {
                    d.ShouldRing = !rainAlreadyRang;
                    d.Result = d.ShouldRing ? "FAILSAFE" : "SKIP_WEATHER_FAIL";
                }
                return d;
            }

            bool precip = wx.IsPrecip;

            if (role == "fixed")
            {
                d.ShouldRing = true;
                d.Result = "RANG_FIXED";
                return d;
            }

            if (role == "rain")
            {
                if (precip)
                {
                    d.ShouldRing = true;
                    d.Result = "RANG_RAIN";
                }
                else
                {
                    d.ShouldRing = false;
                    d.Result = "SKIP_CLEAR_EARLY";
                }
                return d;
            }

            // role == "clear"
            if (precip)
            {
                d.ShouldRing = false;
                d.Result = "SKIP_RAIN_LATE";
            }
            else
            {
                d.ShouldRing = true;
                d.Result = "RANG_CLEAR";
            }
            return d;
        }

        /// <summary>
        /// Picks the slot's configured time by role, with any role other than rain or clear using
        /// FixedTime. It then chooses one of four templates: weather failure, precipitation, the
        /// fixed role in dry weather, or the clear role in dry weather.
        /// </summary>
        public static string BuildMessage(AppConfig cfg, string role, WeatherSnapshot wx, bool weatherFailed)
        {
            string alarmTime;
            if (role == "rain")
            {
                alarmTime = TimePhraseZh(cfg.RainTime);
            }
            else if (role == "clear")
            {
                alarmTime = TimePhraseZh(cfg.ClearTime);
            }
            else
            {
                alarmTime = TimePhraseZh(cfg.FixedTime);
            }

            string dateText = FormatDateZh(DateTime.Now);
            string region = cfg.RegionName;
            string windowText = WindowTextZh(cfg);

            if (weatherFailed || wx == null)
            {
                return string.Format("早上好！现在是{0}。今天是{1}。{2}{3}的天气数据暂时获取失败，出门前请自己确认一下天气。该起床了！", alarmTime, dateText, region, windowText);
            }

            string tempText = TempText(wx.TempMin);
            string maxText = TempText(wx.TempMax);

            if (wx.IsPrecip)
            {
                string popText = "";
                // The precipitation probability is mentioned only at 30% or more and is rounded,
                // so 75 is spoken as 75% and 20 is omitted.
                if (wx.Pop >= 30)
                {
                    popText = string.Format("，降水概率{0}%", (int)Math.Round(wx.Pop));
                }
                string precipName = wx.PrecipDescription;
                // Falls back to the general description when no precipitation-specific text is
                // present.
                if (string.IsNullOrEmpty(precipName))
                {
                    precipName = wx.Description;
                }
                return string.Format("早上好！现在是{0}。今天是{1}。{2}{3}有{4}，气温{5}到{6}{7}。雨雪天气，路面湿滑，出门请带好雨具，骑车开车注意安全，最好适当早出门。该起床了！", alarmTime, dateText, region, windowText, precipName, tempText, maxText, popText);
            }

            if (role == "fixed")
            {
                return string.Format("早上好！现在是{0}。今天是{1}。{2}{3}{4}，气温{5}到{6}。闹钟到点了，该起床了，祝你今天工作顺利！", alarmTime, dateText, region, windowText, wx.Description, tempText, maxText);
            }

            return string.Format("早上好！现在是{0}。今天是{1}。{2}{3}{4}，气温{5}到{6}。天气不错，适合出行。该起床了，祝你今天工作顺利！", alarmTime, dateText, region, windowText, wx.Description, tempText, maxText);
        }

        /// <summary>
        /// Builds the message with no weather and the failure flag set, so it always uses the
        /// weather-failure template.
        /// </summary>
        public static string FailSafeMessage(AppConfig cfg, string role)
        {
            return BuildMessage(cfg, role, null, true);
        }

        private static string FormatDateZh(DateTime now)
        {
            string[] weeks = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
            // DayOfWeek numbers Sunday as 0, which matches the array starting with Sunday.
            return string.Format("{0}月{1}日，{2}", now.Month, now.Day, weeks[(int)now.DayOfWeek]);
        }

        private static readonly string[] HourNames = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十", "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十", "二十一", "二十二", "二十三" };

        /// <summary>
        /// Hours 0 to 23 map to Chinese numerals; any other value falls back to digits, so a window
        /// end of 24 is spoken as "24".
        /// </summary>
        public static string HourTextZh(int hour)
        {
            if (hour >= 0 && hour < HourNames.Length)
            {
                return HourNames[hour];
            }
            return hour.ToString();
        }

        /// <summary>
        /// An unparsable string falls back to 7:00. Whole and half hours get fixed endings, and
        /// other minutes are spelled out; for example "07:45" gives hour 7 and minute 45, which
        /// MinuteTextZh renders as forty plus five.
        /// </summary>
        public static string TimePhraseZh(string hhmm)
        {
            TimeSpan t;
            if (!TimeSpan.TryParse(hhmm, out t))
            {
                t = TimeSpan.FromHours(7);
            }

            string hourText = HourTextZh(t.Hours);
            if (t.Minutes == 0)
            {
                return hourText + "点整";
            }
            if (t.Minutes == 30)
            {
                return hourText + "点半";
            }
            return hourText + "点" + MinuteTextZh(t.Minutes) + "分";
        }

        /// <summary>
        /// Expects 1 to 59 because TimePhraseZh handles 0 and 30 itself. Tens are built from a
        /// fixed prefix plus HourTextZh of the remainder; for example 5 gets a zero prefix, and 17
        /// becomes ten plus seven.
        /// </summary>
        private static string MinuteTextZh(int minute)
        {
            if (minute < 10)
            {
                return "零" + HourTextZh(minute);
            }
            if (minute < 20)
            {
                if (minute == 10)
                {
                    return "十";
                }
                return "十" + HourTextZh(minute - 10);
            }
            if (minute == 20)
            {
                return "二十";
            }
            if (minute < 30)
            {
                return "二十" + HourTextZh(minute - 20);
            }
            if (minute == 30)
            {
                return "三十";
            }
            if (minute < 40)
            {
                return "三十" + HourTextZh(minute - 30);
            }
            if (minute == 40)
            {
                return "四十";
            }
            if (minute < 50)
            {
                return "四十" + HourTextZh(minute - 40);
            }
            if (minute == 50)
            {
                return "五十";
            }
            return "五十" + HourTextZh(minute - 50);
        }

        public static string WindowTextZh(AppConfig cfg)
        {
            return string.Format("今天早上{0}点到{1}点", HourTextZh(cfg.WindowStartHour), HourTextZh(cfg.WindowEndHour));
        }

        /// <summary>
        /// Rounds half away from zero, so -2.5 becomes -3 and is spoken with the below-zero prefix
        /// as 3, while 5.4 becomes 5.
        /// </summary>
        public static string TempText(double value)
        {
            int rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded < 0)
            {
                return "零下" + Math.Abs(rounded) + "度";
            }
            return rounded + "度";
        }

        /// <summary>
        /// Writes one line in the form "yyyy-MM-dd HH:mm:ss [role] text". HasRungToday relies on
        /// this date prefix and bracketed role. All errors are swallowed so that logging can never
        /// stop an alarm.
        /// </summary>
        public static void AppendLog(string role, string text)
        {
            try
            {
                string line = string.Format("{0} [{1}] {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), role, text);
                File.AppendAllText(AppConfig.LogPath, line + Environment.NewLine, new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>今日是否已经响过闹钟（用于天气获取失败时去重）</summary>
        public static bool HasRungToday(string role)
        {
            // Looks only at the last 400 log lines. It returns true for a line that starts with
            // today's date, carries the bracketed role, and contains a RANG_ or FAILSAFE result;
            // the _DONE lines match as well. Any read error is treated as not rung.
            try
            {
                if (!File.Exists(AppConfig.LogPath))
                {
                    return false;
                }
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string[] lines = File.ReadAllLines(AppConfig.LogPath, Encoding.UTF8);
                int start = Math.Max(0, lines.Length - 400);
                for (int i = start; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.StartsWith(today) && line.IndexOf("[" + role + "]", StringComparison.Ordinal) >= 0)
                    {
                        if (line.IndexOf("RESULT=RANG_", StringComparison.Ordinal) >= 0)
                        {
                            return true;
                        }
                        if (line.IndexOf("RESULT=FAILSAFE", StringComparison.Ordinal) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        // ===== 自测（不发声、不写日志） =====

        private static WeatherSnapshot SyntheticRain()
        {
            WeatherSnapshot w = new WeatherSnapshot();
            w.Source = "synthetic";
            w.Code = 61;
            w.Description = "小雨";
            w.PrecipDescription = "小雨";
            w.TempMin = 2;
            w.TempMax = 5;
            w.Rain = 3.2;
            w.Precip = 3.2;
            w.Snow = 0;
            w.Pop = 75;
            w.IsPrecip = true;
            w.WindowStart = 7;
            w.WindowEnd = 9;
            return w;
        }

        private static WeatherSnapshot SyntheticClear()
        {
            WeatherSnapshot w = new WeatherSnapshot();
            w.Source = "synthetic";
            w.Code = 1;
            w.Description = "晴间多云";
            w.PrecipDescription = "";
            w.TempMin = -2;
            w.TempMax = 4;
            w.Rain = 0;
            w.Precip = 0;
            w.Snow = 0;
            w.Pop = 5;
            w.IsPrecip = false;
            w.WindowStart = 7;
            w.WindowEnd = 9;
            return w;
        }

        /// <summary>
        /// Uses a fresh default AppConfig rather than the saved one, so the expected "seven to
        /// nine" window text depends on the defaults. It returns the number of failed checks and
        /// also reports the voice engine and a live weather fetch, whose failure is written into
        /// the report but not counted.
        /// </summary>
        public static int SelfTest(out string report)
        {
            StringBuilder sb = new StringBuilder();
            int fails = 0;
            AppConfig cfg = new AppConfig();
            WeatherSnapshot rain = SyntheticRain();
            WeatherSnapshot clear = SyntheticClear();

            AddCheck(sb, ref fails, "智能模式-雨雪-07:30档叫醒", Decide(cfg, "rain", rain, false, false), true, "RANG_RAIN");
            AddCheck(sb, ref fails, "智能模式-无雨雪-07:30档静默", Decide(cfg, "rain", clear, false, false), false, "SKIP_CLEAR_EARLY");
            AddCheck(sb, ref fails, "智能模式-雨雪-08:00档静默", Decide(cfg, "clear", rain, false, false), false, "SKIP_RAIN_LATE");
            AddCheck(sb, ref fails, "智能模式-无雨雪-08:00档叫醒", Decide(cfg, "clear", clear, false, false), true, "RANG_CLEAR");
            AddCheck(sb, ref fails, "固定模式-叫醒", Decide(cfg, "fixed", clear, false, false), true, "RANG_FIXED");
            AddCheck(sb, ref fails, "天气失败-雨雪档安全叫醒", Decide(cfg, "rain", null, true, false), true, "FAILSAFE");
            AddCheck(sb, ref fails, "天气失败-08:00档且07:30已响-静默", Decide(cfg, "clear", null, true, true), false, "SKIP_WEATHER_FAIL");
            AddCheck(sb, ref fails, "天气失败-08:00档且07:30未响-补叫醒", Decide(cfg, "clear", null, true, false), true, "FAILSAFE");

            string msgRain = BuildMessage(cfg, "rain", rain, false);
            string msgClear = BuildMessage(cfg, "clear", clear, false);
            string msgFail = FailSafeMessage(cfg, "rain");

            AddTextCheck(sb, ref fails, "雨雪消息包含气温和雨雪提醒", msgRain.IndexOf("气温", StringComparison.Ordinal) >= 0 && msgRain.IndexOf("雨具", StringComparison.Ordinal) >= 0, msgRain);
            AddTextCheck(sb, ref fails, "无雨雪消息包含出行提示", msgClear.IndexOf("气温", StringComparison.Ordinal) >= 0 && msgClear.IndexOf("适合出行", StringComparison.Ordinal) >= 0, msgClear);
            AddTextCheck(sb, ref fails, "兜底消息包含天气失败提示", msgFail.IndexOf("获取失败", StringComparison.Ordinal) >= 0, msgFail);
            AddTextCheck(sb, ref fails, "播报时段为早上七点到九点", msgClear.IndexOf("早上七点到九点", StringComparison.Ordinal) >= 0, msgClear);
            AddTextCheck(sb, ref fails, "气温零下显示正确", TempText(-2.5) == "零下3度" && TempText(-2.9) == "零下3度" && TempText(5.4) == "5度", TempText(-2.5) + "/" + TempText(-2.9) + "/" + TempText(5.4));
            AddTextCheck(sb, ref fails, "07:30 时间播报文案", TimePhraseZh("07:30") == "七点半" && TimePhraseZh("07:00") == "七点整", TimePhraseZh("07:30") + "/" + TimePhraseZh("07:00"));

            StringBuilder full = new StringBuilder();
            full.AppendLine("天气条件闹钟 自检报告 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            full.AppendLine("结果：" + (fails == 0 ? "全部通过" : fails + " 项失败"));
            full.AppendLine("----------------------------------------");
            full.Append(sb.ToString());
            full.AppendLine("----------------------------------------");
            full.AppendLine("界面语音引擎：" + TtsService.GetVoiceInfoText());

            try
            {
                WeatherSnapshot real = WeatherService.GetMorningWeather(cfg);
                full.AppendLine("实时天气（" + cfg.RegionName + "）：" + real.ToString());
            }
            catch (Exception ex)
            {
                full.AppendLine("实时天气获取失败：" + ex.Message);
            }

            report = full.ToString();
            return fails;
        }

        /// <summary>
        /// A check passes only when both the ring flag and the result tag match the expected
        /// values.
        /// </summary>
        private static void AddCheck(StringBuilder sb, ref int fails, string name, Decision d, bool expectRing, string expectResult)
        {
            bool ok = d.ShouldRing == expectRing && d.Result == expectResult;
            if (!ok)
            {
                fails++;
            }
            sb.AppendLine((ok ? "PASS " : "FAIL ") + name + " -> ring=" + d.ShouldRing + " result=" + d.Result);
        }

        /// <summary>
        /// On failure, the produced text is appended so the report shows what was actually
        /// generated.
        /// </summary>
        private static void AddTextCheck(StringBuilder sb, ref int fails, string name, bool ok, string detail)
        {
            if (!ok)
            {
                fails++;
            }
            sb.AppendLine((ok ? "PASS " : "FAIL ") + name + (ok ? "" : " -> " + detail));
        }
    }
}
