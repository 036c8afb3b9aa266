using Dalvavel.Core.Services;
using Microsoft.Win32;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 포맷이 실패한 뒤 실패 종류에 맞는 안내를 띄웁니다 —
/// 같은 자리에서 연달은 실패, 읽기전용, 포맷 중 읽기·쓰기 오류, 그 밖의 실패.
/// </summary>
internal static class FormatFailNotice
{
    // ── 같은 자리에서 몇 번째 실패인지 세기 ─────────────────────────────
    // 같은 메모리를 다시 포맷해도 결과는 같습니다.
    // 두 번째부터는 카드 교체를 권합니다. 15분이 지나면 처음부터 셉니다.
    private static readonly Dictionary<char, (int n, DateTime at)> _streak = new();

    public static void NoteSuccess(char letter)
    {
        lock (_streak) _streak.Remove(char.ToUpperInvariant(letter));
    }

    private static int CountFail(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        lock (_streak)
        {
            int n = _streak.TryGetValue(letter, out var s) && (DateTime.Now - s.at).TotalMinutes < 15
                ? s.n + 1 : 1;
            _streak[letter] = (n, DateTime.Now);
            return n;
        }
    }

    // 불량으로 본 카드번호 — '|' 로 이은 문자열 한 줄(Options\BadCardSerials), 최근 20개까지.
    private const string OptKey = @"Software\Dalvavel\Options", BadCardsValue = "BadCardSerials";

    private static string[] BadCards()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(OptKey);
            var raw = k?.GetValue(BadCardsValue) as string ?? "";
            return raw.Length == 0 ? [] : raw.Split('|', StringSplitOptions.RemoveEmptyEntries);
        }
        catch { return []; }
    }

    private static void RememberBadCard(string serial)
    {
        if (serial is null || serial.Length == 0) return;
        try
        {
            var list = new List<string>(BadCards());
            list.RemoveAll(x => string.Equals(x, serial, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, serial);                    // 최근 것을 앞에(예전 것은 자연히 뒤로 밀림)
            if (list.Count > 20) list.RemoveRange(20, list.Count - 20);
            using var k = Registry.CurrentUser.CreateSubKey(OptKey);
            k?.SetValue(BadCardsValue, string.Join("|", list));
        }
        catch { /* 기록 실패해도 안내는 그대로 나갑니다 */ }
    }

    private static bool SeenBefore(string serial)
    {
        if (serial is null || serial.Length == 0) return false;
        foreach (var s in BadCards())
            if (string.Equals(s, serial, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// 실패 종류·꼬리·카드번호와 연속 실패 횟수를 호출자가 직접 넘길 때.
    /// </summary>
    public static void ShowForPreview(Form? owner, char letter, DriveService.FormatFailKind kind,
        string tail, string serial, int streak = 1)
    {
        ShowCore(owner, letter, fullRestore: false, log: null, kind, serial, tail, streak);
    }

    /// <summary>포맷이 끝난 직후. 마지막 실패 정보로 안내하고 같은 자리의 연속 실패를 셉니다.</summary>
    public static void Show(Form owner, char letter, bool fullRestore, Action<string>? log = null)
    {
        ShowCore(owner, letter, fullRestore, log,
            DriveService.LastFailKind, DriveService.LastFailSerial, DriveService.LastFailText,
            CountFail(letter));
    }

    private static void ShowCore(Form? owner, char letter, bool fullRestore, Action<string>? log,
        DriveService.FormatFailKind kind, string serial, string tail, int streak = 1)
    {
        // 같은 메모리가 연달아 두 번 이상 실패 = 그 카드가 원인일 확률이 높습니다.
        // 읽기·쓰기 오류는 아래에서 따로 다룹니다(이 줄을 타지 않습니다).
        if (streak >= 2 && kind != DriveService.FormatFailKind.WriteBlocked)
        {
            log?.Invoke($"[포맷 실패] {letter}: 같은 자리에서 {streak}번 연달아 실패 - 카드 교체 안내를 띄웁니다.");
            GuideCard.Show(owner, "같은 메모리가 또 실패했습니다", $"연달아 {streak}번",
                "같은 메모리로 다시 눌러도 결과가 같습니다. 이제는 카드를 바꿔 보시는 것이 빠릅니다."
                    + (kind == DriveService.FormatFailKind.Readonly
                        ? " 잠금 스위치를 풀어도 읽기전용이면 카드가 수명을 다해 스스로 잠근 것입니다." : "")
                    + (serial.Length > 0 ? " (카드번호 " + serial + ")" : ""),
                new[]
                {
                    "다른 메모리로 바꿔 꽂아 보세요. 잘 되면 이 카드 탓입니다.",
                    "다른 메모리도 안 되면 리더기나 USB 자리를 바꿔 보세요.",
                    "지도는 멀쩡한 카드에 다시 넣으면 그대로 됩니다.",
                },
                cardArt: GuideCard.CardArt.WriteBlocked);
            return;
        }

        if (kind == DriveService.FormatFailKind.Readonly)
        {
            log?.Invoke($"[포맷 실패] {letter}: 카드가 읽기전용입니다 - 잠금 안내를 띄웁니다.");
            CardLockNoticeForm.Show(owner, letter, fullRestore: true, tail);
            return;
        }

        // ── 쓰고 읽기가 안 된 자리 ────────────────────────────────
        // 포맷하는 도중 메모리가 읽기·쓰기 오류를 냈습니다 — 다시 눌러도 결과가 같습니다.
        // seen = 이 카드가 전에도 같은 증상을 냈는지(또는 같은 자리에서 연달아 실패했는지).
        else if (kind == DriveService.FormatFailKind.WriteBlocked)
        {
            bool seen = SeenBefore(serial) || streak >= 2;   // ← 새로 심기 전에 봅니다
            RememberBadCard(serial);
            log?.Invoke($"[포맷 실패] {letter}: 카드 읽기·쓰기 오류(불량으로 봅니다{(seen ? ", 전에도 같은 카드" : "")}).");
            GuideCard.Show(owner, "이 메모리는 더 쓰기 어렵습니다",
                seen ? "전에도 같은 카드" : "메모리 불량",
                (seen ? "이 메모리는 전에도 같은 증상이었습니다. 카드를 바꾸시는 것이 빠릅니다. " : "")
                + "포맷하는 중에 메모리가 읽기·쓰기 오류를 냈습니다. 카드가 상했을 때 나는 증상입니다."
                    + (serial.Length > 0 ? " (카드번호 " + serial + ")" : ""),
                new[]
                {
                    "다른 메모리로 바꿔 꽂아 보세요. 잘 되면 PC 탓이 아닙니다.",
                    "다른 PC 에서도 같으면 카드 수명이 다한 것입니다.",
                    "새로 산 큰 카드면 가짜 용량일 수 있습니다. 산 곳에 문의하세요.",
                    "지도는 멀쩡한 카드에 다시 넣으면 그대로 됩니다.",
                },
                cardArt: GuideCard.CardArt.WriteBlocked);
            return;
        }

        var text = !fullRestore
            ? $"{letter}: 포맷에 실패했습니다.\n다른 프로그램이 메모리를 사용 중인지 확인해주세요."
            : $"{letter}: 용량 복구 포맷에 실패했습니다.\n카드를 뽑았다 다시 꽂은 뒤 한 번 더 시도해 주세요.";
        SettingsForm.ShowInfoCard(owner, "⚠  포맷 실패", text, UiStyle.Danger);
    }
}
