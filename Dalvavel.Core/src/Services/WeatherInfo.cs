namespace Dalvavel.Core.Services
{
    /// <summary>
    /// WeatherService가 돌려주는 현재 날씨. Code는 WMO 날씨 코드(open-meteo의 weather_code)이고,
    /// Kind/KindText는 그 코드를 WeatherKind로 묶은 것이다.
    /// </summary>
    public class WeatherInfo
    {
        public string Region { get; set; } = "";
        public double Temperature { get; set; }
        public int Code { get; set; }
        public bool IsDay { get; set; }

        // WMO 4677: 0 맑음, 1-2 구름 조금, 3 흐림, 45/48 안개, 51-67·80-82 비, 71-77·85-86 눈, 95-99 뇌우.
        public WeatherKind Kind => Code switch
        {
            0 => WeatherKind.Clear,
            1 or 2 => WeatherKind.PartlyCloudy,
            3 => WeatherKind.Cloudy,
            45 or 48 => WeatherKind.Fog,
            >= 51 and <= 67 or >= 80 and <= 82 => WeatherKind.Rain,
            >= 71 and <= 77 or 85 or 86 => WeatherKind.Snow,
            >= 95 => WeatherKind.Thunder,
            _ => WeatherKind.Cloudy
        };

        public string KindText => Kind switch
        {
            WeatherKind.Clear => "맑음",
            WeatherKind.PartlyCloudy => "구름 조금",
            WeatherKind.Cloudy => "흐림",
            WeatherKind.Fog => "안개",
            WeatherKind.Rain => "비",
            WeatherKind.Snow => "눈",
            _ => "뇌우"
        };
    }
}
