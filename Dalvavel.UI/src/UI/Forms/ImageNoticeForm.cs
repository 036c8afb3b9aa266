
/*
 * Shows a picture notice as a borderless, topmost modal card and returns once the user closes it.
 * The image bytes are decoded first, and if decoding throws, the method returns without showing
 * anything. The picture is shrunk to fit the screen under the cursor, but never enlarged. The
 * dialog's size and button positions are derived from the picture box's bounds. An "open" button
 * is added only for http or https links, and the decoded image is disposed once the dialog
 * returns.
 */
namespace Dalvavel.UI.Forms;

/// <summary>
/// 그림 공지를 모달로 보여 준다.
/// </summary>
public static class ImageNoticeForm
{
    public static void Show(IWin32Window? owner, string title, byte[] imageBytes, string? link = null)
    {
        Image image;
        try { image = UiImage.Load(imageBytes); }
        catch { return; }

        using var dlg = new Form();
        dlg.FormBorderStyle = FormBorderStyle.None;           // 공용 카드 크롬이 제목 막대를 그린다.
        dlg.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        dlg.BackColor = Color.White;
        dlg.ShowInTaskbar = false;
        dlg.TopMost = true;

        // DPI 배율. 폼이 인식한 값을 쓴다.
        float sc = dlg.CurrentDpi / 96f;
        // Converts 96-dpi design pixels to the form's DPI; at 144 dpi sc is 1.5, so S(16) gives
        // 24.
        int S(int v) => (int)(v * sc);

        bool linkIsUrl = !string.IsNullOrWhiteSpace(link) &&
            (link!.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             link.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        // The card chrome returns the y offset below its title band, and all content is laid out
        // from there.
        int y = UiStyle.ApplyCardChrome(dlg, "📣", title,
            closable: true, closeOnly: true, windowTitle: false, appBadge: false);

        // 그림이 너무 크면 화면 안에 들어가도록 줄인다(원래 크기는 넘지 않는다).
        var screen = Screen.FromPoint(Cursor.Position)?.WorkingArea ?? Screen.PrimaryScreen!.WorkingArea;
        int maxW = Math.Min(S(900), (int)(screen.Width * 0.75));
        int maxH = Math.Min(S(680), (int)(screen.Height * 0.70));
        // k is capped at 1 so small images keep their size; at 96 dpi on a large screen, a
        // 1800×900 image gives k = min(900/1800, 680/900) = 0.5, so it is shown at 900×450.
        double k = Math.Min(1.0, Math.Min(maxW / (double)image.Width, maxH / (double)image.Height));
        // The box is at least 320×180, and Zoom mode keeps the aspect ratio inside that box rather
        // than stretching the image.
        int w = Math.Max(S(320), (int)(image.Width * k));
        int h = Math.Max(S(180), (int)(image.Height * k));

        var pic = new PictureBox
        {
            Image = image,
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(S(16), y + S(14), w, h),
            BackColor = Color.White,
        };
        dlg.Controls.Add(pic);

        int btnY = pic.Bottom + S(14);
        int btnH = S(46);
        // The buttons are right-aligned to the picture's right edge.
        int right = pic.Right;

        var ok = UiStyle.MakeCardButton("확  인", Point.Empty, new Size(S(132), btnH), UiStyle.Accent);
        ok.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        ok.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;

        if (linkIsUrl)
        {
            var open = UiStyle.MakeSoftButton("열어 보기", Point.Empty, new Size(S(150), btnH));
            open.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            open.Click += (_, _) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link!) { UseShellExecute = true }); }
                catch { }
            };
            // The open button sits 8 scaled pixels left of OK, using OK's width, which is already
            // fixed by its Size.
            open.Location = new Point(right - ok.Width - S(8) - open.Width, btnY);
            dlg.Controls.Add(open);
        }
        ok.Location = new Point(right - ok.Width, btnY);

        // The client area wraps the picture and the button row with a 16-pixel margin, so it must
        // be set after all bounds are known.
        dlg.ClientSize = new Size(pic.Right + S(16), btnY + btnH + S(16));
        UiStyle.KeepOnScreen(dlg);

        if (owner == null) dlg.ShowDialog();
        else dlg.ShowDialog(owner);

        // Runs after the modal loop ends, when nothing displays the image any more.
        image.Dispose();
    }
}
