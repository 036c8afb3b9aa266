using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>The clock greeting with the weather, both fetched from the web stand-in.</summary>
public class GreetingWeatherTests
{
    public GreetingWeatherTests() => WebStub.EnsureRunning();

    [Fact]
    public async Task GreetingCarriesTheWeatherAndAServerPhrase()
    {
        var weather = await new WeatherService().GetByRegionAsync("서울", 37.56, 126.97);
        Assert.NotNull(weather);

        var text = await new GreetingService().BuildAsync("홍길동", "[세종] 달바벨", weather);

        Assert.StartsWith("홍길동 사장님, 안녕하세요. 오늘 서울 날씨는 비, 기온은 8도입니다. ", text);
        Assert.True(text.EndsWith("오늘도 손님 가득한 하루 되세요.") || text.EndsWith("안전 운행이 최고입니다."), text);
    }

    [Fact]
    public void ABusanShopInTheDistrictSeoulAlsoHasGetsBusansWeather()
    {
        Assert.Equal("부산", WeatherService.ResolveRegion("부산광역시 강서구 명지동 123").name);
        Assert.Equal("서울 강서", WeatherService.ResolveRegion("서울특별시 강서구 화곡동 45").name);
    }
}
