using System.Text.RegularExpressions;

namespace Dalvavel.Core.Services;

/// <summary>
/// 위키 검색 키워드 재시도용. 브랜드명·년도·직분류 등 잡신호를 걷어서 후보 목록을 만든다
/// (유지보수: 단어 사전은 이 파일의 Noise 배열에서).
///   예) "아이나비 2025 현대 그랜저 하이브리드" → "그랜저"
/// 결과가 없을 때 1건이라도 잡히도록 하는 용도다.
/// </summary>
public static class SearchKeywordCleaner
{
    // 정제 목록에서 뺄 단어(대소문자 무시, 긴 것 우선으로 제거). 브랜드·내비·차종 장식어.
    static readonly string[] Noise =
    {
        "아이나비","inavi","아틀란","atlan","지니","gini","맵피","mappy","파인디지털","파인드라이브","파인","finedrive","fine","티맵","tmap","엔나비","모젠","mozen",
        "네비게이션","내비게이션","네비","내비","현대","기아","제네시스","쌍용","삼성","르노삼성","르노","쉐보레","대우","아우디","벤츠","bmw","혼다","닛산","도요타","토요타","폭스바겐","포드","지프",
        "올뉴","더뉴","하이브리드","하브","페이스리프트","순정"
    };
    // 년 표시: "2025년식"·"25년형" 같은 꼴, 또는 앞뒤가 영숫자에 붙지 않은 4자리 연도.
    static readonly Regex YearRx  = new(@"((19|20)\d{2}|\d{2})\s*(년식|년형|년)|(?<![0-9a-zA-Z])(19|20)\d{2}(?![0-9])", RegexOptions.Compiled);
    static readonly Regex ChunkRx = new(@"[가-힣]+|[A-Za-z0-9]+", RegexOptions.Compiled);
    const int MinLength = 2;

    /// <summary>
    /// Only precomposed syllables 가–힣 count; lone jamo do not.
    /// </summary>
    static bool HasHangul(string s) { foreach (char c in s) if (c >= '가' && c <= '힣') return true; return false; }

    static bool LooksLikeYear(string s)
    {
        if (s.Length != 4) return false;
        foreach (char c in s) if (c < '0' || c > '9') return false;
        // && binds tighter than ||, so this accepts exactly 19xx or 20xx.
        return s[0] == '1' && s[1] == '9' || s[0] == '2' && s[1] == '0';
    }

    public static List<string> Candidates(string keyword)
    {
        var list = new List<string>();
        var original = (keyword ?? "").Trim();
        if (original.Length == 0) return list;
        // 1차 정제(년 표시 지우기)는 조각/제거 전에 한 번만 — 조각을 위에서 쪼개면 년 매칭이 깨진다.
        var clean = Tidy(YearRx.Replace(original, " "));

        // e.g. "아이나비 2025 현대 그랜저 하이브리드" gives "아이나비 현대 그랜저 하이브리드", then "그랜저"; the chunks add
        // "아이나비", "현대" and "하이브리드".
        Add(clean); Add(StripNoise(clean));

        // 조각 후보: 영숫자 조각(연도 제외)을 먼저, 그다음 한글 조각을 넣는다.
        var chunks = ChunkRx.Matches(original).Cast<Match>().Select(m => m.Value).ToList();
        // Chunks come from the raw keyword, so years are still present and filtered below. A
        // single chunk would only repeat the keyword.
        if (chunks.Count >= 2)
        {
            foreach (var c in chunks) if (!HasHangul(c) && !LooksLikeYear(c)) Add(c);
            foreach (var c in chunks) if (HasHangul(c)) Add(c);
        }

        return list;

        void Add(string s)
        {
            s = Tidy(s);
            if (s.Length < MinLength) return;
            // The raw keyword already found nothing, so it is never returned; matching ignores
            // case.
            if (string.Equals(s, original, StringComparison.OrdinalIgnoreCase)) return;
            if (list.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(s);
        }
    }

    static string StripNoise(string input)
    {
        var s = input;
        // Longest first, so "파인디지털" is removed whole rather than leaving "디지털" once "파인" is cut.
        foreach (var n in Noise.OrderByDescending(x => x.Length))
        {
            int idx;
            while ((idx = s.IndexOf(n, StringComparison.OrdinalIgnoreCase)) >= 0)
                s = s.Remove(idx, n.Length);
        }
        return Tidy(s).Length >= MinLength ? s : input;   // 다 지워져서 빈 문자열이 되면 원본으로 되돌림
    }

    static string Tidy(string s) => Regex.Replace((s ?? "").Trim(), @"\s{2,}", " ").Trim(' ', '-', '_', '.');
}
