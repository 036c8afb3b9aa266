namespace Dalvavel.UI.Forms;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 화면의 배치 문제(글자 잘림·밖으로 튀어나감)를 자동으로 찾는 검사기.
///
/// 눈으로 못 잡는 종류(잘린 글자·경계선 밖 컨트롤)를 찾는다.
///
/// 의도적으로 "부근 잘림"을 잡지 않는다. 몇 px 넘는 곳이 오탐의 대부분이라서,
/// 여유를 넘는 모자람만 본다. 특정 폼을 하드코딩하지 않고 어떤 화면에도
/// 붙일 수 있게 만든다.
/// </summary>
public static class LayoutCheck
{
    /// <summary>측정 도구나 폰트에 따른 오탐을 막기 위한 여유(px).</summary>
    private const int TextSlack = 3;

    /// <summary>테두리·그림자 1~2px를 오탐하지 않기 위한 여유.</summary>
    private const int BoundsSlack = 2;

    /// <summary>
    /// Only descendants of root are checked, never root itself. A clean screen yields an empty
    /// list.
    /// </summary>
    public static List<Issue> Inspect(Control root)
    {
        var found = new List<Issue>();
        Walk(root, root.GetType().Name, found);
        return found;
    }

    private static void Walk(Control c, string path, List<Issue> found)
    {
        foreach (Control ch in c.Controls)
        {
            // A hidden control is skipped together with its whole subtree.
            if (!ch.Visible) continue;
            string name = Describe(ch);
            // The path reads like "Form1 > Panel > Button(\"OK\")".
            string here = path + " > " + name;
            CheckText(ch, here, found);
            CheckBounds(ch, c, here, found);
            Walk(ch, here, found);
        }
    }

    private static void CheckText(Control c, string path, List<Issue> found)
    {
        string t = c.Text ?? "";
        if (t.Length == 0) return;

        if (c is Button b)
        {
            // Width 100 with padding 6+6 leaves 88. A need of 91 passes, and 92 is reported as 4px
            // short.
            var inner = new Rectangle(b.Padding.Left, b.Padding.Top,
                b.Width - b.Padding.Horizontal, b.Height - b.Padding.Vertical);
            int need = TextRenderer.MeasureText(t, b.Font).Width;
            if (need > inner.Width + TextSlack)
                found.Add(new Issue("글자잘림", path,
                    $"버튼 글자 {need}px 인데 자리는 {inner.Width}px (모자람 {need - inner.Width}px)"));
            // Buttons return here so they are never measured again as labels.
            return;
        }

        if (c is Label l)
        {
            // 글자에 맞춰 자라는 라벨(AutoSize)은 잘리지 않으므로 제외.
            if (l.AutoSize) return;
            int need = TextRenderer.MeasureText(t, l.Font).Width;
            // A label taller than 1.6 font heights counts as multi-line. With font height 15,
            // anything over 24px is skipped.
            if (l.Height > l.Font.Height * 1.6) return; // 여러 줄짜리는 한 줄 폭 비교가 맞지 않음
            if (need > l.Width + TextSlack)
                found.Add(new Issue("글자잘림", path,
                    $"라벨 글자 {need}px 인데 자리는 {l.Width}px (모자람 {need - l.Width}px)"));
        }
    }

    private static void CheckBounds(Control c, Control parent, string path, List<Issue> found)
    {
        // 스크롤 영역 안의 것은 일부러 화면 밖이어도 정상이다.
        if (parent is ScrollableControl sc && sc.AutoScroll) return;
        // 부모 크기가 아직 잡히지 않았으면(0) 넘었는지 정할 경계가 없다.
        if (parent.ClientSize.Width <= 0 || parent.ClientSize.Height <= 0) return;

        var r = c.Bounds;
        var inside = parent.ClientRectangle;
        var over = new List<string>();
        // The slack only decides whether to report. The amount shown is the full overflow, so
        // Right 103 against 100 reports 3px.
        if (r.Right > inside.Right + BoundsSlack) over.Add($"오른쪽 {r.Right - inside.Right}px");
        if (r.Bottom > inside.Bottom + BoundsSlack) over.Add($"아래 {r.Bottom - inside.Bottom}px");
        if (r.Left < inside.Left - BoundsSlack) over.Add($"왼쪽 {inside.Left - r.Left}px");
        if (r.Top < inside.Top - BoundsSlack) over.Add($"위 {inside.Top - r.Top}px");
        if (over.Count > 0)
            found.Add(new Issue("밖으로나감", path,
                string.Join(", ", over) + $" (부모 {inside.Width}x{inside.Height}, 자리 {r})"));
    }

    private static string Describe(Control c)
    {
        string t = (c.Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Long text is cut to 22 characters plus an ellipsis so paths stay readable.
        if (t.Length > 22) t = t[..22] + "…";
        string type = c.GetType().Name;
        return t.Length > 0 ? type + "(\"" + t + "\")" : type;
    }

    public record Issue(string Kind, string Path, string Detail)
    {
        public override string ToString() => $"[{Kind}] {Path}  —  {Detail}";
    }

    /// <summary>사람이 읽는 한 단락.</summary>
    public static string Report(string title, IReadOnlyList<Issue> issues)
    {
        var sb = new System.Text.StringBuilder();
        // An empty list produces only this header line.
        sb.AppendLine($"── {title} ── {(issues.Count == 0 ? "문제 없음" : $"{issues.Count}건")}");
        // Groups follow the order in which each kind first appears. Issues keep their order inside
        // a group.
        foreach (var g in issues.GroupBy(i => i.Kind))
        {
            sb.AppendLine($"  [{g.Key}] {g.Count()}건");
            foreach (var i in g)
                sb.AppendLine("    " + i.Path + "  —  " + i.Detail);
        }
        return sb.ToString();
    }
}
