namespace Dalvavel.UI;

/// <summary>주 화면 아래쪽 띠들(하단 바·드라이브 구간·검색 줄·로그인 줄)의 바탕을 한 색으로 맞춘다.</summary>
public static class BarSkin
{
    /// <summary>띠 바탕색.</summary>
    private static readonly Color Back = Color.FromArgb(244, 247, 251);

    /// <summary>네 띠의 바탕을 같은 색으로.</summary>
    public static void Apply(Panel bottomBar, GroupBox driveInfo, Panel searchArea, Panel serviceStrip)
    {
        foreach (Control? c in new Control?[] { bottomBar, driveInfo, searchArea, serviceStrip })
            if (c != null) c.BackColor = Back;
    }

    /// <summary>띠 위에 얹는 단추 — 띠 색 위에서 테두리 없이.</summary>
    public static void ApplyTo(Button button)
    {
        if (button == null) return;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
        button.Invalidate();
    }
}
