/*
 * Draws a trash-bin picture whose contents rise with the Recycle Bin's size, and empties the bin
 * when the picture or its button is clicked. Size and item count come from the shell query, run
 * either synchronously (Refresh2) or on a worker thread (RefreshInBackground); both paths store
 * results through Apply. EmptyAsync asks for confirmation, starts the paper animation, runs the
 * shell empty call off the UI thread, re-queries, then logs the bytes freed and raises Emptied.
 * OnPaint is also the animation clock: every paint eases the fill and lid toward their targets and
 * advances the fly and float timers, so motion only happens while the control keeps being
 * repainted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 휴지통 그림 + 비우기.
/// 굵은 텍스트 대신 그림으로 — 차 있을수록 아래에서부터 차오르고, 거의 차면 흔들린다.
/// 비우면 종이가 사방으로 흩어진다.
///  - 조회·비우기 모두 셸 API(SHQueryRecycleBin/SHEmptyRecycleBin)만 쓴다.
/// </summary>
internal sealed class RecycleBinArt : ArtControl
{
    private bool _hover, _busy, _warned;
    private float _fly = -1f;        // 비우기 애니메이션 (0~1, 음수면 없음)
    /// <summary>
    /// _lid is the lid opening from 0 (closed) to 1 (fully open, 38 degrees); _shown is the drawn
    /// fill level, which trails Fill01.
    /// </summary>
    private float _lid, _shown;
    private Rectangle _btn;
    private string _floatText = "";
    private float _floatT = -1f;     // 비우며 확보한 용량 떠오르기 (음수면 없음)
    private bool _querying;
    /// <summary>
    /// The fixed seed gives the same paper scatter sequence on every run.
    /// </summary>
    private readonly Random _rnd = new(7);
    /// <summary>
    /// Each entry holds a paper scrap's start point (dx, dy), its velocity (vx, vy) and its size
    /// (sz), set by SpawnPaper and read during the fly animation.
    /// </summary>
    private readonly List<(float dx, float dy, float vx, float vy, float sz)> _paper =
        new List<(float, float, float, float, float)>();

    /// <summary>
    /// Bytes and Items change only through Apply, and only when the shell query succeeds.
    /// </summary>
    public long Bytes { get; private set; }
    public long Items { get; private set; }

    /// <summary>비우기를 마친 뒤.</summary>
    public event Action Emptied;

    public Action<string> Log { get; set; }

    public RecycleBinArt()
    {
        Cursor = Cursors.Default;
        MouseMove += (s, e) =>
        {
            // The hover area is the button and the bin drawing together; the cursor is recomputed
            // only when the hover state flips.
            bool on = _btn.Contains(e.Location) || BinRect().Contains(e.Location);
            if (on != _hover) { _hover = on; Cursor = on && Items > 0 && !_busy ? Cursors.Hand : Cursors.Default; }
        };
        MouseLeave += (s, e) => { _hover = false; Cursor = Cursors.Default; };
        MouseClick += async (s, e) =>
        {
            // Clicks do nothing while an empty is running or when the bin holds no items, which
            // keeps EmptyAsync from overlapping itself.
            if (e.Button != MouseButtons.Left || _busy || Items <= 0) return;
            if (!_btn.Contains(e.Location) && !BinRect().Contains(e.Location)) return;
            await EmptyAsync();
        };
    }

    // --- 조회 (셸) ------------------------------------------------------------

    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    /// <summary>
    /// Both structs mirror the same shell struct. The 64-bit one uses default sequential layout,
    /// which pads cbSize to 8 bytes (size 24); the 32-bit one sets Pack = 1, so the longs follow
    /// cbSize directly (size 20).
    /// </summary>
    private struct SHQUERYRBINFO64 { public int cbSize; public long i64Size; public long i64NumItems; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SHQUERYRBINFO32 { public int cbSize; public long i64Size; public long i64NumItems; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    private static extern int SHQueryRecycleBin64(string pszRootPath, ref SHQUERYRBINFO64 info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
    private static extern int SHQueryRecycleBin32(string pszRootPath, ref SHQUERYRBINFO32 info);

    /// <summary>동기 조회.</summary>
    public void Refresh2() => Apply(Query());

    /// <summary>백그라운드에서 조회 — 이미 조회 중이면 건너뛴다.</summary>
    public async void RefreshInBackground()
    {
        // This guard and the flag reset in finally keep at most one background query in flight; a
        // call made meanwhile is dropped rather than queued.
        if (_querying) return;
        _querying = true;
        try
        {
            var r = await System.Threading.Tasks.Task.Run(Query);
            // When started from the UI thread, the await resumes there, so Apply runs on the UI
            // thread; a control disposed during the query is left untouched.
            if (!IsDisposed) Apply(r);
        }
        catch { }
        finally { _querying = false; }
    }

    /// <summary>
    /// A null root path queries the bins of all drives together. Exceptions are turned into hr -1
    /// with zero counts, which Apply then treats as a failure.
    /// </summary>
    private static (int hr, long bytes, long items) Query()
    {
        try
        {
            // IntPtr.Size picks the struct layout that matches the process bitness.
            if (IntPtr.Size == 8)
            {
                var i = new SHQUERYRBINFO64 { cbSize = Marshal.SizeOf<SHQUERYRBINFO64>() };
                return (SHQueryRecycleBin64(null, ref i), i.i64Size, i.i64NumItems);
            }
            var j = new SHQUERYRBINFO32 { cbSize = Marshal.SizeOf<SHQUERYRBINFO32>() };
            return (SHQueryRecycleBin32(null, ref j), j.i64Size, j.i64NumItems);
        }
        catch { return (-1, 0, 0); }
    }

    private void Apply((int hr, long bytes, long items) r)
    {
        try
        {
            int hr = r.hr;
            // A failed query keeps the previous Bytes and Items rather than resetting them to
            // zero.
            if (hr == 0) { Bytes = r.bytes; Items = r.items; }
            // _warned is never cleared, so only the first failure is logged for the life of the
            // control.
            if (hr != 0 && !_warned) { _warned = true; Log?.Invoke($"[디스크 정리] 휴지통 크기를 못 읽었습니다(0x{hr:X8})"); }
        }
        catch { }
    }

    // --- 비우기 ---------------------------------------------------------------

    private async System.Threading.Tasks.Task EmptyAsync()
    {
        // With no containing form, the confirmation step is skipped and emptying goes ahead
        // directly.
        var f = FindForm();
        string msg = $"휴지통에 든 {Items:N0}개 · {Gb(Bytes)} 를 영구히 지웁니다.\n지운 것은 되살릴 수 없습니다.";
        if (f != null && !UiStyle.ShowConfirm(f, "휴지통 비우기", UiStyle.Danger, msg,
            "비우기", UiStyle.Danger, "취  소")) return;

        // _busy disables the button and clicks until the end of this method; _fly = 0 starts the
        // scatter animation right away, before the shell call returns.
        _busy = true;
        long before = Bytes;
        _fly = 0f; SpawnPaper();

        // The empty runs on a worker thread with no confirmation, progress UI or sound, because
        // the confirmation has already been shown above.
        int hr = await System.Threading.Tasks.Task.Run(() =>
        {
            try { return SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND); }
            catch { return -1; }
        });
        // Re-querying after the empty supplies the new Bytes, used to work out how much was freed.
        Refresh2();

        // Example: 3 GiB before and 0 after frees 3 GiB. If the re-query fails, Bytes keeps the
        // old value, freed is 0, and no floating text is shown.
        long freed = Math.Max(0, before - Bytes);
        Log?.Invoke(hr == 0 ? "[디스크 정리] 휴지통을 비웠습니다 - " + Gb(freed) : $"[디스크 정리] 휴지통을 비우지 못했습니다(0x{hr:X})");
        if (freed > 0) { _floatText = "−" + Gb(freed); _floatT = 0f; }
        _busy = false;
        Emptied?.Invoke();
    }

    /// <summary>
    /// Creates nine scraps spread across the middle half of the bin's width at 35% of its height.
    /// Each gets a random sideways velocity and an upward (negative) vertical one, so the scraps
    /// burst up and out.
    /// </summary>
    private void SpawnPaper()
    {
        _paper.Clear();
        var r = BinRect();
        for (int i = 0; i < 9; i++)
            _paper.Add((r.X + r.Width * (0.25f + 0.5f * (float)_rnd.NextDouble()),
                        r.Y + r.Height * 0.35f,
                        (float)(_rnd.NextDouble() - 0.5) * S(3.2f),
                        -S(2.4f) - (float)_rnd.NextDouble() * S(2.2f),
                        S(3f) + (float)_rnd.NextDouble() * S(3f)));
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBinW")]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint flags);

    // --- 렌더 -----------------------------------------------------------------

    private Rectangle BinRect()
    {
        // The bin is at most S(48f) tall and shrinks with a short control, leaving S(62f) below it
        // for the caption and button; its height never drops below S(22f), and its width is 82% of
        // size.
        int size = Math.Min(S(48f), Height - S(62f));
        int bw = (int)(size * 0.82f);
        return new Rectangle((Width - bw) / 2, S(13f), bw, Math.Max(S(22f), size));
    }

    private float Fill01
    {
        get
        {
            // Bytes is counted in 64 MiB units and mapped through log10(1 + x) / log10(161). So 64
            // MiB gives about 0.14, 1 GiB about 0.56, and 10 GiB (160 units) exactly 1, where the
            // value is capped.
            if (Bytes <= 0) return 0f;
            // 로그 스케일 — 몇백 MB와 수십 GB를 한 화면에 보이려면.
            return (float)Math.Min(1.0, Math.Log10(1.0 + Bytes / (64.0 * 1024 * 1024)) / Math.Log10(161.0));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Each paint advances the timers by a fixed step, not by elapsed time, so the animation
        // speed follows the repaint rate.
        float dt = 0.04f;
        // Each paint closes 12% of the gap between the shown fill and the target, so changes glide
        // in over several frames instead of jumping.
        _shown += (Fill01 - _shown) * 0.12f;
        float wantLid = _fly >= 0 ? 1f : (_hover && Items > 0 ? 0.35f : 0f);
        _lid += (wantLid - _lid) * 0.25f;
        // _fly grows 0.036 per paint and resets after 1.2, about 34 frames. Paper positions clamp
        // at t = 1, so the last part is a short pause with the scraps fully faded.
        if (_fly >= 0) { _fly += dt * 0.9f; if (_fly > 1.2f) _fly = -1f; }
        if (_floatT >= 0) { _floatT += dt * 0.6f; if (_floatT > 1f) _floatT = -1f; }

        // 덜 차면 초록, 많이 차면 빨강
        Color fill = Bytes < 1L << 30 ? Green : Bytes < 5L << 30 ? Amber : Red;
        var r = BinRect();
        // Fill colour steps at 1 GiB and 5 GiB, while shaking begins at a shown fill above 0.85,
        // which the log scale reaches near 4.6 GiB.
        bool shaking = _shown > 0.85f;
        float wob = shaking ? (float)Math.Sin(T * 6f) * S(1.5f) : 0f;

        // 바닥 그림자
        using (var sh = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) g.FillEllipse(sh, r.X - S(4f), r.Bottom - S(2f), r.Width + S(8f), S(7f));

        // 사다리꼴 본체
        int inset = (int)(r.Width * 0.12f);
        var body = new[] { new Point(r.X, r.Y), new Point(r.Right, r.Y), new Point(r.Right - inset, r.Bottom), new Point(r.X + inset, r.Bottom) };
        using (var path = new GraphicsPath())
        {
            path.AddPolygon(body);
            using (var fb = new LinearGradientBrush(r, Color.FromArgb(246, 249, 253), Color.FromArgb(214, 224, 238), 0f))
                g.FillPath(fb, path);

            // 찬 만큼 아래에서부터 채운다(물이 차듯)
            if (_shown > 0.01f)
            {
                // Clipping to the trapezoid path keeps the rectangular fill and the surface
                // ellipses inside the slanted sides; the saved state is restored right after.
                var clip = g.Save();
                g.SetClip(path);
                // Example: a bin 40 px tall at _shown 0.5 fills its bottom 20 px, shifted by the
                // wobble offset while shaking.
                int h = (int)(r.Height * Math.Min(1f, _shown));
                var fillRect = new Rectangle(r.X, r.Bottom - h + (int)wob, r.Width, h + S(2f));
                using (var fb = new LinearGradientBrush(fillRect, ControlPaint.Light(fill, 0.55f), fill, 90f)) g.FillRectangle(fb, fillRect);
                // 표면 출렁임
                for (int seg = 0; seg < 5; seg++)
                {
                    float sx = r.X + r.Width * (0.15f + seg * 0.17f);
                    float sy = r.Bottom - h + S(4f) + (float)Math.Sin(T * 2f + seg) * S(1f);
                    using (var bub = new SolidBrush(Color.FromArgb(150, 255, 255, 255))) g.FillEllipse(bub, sx, sy, S(7f), S(5f));
                }
                g.Restore(clip);
            }

            // 세로 주름
            using (var line = new Pen(Color.FromArgb(70, 90, 110, 140), S(1.4f)))
                for (int seg = 1; seg <= 3; seg++)
                {
                    float fx = seg / 4f;
                    g.DrawLine(line, r.X + r.Width * fx, r.Y + S(6f), r.X + inset * 0.6f + (r.Width - inset * 1.2f) * fx, r.Bottom - S(5f));
                }
            using (var outline = new Pen(Color.FromArgb(150, 110, 128, 156), S(1.2f))) g.DrawPath(outline, path);
        }

        // 뚜껑·손잡이 — 여는 각도가 _lid
        float ang = -_lid * 38f + (_hover && _fly < 0 && Items > 0 ? (float)Math.Sin(T * 9f) * 3f : 0f);
        // The lid sits just above the body and is S(10f) wider than it. The transform pair below
        // rotates it about its bottom-right corner, so a negative angle lifts the left edge like a
        // hinge.
        var lidR = new RectangleF(r.X - S(5f), r.Y - S(9f), r.Width + S(10f), S(8f));
        var st = g.Save();
        g.TranslateTransform(lidR.Right, lidR.Bottom);
        g.RotateTransform(ang);
        g.TranslateTransform(-lidR.Right, -lidR.Bottom);
        using (var lp = UiStyle.RoundedRect(Rectangle.Round(lidR), S(3f)))
        using (var lb = new LinearGradientBrush(Rectangle.Round(lidR), Color.FromArgb(120,140,170), Color.FromArgb(78,98,130), 90f)) g.FillPath(lb, lp);
        using (var hp = UiStyle.RoundedRect(Rectangle.Round(new RectangleF(lidR.X + lidR.Width / 2 - S(7f), lidR.Y - S(5f), S(14f), S(6f))), S(3f)))
        using (var hb = new SolidBrush(Color.FromArgb(96,116,148))) g.FillPath(hb, hp);
        g.Restore(st);

        // 차는 동안 떨어지는 종이
        if (shaking && _fly < 0)
            for (int i = 0; i < 3; i++)
            {
                float dx = r.X + r.Width * (0.25f + i * 0.25f);
                float dy = r.Y - S(11f) - Math.Abs((float)Math.Sin(T * 4f + i * 1.7)) * S(4f);
                using (var pb = new SolidBrush(Color.FromArgb(220, 255, 255, 255)))
                using (var pp = new Pen(Color.FromArgb(120, fill), 1f))
                {
                    g.FillEllipse(pb, dx, dy, S(7f), S(6f));
                    g.DrawEllipse(pp, dx, dy, S(7f), S(6f));
                }
            }

        // 비우기 애니메이션 — 사방으로 튀어 떨어진다
        if (_fly >= 0)
            for (int i = 0; i < _paper.Count; i++)
            {
                var p = _paper[i];
                // Position follows the initial velocity plus a t-squared term, so scraps rise and
                // then arc downward, while alpha fades from 230 to 0 over the same t.
                float t = Math.Min(1f, _fly);
                float x = p.dx + p.vx * t * 30f;
                float y = p.dy + p.vy * t * 30f + S(14f) * t * t;
                int a = (int)(230f * (1f - t));
                using (var pb = new SolidBrush(Color.FromArgb(Math.Max(0, a), 255, 255, 255)))
                using (var pp = new Pen(Color.FromArgb(Math.Max(0, a / 2), fill), 1f))
                {
                    g.FillEllipse(pb, x, y, p.sz * 2f, p.sz * 1.6f);
                    g.DrawEllipse(pp, x, y, p.sz * 2f, p.sz * 1.6f);
                }
            }

        // 글자 — 빨간 숫자 대신 은은하게
        using (var bold = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
        using (var small = new Font("맑은 고딕", 8f))
        {
            int tt = r.Bottom + S(6f);
            string head = Items <= 0 ? "휴지통 · 비어 있음"
                          : $"휴지통 {Gb(Bytes)} · {Items:N0}개";
            TextRenderer.DrawText(g, head, bold, new Rectangle(0, tt, Width, S(16f)),
                Items <= 0 ? Sub : Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            // 비우기 단추
            int bw = Math.Min(Width - S(16f), S(110f)), bh = S(22f);
            // The button rectangle is stored during paint because the mouse handlers hit-test
            // against it; before the first paint it is empty and only the bin area responds.
            _btn = new Rectangle((Width - bw) / 2, tt + S(18f), bw, bh);
            bool en = Items > 0 && !_busy;
            using (var p = UiStyle.RoundedRect(_btn, bh / 2))
            {
                var base0 = en ? (shaking ? Red : Accent) : Color.FromArgb(226, 231, 239);
                if (en && shaking)
                {
                    // 차면 은은하게 숨쉬듯
                    float pulse = (float)(0.5 + 0.5 * Math.Sin(T * 3.2));
                    using (var gl = new Pen(Color.FromArgb((int)(40 + 60 * pulse), Red), S(3f))) g.DrawPath(gl, p);
                }
                using (var fb = new LinearGradientBrush(_btn, en ? ControlPaint.Light(base0, _hover ? 0.35f : 0.2f) : base0, base0, 90f))
                    g.FillPath(fb, p);
            }
            string lab = _busy ? "비우는 중…" : (Items > 0 ? "휴지통 비우기" : "비어 있음");
            TextRenderer.DrawText(g, lab, small, _btn, en ? Color.White : Sub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // 비우며 확보한 용량 떠오르기
            if (_floatT >= 0 && _floatText.Length > 0)
            {
                // The freed-space label fades from full opacity and rises S(18f) over about 42
                // paints, as _floatT advances 0.024 per paint until it passes 1.
                int a = (int)(255f * (1f - _floatT));
                using (var f2 = new Font("맑은 고딕", 10f, FontStyle.Bold))
                    TextRenderer.DrawText(g, _floatText, f2,
                        new Rectangle(0, (int)(r.Y - S(4f) - _floatT * S(18f)), Width, S(18f)),
                        Color.FromArgb(Math.Max(0, a), Green), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
