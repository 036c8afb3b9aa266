using System.Runtime.CompilerServices;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 창의 단추 누름을 본사 기록(branch_event, 갈래 button_click)으로 남긴다 — 대상은 화면 이름, 내용은 단추 글.
/// 나중에 들어오는 단추도 잡는다. 기록은 기다리지 않고, 실패해도 창에는 아무 일이 없다.
/// </summary>
public static class ButtonTelemetry
{
    // 이미 건 단추·창(두 번 걸지 않게).
    private static readonly ConditionalWeakTable<Control, object> Hooked = new();

    /// <summary>screen 창 안의 모든 단추(지금 있는 것과 나중에 넣는 것)에 누름 기록을 건다.</summary>
    public static void HookAll(Control screen, string screenName)
    {
        if (screen == null) return;
        Hook(screen, screenName ?? "");
    }

    private static void Hook(Control c, string screenName)
    {
        if (Hooked.TryGetValue(c, out _)) return;
        Hooked.Add(c, screenName);
        if (c is ButtonBase b) b.Click += (_, _) => Log(screenName, b.Text);
        c.ControlAdded += (_, e) => { if (e.Control != null) Hook(e.Control, screenName); };
        foreach (Control child in c.Controls) Hook(child, screenName);
    }

    private static void Log(string screenName, string text)
    {
        // 단추 글의 줄바꿈·겹친 빈칸은 한 칸으로.
        string what = string.Join(" ", (text ?? "").Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        try { _ = new BranchEventService().LogAsync("button_click", BranchEventService.BranchId ?? "(로그인전)", screenName, what); }
        catch (Exception) { }
    }
}
