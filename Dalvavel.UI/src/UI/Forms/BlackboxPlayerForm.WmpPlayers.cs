using System;
using System.Drawing;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>블랙박스 녹화 영상을 내장 재생하는 창입니다.</summary>
public sealed partial class BlackboxPlayerForm : Form
{
    private dynamic? _pFront, _pRear, _pC3, _pC4;
    // 한 번에 하나의 카메라만 크게 띄우는 포커스 확대 상태(0=전체, 그 외=확대한 카메라 번호).
    private int _zoom;

    // WMP는 ActiveX라 AxHost(CLSID)로 감쌉니다.
    private sealed class WmpHost : AxHost
    {
        public WmpHost()
            : base("6bf52a52-394a-11d3-b153-00c04f79faa6") { }
        public object Player => GetOcx();
    }

    // 초 단위 재생 시간을 분:초(1시간 넘으면 시 포함)로 바꿉니다.
    private static string Mmss(double sec)
    {
        // NaN fails every comparison, so it needs its own check; NaN, zero and negative values all
        // show as "00:00".
        if (sec <= 0 || double.IsNaN(sec)) return "00:00";
        var t = TimeSpan.FromSeconds(sec);
        // Minutes only runs 0–59, so runs of an hour or more add the whole hours. For example,
        // 3725 seconds shows as "1:02:05" and 125 seconds as "02:05".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>한 녹화 순간의 전방·후방(및 추가 카메라) 영상 묶음. 없는 쪽은 null일 수 있습니다.</summary>
    public sealed record Clip(BlackboxVideoItem? Front, BlackboxVideoItem? Rear, BlackboxVideoItem? Cam3 = null, BlackboxVideoItem? Cam4 = null);

    private void Cleanup()
    {
        _tick.Stop();
        // Each close has its own try, so one failing player does not stop the others from closing.
        try { _pFront?.close(); } catch { }
        try { _pRear?.close(); } catch { }
        try { _pC3?.close(); } catch { }
        try { _pC4?.close(); } catch { }
        _pFront = _pRear = _pC3 = _pC4 = null;
    }

    // 클릭하면 그 카메라를 크게 띄우는 토글 라벨("제목 ⤢", 다시 누르면 전체로 복귀).
    private System.Windows.Forms.Label ZoomToggleLabel(string text, int which, Font tagFont)
    {
        var l = new System.Windows.Forms.Label
        {
            Text = text + "   ⤢", AutoSize = true, Font = tagFont,
            Margin = new Padding(0, S(6), 0, S(2)), Cursor = Cursors.Hand,
            ForeColor = UiStyle.TitleNavy, BackColor = System.Drawing.Color.Transparent,
        };
        // Clicking the camera already enlarged returns to all views (0). Any other camera is
        // enlarged directly.
        l.Click += (s, e) => SetZoom(_zoom == which ? 0 : which);
        return l;
    }
}
