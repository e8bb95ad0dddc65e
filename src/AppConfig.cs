/*
 * Holds the alarm settings, their defaults, and the file locations under a per-user data
 * directory. Load reads config.json with JavaScriptSerializer and falls back to defaults when the
 * file is missing, empty or unreadable, then always runs Normalize so callers get values inside
 * known ranges. Save writes the current values back as JSON without normalizing them. The path
 * properties recompute the data directory on every access, and that directory can be redirected
 * with the WEATHERALARMAPP_DATA environment variable.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace WeatherAlarmApp
{
    public class AppConfig
    {
        public string RegionName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Timezone { get; set; }

        public AlarmMode Mode { get; set; }

        public string RainTime { get; set; }
        public string ClearTime { get; set; }
        public string FixedTime { get; set; }

        /// <summary>
        /// Seven flags, Monday first; IsWorkday maps DayOfWeek onto this order.
        /// </summary>
        public bool[] Weekdays { get; set; }

        public int WindowStartHour { get; set; }
        public int WindowEndHour { get; set; }

        public int Repeat { get; set; }
        public int IntervalSeconds { get; set; }
        public bool AlarmSound { get; set; }

        public int Volume { get; set; }
        public int Rate { get; set; }

        public AppConfig()
        {
            SetDefaults();
        }

        public void SetDefaults()
        {
            RegionName = "徐州市泉山区";
            Latitude = 34.232;
            Longitude = 117.169;
            Timezone = "Asia/Shanghai";

            Mode = AlarmMode.Smart;
            RainTime = "07:30";
            ClearTime = "08:00";
            FixedTime = "07:30";
            Weekdays = new bool[] { true, true, true, true, true, false, false };

            WindowStartHour = 7;
            WindowEndHour = 9;

            Repeat = 3;
            IntervalSeconds = 10;
            AlarmSound = true;

            Volume = 100;
            Rate = -1;
        }

        /// <summary>
        /// The directory is created on demand; a creation failure is ignored, and the path is still
        /// returned, so the failure shows up later when a file is read or written.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("WEATHERALARMAPP_DATA");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeatherAlarmApp");
                }
                if (!Directory.Exists(dir))
                {
                    try { Directory.CreateDirectory(dir); }
                    catch { }
                }
                return dir;
            }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(DataDir, "config.json"); }
        }

        public static string LogPath
        {
            get { return Path.Combine(DataDir, "alarm-log.txt"); }
        }

        public static string ResultPath
        {
            get { return Path.Combine(DataDir, "last-operation.txt"); }
        }

        /// <summary>
        /// Repairs values after loading. For the window, the start is clamped to 0 to 22, an end at
        /// or before the start becomes start plus 2 capped at 23, and the end is then capped at 24;
        /// for example start 22 with end 5 gives end 23. Repeat, interval, volume and rate are
        /// clamped to fixed ranges.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrEmpty(RegionName))
            {
                RegionName = "徐州市泉山区";
            }
            if (double.IsNaN(Latitude) || double.IsInfinity(Latitude) || Latitude < -90 || Latitude > 90)
            {
                Latitude = 34.232;
            }
            if (double.IsNaN(Longitude) || double.IsInfinity(Longitude) || Longitude < -180 || Longitude > 180)
            {
                Longitude = 117.169;
            }
            if (string.IsNullOrEmpty(Timezone))
            {
                Timezone = "Asia/Shanghai";
            }
            if (Weekdays == null || Weekdays.Length != 7)
            {
                Weekdays = new bool[] { true, true, true, true, true, false, false };
            }
            RainTime = NormalizeTime(RainTime, "07:30");
            ClearTime = NormalizeTime(ClearTime, "08:00");
            FixedTime = NormalizeTime(FixedTime, "07:30");

            if (WindowStartHour < 0)
            {
                WindowStartHour = 0;
            }
            if (WindowStartHour > 22)
            {
                WindowStartHour = 22;
            }
            if (WindowEndHour <= WindowStartHour)
            {
                WindowEndHour = Math.Min(23, WindowStartHour + 2);
            }
            if (WindowEndHour > 24)
            {
                WindowEndHour = 24;
            }
            Repeat = Clamp(Repeat, 1, 10);
            IntervalSeconds = Clamp(IntervalSeconds, 0, 120);
            Volume = Clamp(Volume, 0, 100);
            Rate = Clamp(Rate, -10, 10);
        }

        /// <summary>
        /// Reformats a parsable time under 24 hours as two-digit hours and minutes, dropping
        /// seconds, so "7:5" becomes "07:05"; empty input, input that fails to parse, or a value
        /// with a day component returns the fallback.
        /// </summary>
        private static string NormalizeTime(string value, string fallback)
        {
            TimeSpan t;
            if (!string.IsNullOrEmpty(value) && TimeSpan.TryParse(value, out t) && t.TotalHours < 24)
            {
                return string.Format("{0:00}:{1:00}", (int)t.TotalHours, t.Minutes);
            }
            return fallback;
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        public TimeSpan TimeOf(string hhmm)
        {
            TimeSpan t;
            if (TimeSpan.TryParse(hhmm, out t))
            {
                return t;
            }
            return TimeSpan.FromHours(7);
        }

        /// <summary>
        /// Sunday (0) maps to index 6 and other days shift down by one, so Tuesday (2) reads index
        /// 1; a missing or wrongly sized array treats every day as a workday.
        /// </summary>
        public bool IsWorkday(DateTime date)
        {
            if (Weekdays == null || Weekdays.Length != 7)
            {
                return true;
            }
            int index = ((int)date.DayOfWeek == 0) ? 6 : (int)date.DayOfWeek - 1;
            return Weekdays[index];
        }

        public string ModeText
        {
            // Any mode other than Smart is reported as the fixed mode.
            get { return (Mode != AlarmMode.Smart) ? "固定模式" : "智能模式"; }
        }

        /// <summary>
        /// The serializer builds the object through the parameterless constructor, so properties
        /// missing from the JSON keep their defaults; a null result or any exception leaves the
        /// defaults in place.
        /// </summary>
        public static AppConfig Load()
        {
            AppConfig cfg = new AppConfig();
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    AppConfig loaded = ser.Deserialize<AppConfig>(json);
                    if (loaded != null)
                    {
                        cfg = loaded;
                    }
                }
            }
            catch
            {
                cfg = new AppConfig();
            }
            cfg.Normalize();
            return cfg;
        }

        /// <summary>
        /// Exceptions propagate to the caller, and the values are not normalized before they are
        /// written.
        /// </summary>
        public void Save()
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(this);
            File.WriteAllText(ConfigPath, json, new UTF8Encoding(false));
        }
    }
}
