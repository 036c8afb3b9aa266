/*
 * Shows a branch application form as a template image with field texts drawn over it at twip
 * positions. The constructor renders the overlay once into a bitmap. That bitmap is then shown
 * scaled in a PictureBox, written to a file by SaveImage and drawn onto a printed page by
 * PrintImage. The form owns the rendered bitmap and frees it in Dispose.
 */
using System.Drawing.Printing;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>가맹점 신청서(Word 양식 원본) 보기 — 양식 이미지 + 입력값 오버레이.
/// 이미지로 저장(PNG/JPEG) / 인쇄 가능.</summary>
public sealed class ApplicationFormViewer : Form
{
    /// <summary>입력값 한 칸 — 좌표는 twip(OOXML 길이 단위, 1/1440 인치).</summary>
    public record Field(int LeftTwip, int TopTwip, int WidthTwip, string Text, bool Bold = false);

    /// <summary>
    /// Integer division truncates: a LeftTwip of 2880 gives x = 192 px and 2890 also gives 192.
    /// </summary>
    private const int TwipPerPixel = 15; // 96 DPI 기준: 1440/96

    private readonly Image _template;
    private readonly List<Field> _fields;
    private readonly string _title;
    private readonly string _saveName;
    /// <summary>
    /// Null before rendering and after Dispose; SaveImage and PrintImage check for null and do
    /// nothing in that case.
    /// </summary>
    private Bitmap? _rendered;

    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public ApplicationFormViewer(string title, Image template, List<Field> fields, string saveName)
    {
        _title = title; _template = template; _fields = fields; _saveName = saveName;
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = false;

        int chrome = UiStyle.ApplyCardChrome(this, "📄", title, showMin: true, showClose: true);
        int w = S(660);
        // Keeps the template's aspect ratio. For example, a 1240×1754 template at w = 660 gives h
        // = 1754 / 1240 * 660 ≈ 933.6, truncated to 933.
        int h = (int)((double)_template.Height / _template.Width * w);
        // The width adds a 16-pixel margin on each side, and the height adds the chrome, the image
        // and room for the button row.
        ClientSize = new Size(w + S(32), chrome + h + S(80));

        // Rendering happens only here, so any change to the field list after construction is never
        // drawn.
        _rendered = Render();
        var pic = new PictureBox
        {
            Image = _rendered, SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(S(16), chrome + S(8)), Size = new Size(w, h),
            BackColor = Color.White, BorderStyle = BorderStyle.None
        };
        Controls.Add(pic);

        int by = chrome + h + S(18);
        var btnSave = UiStyle.MakeCardButton("💾  이미지로 저장", new Point(S(16), by), new Size(S(200), S(44)), UiStyle.Accent);
        btnSave.Click += (_, _) => SaveImage();
        Controls.Add(btnSave);

        var btnPrint = UiStyle.MakeSoftButton("🖨  인쇄", new Point(S(224), by), new Size(S(130), S(44)));
        btnPrint.Click += (_, _) => PrintImage();
        Controls.Add(btnPrint);

        // Right-aligned: the client width minus 146 leaves the 130-pixel button followed by a
        // 16-pixel margin.
        var btnClose = UiStyle.MakeSoftButton("닫  기", new Point(w + S(32) - S(146), by), new Size(S(130), S(44)));
        btnClose.Click += (_, _) => Close();
        Controls.Add(btnClose);
        // Makes Esc close the window.
        CancelButton = btnClose;
    }

    /// <summary>양식 원본 이미지 위에 입력값 글씨를 그림 (한 줄, 넘치면 말줄임).</summary>
    private Bitmap Render()
    {
        // The bitmap uses the template's own pixel size, not the display size, because field
        // coordinates are converted to template pixels; the PictureBox zoom scales it down for
        // display.
        var bmp = new Bitmap(_template.Width, _template.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            // Painting white first keeps any transparent areas of the template from staying
            // transparent in the saved or printed image.
            g.Clear(Color.White);
            g.DrawImage(_template, 0, 0, _template.Width, _template.Height);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var brush = new SolidBrush(Color.FromArgb(55, 65, 85));
            using var sf = new StringFormat(StringFormatFlags.NoWrap)
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            };
            foreach (var f in _fields)
            {
                // Blank fields draw nothing.
                if (string.IsNullOrWhiteSpace(f.Text)) continue;
                int x = f.LeftTwip / TwipPerPixel;
                int y = f.TopTwip / TwipPerPixel;
                // Each box is the field's width and a fixed 26 pixels high; with centered line
                // alignment and NoWrap, the text sits on one line around y + 13, and overflow ends
                // in an ellipsis.
                int fw = f.WidthTwip / TwipPerPixel;
                // A new font is created per drawn field and disposed at the end of each iteration.
                using var font = new Font("맑은 고딕", 7.5f, f.Bold ? FontStyle.Bold : FontStyle.Regular);
                g.DrawString(f.Text, font, brush, new RectangleF(x, y, fw, 26f), sf);
            }
        }
        return bmp;
    }

    private void SaveImage()
    {
        if (_rendered == null) return;
        using var dlg = new SaveFileDialog
        {
            Title = _title + " 저장",
            Filter = "PNG 이미지 (*.png)|*.png|JPEG 이미지 (*.jpg)|*.jpg",
            FileName = _saveName
        };
        // If the dialog is cancelled, nothing is saved.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The format is chosen only by extension: anything not ending in ".jpg", including
            // ".jpeg", is written as PNG.
            var fmt = dlg.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png;
            _rendered.Save(dlg.FileName, fmt);
            UiStyle.ShowNotice(this, "✅", "저장 완료", "신청서를 저장했습니다.\n\n" + dlg.FileName, UiStyle.Success);
        }
        catch (Exception ex)
        {
            // Save errors are reported in a notice rather than thrown to the caller.
            UiStyle.ShowNotice(this, "❗", "저장 실패", ex.Message, UiStyle.Danger);
        }
    }

    private void PrintImage()
    {
        if (_rendered == null) return;
        try
        {
            using var doc = new PrintDocument();
            doc.PrintPage += (_, e) =>
            {
                var b = e.MarginBounds;
                // Fits the image inside the margins while keeping its proportions. For example,
                // 650×900 bounds and a 1240×1754 image give min(0.524, 0.513) = 0.513, so the
                // image is drawn at 636×900. Images smaller than the page are scaled up.
                double scale = Math.Min((double)b.Width / _rendered.Width, (double)b.Height / _rendered.Height);
                int w = (int)(_rendered.Width * scale), h = (int)(_rendered.Height * scale);
                e.Graphics!.DrawImage(_rendered, b.Left, b.Top, w, h);
            };
            using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
            // The handler never sets HasMorePages, so the job prints a single page.
            if (dlg.ShowDialog(this) == DialogResult.OK) doc.Print();
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(this, "❗", "인쇄 실패", ex.Message, UiStyle.Danger);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the rendered bitmap is disposed here; the template passed in is left to the caller.
        if (disposing) { _rendered?.Dispose(); _rendered = null; }
        base.Dispose(disposing);
    }
}
