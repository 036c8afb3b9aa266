namespace Dalvavel.UI;

/// <summary>위쪽 메뉴줄 단추 모양 — 메뉴줄 색 위의 납작한 단추, 올리면 조금 밝게, 누르면 조금 어둡게.</summary>
public static class NavSkin
{
    public static void Apply(List<Button> buttons, Color backColor)
    {
        if (buttons == null) return;
        var fore = backColor.GetBrightness() > 0.6f ? Color.FromArgb(26, 43, 76) : Color.White;
        foreach (var b in buttons)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.UseVisualStyleBackColor = false;
            b.BackColor = backColor;
            b.ForeColor = fore;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(backColor, 0.25f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(backColor, 0.1f);
            b.Cursor = Cursors.Hand;
        }
    }
}
