using System.Globalization;

namespace WeatherAlarmApp
{
    /// <summary>
    /// The morning window's weather as WeatherService sums it up. ToString is the text of the
    /// log's "WEATHER" line and of the self-test's live weather line.
    /// </summary>
    public class WeatherSnapshot
    {
        public string Source = "";
        public int Code;
        public string Description = "";
        public string PrecipDescription = "";
        public double TempMin;
        public double TempMax;
        public double Rain;
        public double Snow;
        public double Precip;
        public double Pop;
        public bool IsPrecip;
        public int WindowStart;
        public int WindowEnd;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "source={0} desc={1} temp={2:0.0}~{3:0.0}°C precip={4:0.0}mm rain={5:0.0}mm snow={6:0.00}cm pop={7:0}% window={8:00}-{9:00} {10}",
                Source, Description, TempMin, TempMax, Precip, Rain, Snow, Pop, WindowStart, WindowEnd, IsPrecip ? "wet" : "dry");
        }
    }
}
