using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 자료실 글 하나 보기 — 분류·제목·제조사/날짜/조회, 본문, 받을 파일이 있으면 [다운로드].
/// 크기는 부른 창의 S(96DPI 기준 → 화면 px)를 그대로 쓴다. 링크 열기는 부른 쪽이 맡는다.
/// </summary>
public sealed class LibraryDetailDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(0, 112, 192);
    private static readonly Color CardBorder = Color.FromArgb(205, 214, 228);
    private static readonly Color BodyBack = Color.FromArgb(243, 247, 253);
    private static readonly Color Sub = Color.FromArgb(120, 130, 145);
    private static readonly Color Ink = Color.FromArgb(24, 34, 52);

    public LibraryDetailDialog(LibraryService.LibraryItem item, Func<int, int> S, Action<string> openUrl)
    {
        Text = "자료실 - " + item.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = BodyBack;
        ClientSize = new Size(S(680), S(560));

        var band = new Panel { Dock = DockStyle.Top, Height = S(52), BackColor = Accent };
        band.Controls.Add(new Label
        {
            Text = LibraryService.CategoryIcon(item.Category) + "  " + LibraryService.CategoryLabel(item.Category),
            Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = Accent,
            AutoSize = true, Location = new Point(S(20), S(14)),
        });
        Controls.Add(band);

        int x = S(24), w = ClientSize.Width - S(48), y = S(68);
        Controls.Add(new Label
        {
            Text = item.Title, Location = new Point(x, y), Size = new Size(w, S(30)), AutoEllipsis = true, UseMnemonic = false,
            Font = new Font("맑은 고딕", 14f, FontStyle.Bold), ForeColor = Ink,
        });
        y += S(34);

        string meta = "";
        if (!string.IsNullOrWhiteSpace(item.Vendor)) meta += item.Vendor + " · ";
        if (item.RegDate > DateTime.MinValue) meta += item.RegDate.ToString("yyyy-MM-dd") + " · ";
        if (!string.IsNullOrWhiteSpace(item.Writer)) meta += item.Writer + " · ";
        meta += "조회 " + item.Views;
        Controls.Add(new Label
        {
            Text = meta, Location = new Point(x, y), Size = new Size(w, S(20)), AutoEllipsis = true, UseMnemonic = false,
            Font = new Font("맑은 고딕", 9f), ForeColor = Sub,
        });
        y += S(30);

        bool hasFile = !string.IsNullOrWhiteSpace(item.FileUrl);
        int bodyH = ClientSize.Height - y - S(hasFile ? 76 : 70);
        var body = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = Color.White, Font = new Font("맑은 고딕", 10f), ForeColor = Ink,
            Text = string.IsNullOrWhiteSpace(item.Content) ? "(본문 없음)" : item.Content!.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        var frame = new Panel { Location = new Point(x, y), Size = new Size(w, bodyH), BackColor = Color.White, Padding = new Padding(S(10)) };
        frame.Paint += (_, e) => { using var pen = new Pen(CardBorder); e.Graphics.DrawRectangle(pen, 0, 0, frame.Width - 1, frame.Height - 1); };
        body.Dock = DockStyle.Fill;
        frame.Controls.Add(body);
        Controls.Add(frame);

        int by = ClientSize.Height - S(56);
        if (hasFile)
        {
            string size = LibraryService.HumanSize(item.FileSize);
            var dl = new Button
            {
                Text = "⬇  다운로드" + (size.Length > 0 ? "  " + size : ""),
                Location = new Point(x, by), Size = new Size(S(220), S(40)), FlatStyle = FlatStyle.Flat,
                BackColor = Accent, ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand,
            };
            dl.FlatAppearance.BorderSize = 0;
            dl.Click += (_, _) => openUrl(item.FileUrl!);
            Controls.Add(dl);
            if (!string.IsNullOrWhiteSpace(item.FileName))
                Controls.Add(new Label
                {
                    Text = item.FileName, Location = new Point(x + S(232), by + S(11)), Size = new Size(w - S(232) - S(136), S(20)),
                    AutoEllipsis = true, UseMnemonic = false, Font = new Font("맑은 고딕", 9f), ForeColor = Sub,
                });
        }
        var close = new Button
        {
            Text = "닫  기", Location = new Point(x + w - S(126), by), Size = new Size(S(126), S(40)), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(236, 239, 245), ForeColor = Ink, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            DialogResult = DialogResult.Cancel,
        };
        close.FlatAppearance.BorderSize = 0;
        Controls.Add(close);
        CancelButton = close;
    }
}
