/*
 * Calls WeatherService directly instead of going through the entry point. SearchRegion looks up
 * places, and GetMorningWeather summarises the hourly forecast between the config's start and end
 * hours. Morning() resets to a place's coordinates, sets the window and fetches once, so a test
 * can compare two windows or two places side by side.
 */
using System.Collections.Generic;
using Xunit;

namespace WeatherAlarmApp.Tests
{
    [Collection("Program")]
    public class WeatherServiceTests
    {
        private readonly ProgramFixture fx;

        public WeatherServiceTests(ProgramFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void SearchRegion_FindsAPlaceByPartOfItsName_AndNoneForAnUnknownOne()
        {
            fx.Reset(34.2, 117.3);
            // Spaces around the text are ignored, a partial name matches, and Assert.Single also
            // proves there is exactly one match.
            List<GeoResult> found = WeatherService.SearchRegion(" 哈尔 ");
            GeoResult harbin = Assert.Single(found);
            Assert.Equal("哈尔滨 · 哈尔滨市 · 黑龙江省 · 中国", harbin.Display);
            Assert.Equal(45.75, harbin.Latitude);
            Assert.Equal("Asia/Shanghai", harbin.Timezone);
            Assert.Empty(WeatherService.SearchRegion("不存在的地方"));
        }

        private WeatherSnapshot Morning(double latitude, double longitude, int start, int end)
        {
            AppConfig cfg = fx.Reset(latitude, longitude);
            cfg.WindowStartHour = start;
            cfg.WindowEndHour = end;
            return WeatherService.GetMorningWeather(cfg);
        }

        [Fact]
        public void MorningWindow_IsHalfOpen()
        {
            // 广州: dry until 09:00, showers from then on.
            WeatherSnapshot early = Morning(23.1291, 113.2644, 7, 9);
            Assert.False(early.IsPrecip);
            Assert.Equal("多云", early.Description);
            // Window 9 to 10 includes the 09:00 shower, while 7 to 9 stopped before it: the start
            // hour is counted and the end hour is not.
            WeatherSnapshot later = Morning(23.1291, 113.2644, 9, 10);
            Assert.True(later.IsPrecip);
            Assert.Equal("小阵雨", later.PrecipDescription);
        }

        [Fact]
        public void MorningWindow_SnowCountsFromALowerAmountThanRain()
        {
            // At 07:00 哈尔滨 has 0.05 cm of snow and 南京 0.05 mm of rain, both under a cloud
            // code that is not itself wet.
            WeatherSnapshot snow = Morning(45.75, 126.65, 7, 8);
            Assert.True(snow.IsPrecip);
            // Snow counts as precipitation even under a cloud code that is not itself wet, and
            // PrecipDescription takes that hour's cloud name.
            Assert.Equal("阴", snow.PrecipDescription);
            WeatherSnapshot drizzle = Morning(32.0617, 118.7778, 7, 8);
            Assert.False(drizzle.IsPrecip);
            // Rain below its threshold leaves IsPrecip false and PrecipDescription empty rather
            // than a name.
            Assert.Equal("", drizzle.PrecipDescription);
        }

        [Fact]
        public void MorningWindow_SumsTheHours_AndNamesTheFirstWetOne()
        {
            // 徐州 07:00 to 11:00: overcast, light rain, then two hours of moderate rain.
            WeatherSnapshot wx = Morning(34.2044, 117.2859, 7, 11);
            // Hour descriptions are joined with 转 when they change, so the two moderate-rain hours
            // show up once.
            Assert.Equal("阴转小雨转中雨", wx.Description);
            Assert.Equal("小雨", wx.PrecipDescription);
            Assert.Equal(3, wx.Code);
            // Rain is the sum over the window's hours, compared to six decimal places.
            Assert.Equal(5.5, wx.Rain, 6);
            Assert.Equal(90, wx.Pop);
            Assert.Equal(-0.8, wx.TempMin, 6);
            Assert.Equal(3.5, wx.TempMax, 6);
        }
    }
}
