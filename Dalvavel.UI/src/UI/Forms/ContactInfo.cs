using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 손님에게 안내할 연락처. 설치점 계정의 소속(agency)이 정해진 대리점이면 그 연락처를,
/// 그 외에는 본사 번호를 쓴다.
/// </summary>
internal static class ContactInfo
{
    /// <summary>
    /// IsHeadOffice compares Tel against this value.
    /// </summary>
    public const string HeadOffice = "010-0000-0000";

    /// <summary>손님에게 안내할 전화번호. 기본은 본사 번호.</summary>
    public static string Tel { get; private set; } = HeadOffice;

    /// <summary>"… 문의사항" 앞에 붙이는 이름.</summary>
    public static string Who { get; private set; } = "누리지도";

    /// <summary>본사로 안내하는 중인지.</summary>
    public static bool IsHeadOffice => Tel == HeadOffice;

    /// <summary>문의사항 문구 끝에 붙이는 한 줄.</summary>
    public static string NoticeTail => "\n\n" + Who + " 문의사항 : " + Tel;

    /// <summary>설치점 계정의 연락처를 찾는다. 못 찾으면 본사로 안내한다.</summary>
    public static async Task ResolveAsync(BranchAccount? account, DatabaseService db)
    {
        // Reset first, so a previous account's dealer never remains after a null account, an
        // unknown agency or a failure.
        Reset();
        if (account is null) return;

        try
        {
            var agency = (account.Channel ?? string.Empty).Trim();
            // Only listed agency keys qualify. Matching is case-insensitive after trimming.
            if (!DealerName.TryGetValue(agency, out var who)) return;

            var tel = await db.GetDealerContactAsync(agency);
            // A blank dealer contact keeps the head-office number.
            if (string.IsNullOrWhiteSpace(tel)) return;

            // Tel and Who are set together, and only after both were found.
            Tel = tel.Trim();
            Who = who;
        }
        catch (Exception) { /* 알 수 없으면 본사로 안내. */ }
    }

    public static void Reset() { Tel = HeadOffice; Who = "누리지도"; }

    /// <summary>소속(agency) 키 → 안내에 쓰는 이름.</summary>
    private static readonly Dictionary<string, string> DealerName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dallevia"]  = "한길상사",
        ["speedup"] = "푸른상회",
    };
}
