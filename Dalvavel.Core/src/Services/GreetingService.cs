using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dalvavel.Core.Services;

/// <summary>
/// 시계 인사문구 — 서버의 글귀를 줄바꿈으로 구분해 가져오고,
/// "사장님"은 점주사장님 → 사업체명 → 그냥 사장님 순으로 호칭.
/// 호칭·날씨를 앞에 붙이고 글귀 하나를 무작위로 고른다.
/// </summary>
public class GreetingService
{
    public const string PhraseUrl = "http://dalvavel.example/DALVAVEL/newver/smartmanager/greetings.txt";

    /// <summary>
    /// A timeout surfaces as an exception, which falls through to the built-in phrases.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    private static readonly string[] Fallback =
    {
        "오늘도 활기찬 하루 되세요.", "좋은 하루 보내세요.", "오늘도 안전 운행하세요.", "손님 많은 하루 되시길 바랍니다.",
        "언제나 응원합니다.", "오늘도 좋은 일만 가득하시길 바랍니다.", "건강 잘 챙기세요.", "웃음 가득한 하루 되세요.",
        "오늘 하루도 힘차게 시작해 보세요.", "차 한잔의 여유도 잊지 마세요.",
    };

    private string[]? _cached;

    /// <summary>서버 글귀 목록(빈 줄·# 시작 줄 제외). 실패 시 내장 글귀. 한 번 받으면 캐시.</summary>
    public async Task<string[]> GetPhrasesAsync()
    {
        // A failed download caches the built-in phrases too, so later calls never retry the
        // server.
        if (_cached is { Length: > 0 }) return _cached;
        try
        {
            var raw = await Http.GetStringAsync(PhraseUrl).ConfigureAwait(false);
            // Trim also removes the \r at the end of CRLF lines. Lines starting with # are skipped
            // as comments.
            var list = raw.Split('\n').Select(l => l.Trim().TrimEnd('\r'))
                .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal)).ToArray();
            if (list.Length > 0) { _cached = list; return list; }
        }
        catch (Exception) { }
        _cached = Fallback;
        return Fallback;
    }

    /// <summary>문자가 포함돼 호칭으로 쓸 만한 이름인가(숫자·전화번호·빈칸뿐이면 false).</summary>
    private static bool IsCallableName(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        foreach (var c in s) if (char.IsLetter(c)) return true;
        return false;
    }

    /// <summary>사업체명에서 [세종] [세종점] (본사) (지점) 같은 괄호 태그를 지우고 공백을 정리한다.</summary>
    private static string StripBranchTags(string name)
    {
        // Removes any bracket group, even mismatched pairs. After the whitespace cleanup, "홍길동
        // [세종점] (본사)" becomes "홍길동".
        var s = System.Text.RegularExpressions.Regex.Replace(name, @"[\[\(][^\]\)]*[\]\)]", " ");
        return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>호칭·날씨 + 글귀 하나를 무작위로. weather는 null 가능. president=점주사장님, branchName=사업체명.</summary>
    public async Task<string> BuildAsync(string? president, string? branchName, WeatherInfo? weather)
    {
        // 가능하면 [세종] 같은 태그는 뺀 호칭을 쓴다.
        var branch = IsCallableName(branchName ?? string.Empty)
            ? StripBranchTags(branchName!.Trim()) : string.Empty;
        // The branch is checked again after stripping, because a name made only of tags like
        // "[세종]" ends up empty.
        var title = IsCallableName(president ?? string.Empty) ? $"{president!.Trim()} 사장님"
                  : IsCallableName(branch) ? $"{branch} 사장님"
                  : "사장님";
        var hello = $"{title}, 안녕하세요.";
        // Math.Round rounds halves to even by default, so 2.5 shows as 2 and 3.5 as 4.
        var weatherText = weather == null ? string.Empty
            : $" 오늘 {weather.Region} 날씨는 {weather.KindText}, 기온은 {Math.Round(weather.Temperature)}도입니다.";

        var phrases = await GetPhrasesAsync().ConfigureAwait(false);
        var pick = phrases.Length > 0 ? phrases[RandomNumberGenerator.GetInt32(phrases.Length)] : string.Empty;

        // Trim drops the trailing space left when no phrase is picked.
        return (hello + weatherText + " " + pick).Trim();
    }
}
