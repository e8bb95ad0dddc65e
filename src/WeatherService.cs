using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WeatherAlarmApp
{
    public static class WeatherService
    {
        /// <summary>
        /// Indexed directly by weather code 0 to 99; slots not filled in the static constructor
        /// stay null and fall back to a generic text in WmoDescription.
        /// </summary>
        private static readonly string[] WmoText;

        static WeatherService()
        {
            WmoText = new string[100];
            WmoText[0] = "晴"; WmoText[1] = "晴间多云"; WmoText[2] = "多云"; WmoText[3] = "阴";
            WmoText[45] = "雾"; WmoText[48] = "雾凇";
            WmoText[51] = "小毛毛雨"; WmoText[53] = "毛毛雨"; WmoText[55] = "大毛毛雨";
            WmoText[56] = "冻毛毛雨"; WmoText[57] = "冻毛毛雨";
            WmoText[61] = "小雨"; WmoText[63] = "中雨"; WmoText[65] = "大雨";
            WmoText[66] = "冻雨"; WmoText[67] = "冻雨";
            WmoText[71] = "小雪"; WmoText[73] = "中雪"; WmoText[75] = "大雪"; WmoText[77] = "米雪";
            WmoText[80] = "小阵雨"; WmoText[81] = "中阵雨"; WmoText[82] = "大阵雨";
            WmoText[85] = "小阵雪"; WmoText[86] = "大阵雪";
            WmoText[95] = "雷阵雨"; WmoText[96] = "雷阵雨伴冰雹"; WmoText[99] = "雷阵雨伴冰雹";
        }

        public static string WmoDescription(int code)
        {
            // Example: code 61 returns its table entry, while 4 (an empty slot), 150 (out of
            // range) or -1 returns "天气代码" followed by the number.
            if (code >= 0 && code < WmoText.Length && !String.IsNullOrEmpty(WmoText[code])) return WmoText[code];
            return "天气代码" + code;
        }

        /// <summary>
        /// An hour with one of these codes counts as precipitation even when its measured amounts
        /// fall below the thresholds in GetMorningWeather.
        /// </summary>
        private static readonly int[] PrecipCodes = { 51, 53, 55, 56, 57, 61, 63, 65, 66, 67, 71, 73, 75, 77, 80, 81, 82, 85, 86, 95, 96, 99 };

        private static string HttpGet(string url, int timeoutMs)
        {
            // OR-ing adds TLS 1.1 and 1.2 and keeps protocols already enabled; if setting this
            // throws, the request goes ahead with the current settings.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "WeatherAlarmApp/1.0";
            // GetResponse throws on a network failure, a timeout or an error status.
            // GetMorningWeather counts that as a failed attempt, and SearchRegion lets it
            // propagate.
            using (WebResponse resp = req.GetResponse())
            using (System.IO.Stream stream = resp.GetResponseStream())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Dictionary<string, object> AsDict(object value)
        {
            return value as Dictionary<string, object>;
        }

        private static object[] AsArray(object value)
        {
            return value as object[];
        }

        private static double GetDouble(object value)
        {
            if (value == null) return 0;
            // Numbers arrive as strings or boxed numbers and are parsed with the invariant
            // culture; anything unconvertible reads as 0 instead of throwing.
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static int GetInt(object value)
        {
            if (value == null) return 0;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static string GetStr(object value)
        {
            return value == null ? "" : value.ToString();
        }

        private static double MinValue(List<double> values)
        {
            // The list must not be empty, or values[0] throws. GetMorningWeather checks winTemps
            // first, and winPops always has the same count because both are filled in the same
            // loop pass.
            double m = values[0];
            foreach (double v in values) if (v < m) m = v;
            return m;
        }

        private static double MaxValue(List<double> values)
        {
            double m = values[0];
            foreach (double v in values) if (v > m) m = v;
            return m;
        }

        /// <summary>
        /// The WEATHERALARMAPP_API environment variable, such as http://127.0.0.1:8765, stands in
        /// for both API hosts; unset, the real host is used.
        /// </summary>
        private static string ApiBase(string realHost)
        {
            string api = Environment.GetEnvironmentVariable("WEATHERALARMAPP_API");
            return String.IsNullOrEmpty(api) ? realHost : api.TrimEnd('/');
        }

        public static WeatherSnapshot GetMorningWeather(AppConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException("cfg");
            string url = String.Format(CultureInfo.InvariantCulture,
                "{2}/v1/forecast?latitude={0}&longitude={1}" +
                "&hourly=weather_code,temperature_2m,precipitation,rain,snowfall,precipitation_probability" +
                "&timezone=auto&forecast_days=2",
                cfg.Latitude, cfg.Longitude, ApiBase("https://api.open-meteo.com"));

            string json = null;
            const int maxAttempts = 2;
            string lastError = "";
            // A failed first attempt waits 3 seconds before the second. If both fail, json stays
            // null and the last error message is thrown.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try { json = HttpGet(url, 25000); break; }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    if (attempt < maxAttempts) Thread.Sleep(3000);
                }
            }
            if (json == null) throw new Exception("天气数据获取失败：" + lastError);

            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> resp = AsDict(js.DeserializeObject(json));
            if (resp == null || !resp.ContainsKey("hourly")) throw new Exception("天气数据格式异常");

            Dictionary<string, object> hourly = AsDict(resp["hourly"]);
            if (hourly == null) throw new Exception("天气数据格式异常");
            object[] times = AsArray(hourly["time"]);
            object[] codes = AsArray(hourly["weather_code"]);
            object[] temps = AsArray(hourly["temperature_2m"]);
            object[] prec = AsArray(hourly["precipitation"]);
            object[] rain = AsArray(hourly["rain"]);
            object[] snow = AsArray(hourly["snowfall"]);
            object[] pops = AsArray(hourly["precipitation_probability"]);

            // Only these three arrays are required. The others are read further down behind
            // per-index bounds checks.
            if (times == null || codes == null || temps == null) throw new Exception("天气数据字段缺失");

            // Only hours whose timestamp starts with the location's date are kept: timezone=auto
            // makes the API return times in the location's own zone, at utc_offset_seconds.
            double utcOffset = GetDouble(resp.ContainsKey("utc_offset_seconds") ? resp["utc_offset_seconds"] : null);
            // Example: utc_offset_seconds 28800 at 23:30 UTC gives the next calendar day, which
            // matches the location's local timestamps.
            string today = DateTime.UtcNow.AddSeconds(utcOffset).ToString("yyyy-MM-dd");
            int start = cfg.WindowStartHour, end = cfg.WindowEndHour;

            List<int> winCodes = new List<int>();
            List<double> winTemps = new List<double>();
            List<double> winPops = new List<double>();
            List<string> winDescs = new List<string>();
            bool isPrecip = false;
            string precipNote = "";

            double totalRain = 0, totalSnow = 0, totalPrecip = 0;

            for (int i = 0; i < times.Length; i++)
            {
                string iso = GetStr(times[i]);
                if (!iso.StartsWith(today)) continue;
                // Timestamps have the form yyyy-MM-ddTHH:mm, so characters 11 and 12 hold the
                // hour; anything too short to contain them is skipped.
                if (iso.Length < 13) continue;
                int hour;
                if (!Int32.TryParse(iso.Substring(11, 2), out hour)) continue;
                // The window is half-open: with a start of 7 and an end of 9, only hours 7 and 8
                // are kept.
                if (hour < start || hour >= end) continue;
                // An hour whose index lies beyond the code or temperature array is skipped, so one
                // short array cannot misalign the rest.
                if (i >= codes.Length || i >= temps.Length) continue;

                int code = GetInt(codes[i]);
                double temp = GetDouble(temps[i]);
                double pr = i < prec.Length ? GetDouble(prec[i]) : 0;
                double rn = i < rain.Length ? GetDouble(rain[i]) : 0;
                double sn = i < snow.Length ? GetDouble(snow[i]) : 0;
                double pp = i < pops.Length ? GetDouble(pops[i]) : 0;

                winCodes.Add(code);
                winTemps.Add(temp);
                winPops.Add(pp);

                totalRain += rn;
                totalSnow += sn;
                totalPrecip += pr;

                string desc = WmoDescription(code);
                // Keeps each distinct description once, in first-seen order, for the joined
                // summary below.
                if (!winDescs.Contains(desc)) winDescs.Add(desc);

                bool hasPrecip = false;
                if (Array.IndexOf(PrecipCodes, code) >= 0) hasPrecip = true;
                // Any single test is enough: precipitation or rain of at least 0.1, snowfall of at
                // least 0.05, or a listed code.
                if (pr >= 0.1) hasPrecip = true;
                if (rn >= 0.1) hasPrecip = true;
                if (sn >= 0.05) hasPrecip = true;

                if (hasPrecip)
                {
                    isPrecip = true;
                    // Only the first precipitating hour's description is recorded.
                    if (precipNote.Length == 0) precipNote = desc;
                }
            }

            // Throwing here also guarantees that MinValue and MaxValue never receive an empty
            // list.
            if (winTemps.Count == 0) throw new Exception("07:00-09:00 时段没有逐小时预报数据");

            double wTempMin = MinValue(winTemps);
            double wTempMax = MaxValue(winTemps);
            double wPopMax = MaxValue(winPops);
            // The snapshot code is the first window hour's code, not the most severe one.
            int wCode = winCodes[0];
            // Example: descriptions 多云 and 小雨 become "多云转小雨".
            string wDesc = String.Join("转", winDescs.ToArray());

            WeatherSnapshot snap = new WeatherSnapshot();
            snap.Source = "open-meteo";
            snap.Code = wCode;
            snap.Description = wDesc;
            snap.PrecipDescription = precipNote;
            snap.TempMin = wTempMin;
            snap.TempMax = wTempMax;
            snap.Rain = totalRain;
            snap.Snow = totalSnow;
            snap.Precip = totalPrecip;
            // Pop is the highest hourly probability, while Rain, Snow and Precip are sums over the
            // window hours.
            snap.Pop = wPopMax;
            snap.IsPrecip = isPrecip;
            snap.WindowStart = start;
            snap.WindowEnd = end;
            return snap;
        }

        public static List<GeoResult> SearchRegion(string keyword)
        {
            List<GeoResult> results = new List<GeoResult>();
            // A null or whitespace-only keyword returns an empty list without making a request.
            if (String.IsNullOrEmpty(keyword) || keyword.Trim().Length == 0) return results;

            string url = ApiBase("https://geocoding-api.open-meteo.com") + "/v1/search?name=" +
                Uri.EscapeDataString(keyword.Trim()) + "&count=8&language=zh&format=json";
            // There is no retry here, so network and HTTP errors reach the caller.
            string json = HttpGet(url, 15000);
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> resp = AsDict(js.DeserializeObject(json));
            if (resp == null || !resp.ContainsKey("results")) return results;

            object[] arr = AsArray(resp["results"]);
            if (arr == null) return results;

            foreach (object item in arr)
            {
                Dictionary<string, object> d = AsDict(item);
                if (d == null) continue;
                GeoResult gr = new GeoResult();
                gr.Name = GetStr(d.ContainsKey("name") ? d["name"] : "");
                gr.Admin1 = GetStr(d.ContainsKey("admin1") ? d["admin1"] : "");
                gr.Admin2 = GetStr(d.ContainsKey("admin2") ? d["admin2"] : "");
                gr.Country = GetStr(d.ContainsKey("country") ? d["country"] : "");
                gr.Latitude = GetDouble(d.ContainsKey("latitude") ? d["latitude"] : null);
                gr.Longitude = GetDouble(d.ContainsKey("longitude") ? d["longitude"] : null);
                // A result without a timezone field gets "Asia/Shanghai".
                gr.Timezone = GetStr(d.ContainsKey("timezone") ? d["timezone"] : "Asia/Shanghai");
                // Results without a name are dropped, so the list may hold fewer than the eight
                // requested.
                if (gr.Name.Length > 0) results.Add(gr);
            }
            return results;
        }
    }
}
