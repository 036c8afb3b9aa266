/*
 * Shows a borderless, topmost notice at the bottom right when an install starts, with the model
 * name and the version keys read from memory, so the viewer can confirm it is the right model. The
 * constructor lays out the labels top to bottom at DPI-scaled offsets and sizes the window from
 * three things: whether there are several keys, whether there is a port line, and whether small
 * mode is on. It then places the window above any window docked in that corner. A 30 ms timer
 * slides and fades the window in and repaints the title band and progress bar, while a one-second
 * timer counts down to auto-close. UpdateCardKeys can refresh the key text from any thread, and
 * the stop button raises PickAgainRequested only after a confirmation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 설치가 시작될 때 제일 아래 오른쪽 모서리에 잠깐 뜨는 알림창 (진단 창 바로 위에 얌전히 붙어 선다).
/// "방금 시작한 그 설치가 이 모델이 맞습니까?" — 보는 사람은 이 한 가지만 확신하면 됩니다.
/// </summary>
public class InstallingBanner : Form
{
    /// <summary>
    /// These labels are fields because UpdateCardKeys and the countdown tick change their text
    /// after construction.
    /// </summary>
    private readonly Label _lblWhat;
    private readonly Label _lblKey;
    private readonly Label _lblMany;
    private readonly Label _lblCountdown;
    /// <summary>
    /// Fires once a second to decrement _remainSeconds and close the window when it reaches zero.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer();
    /// <summary>
    /// Drives the slide-in and the header and progress-bar animation every 30 ms. It is started in
    /// OnShown, not in the constructor.
    /// </summary>
    private readonly System.Windows.Forms.Timer _anim = new System.Windows.Forms.Timer();
    /// <summary>
    /// Animation clock that grows by 0.03 per 30 ms tick, so it advances roughly one unit per
    /// second. It is never reset, so OnPaint uses it only through modulo or sine.
    /// </summary>
    private float _t;
    /// <summary>
    /// Entrance progress from 0 to 1, stepped by 0.06 per tick, so the slide-in finishes after 17
    /// ticks.
    /// </summary>
    private float _enter;
    /// <summary>
    /// int.MinValue means OnShown has not yet recorded the final Top, so the animation tick leaves
    /// Top alone until then.
    /// </summary>
    private int _targetTop = int.MinValue;
    /// <summary>
    /// Full countdown length, used as the progress-bar denominator. The constructor sets it to 20
    /// or 60 to match the starting remaining time.
    /// </summary>
    private int _totalSeconds = AutoCloseSeconds;
    private const int AutoCloseSeconds = 60;
    private const int SmallAutoCloseSeconds = 20;
    private int _remainSeconds = AutoCloseSeconds;
    private readonly bool _small;

    /// <summary>
    /// 보는 사람이 [설치 멈추기] 를 눌러 멈추기를 확인했을 때 알립니다.
    /// </summary>
    public event Action? PickAgainRequested;

    /// <summary>
    /// Scales a 96-DPI design value to the current DPI, truncating toward zero. At 144 DPI, S(62)
    /// gives 93.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
    private int S(float v) => (int)(v * this.CurrentDpi / 96f);

    public InstallingBanner(string modelName, System.Collections.Generic.List<(string Key, string Domain)> cardKeys,
        string how = "", bool? forceSmall = null, string portLine = "")
    {
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;

        // Header height, matching the painted band in OnPaint. The labels start just below it.
        int header = S(62);
        bool keyMany = cardKeys.Count > 1;

        // ?? binds looser than ||, so the screen-size test only runs when forceSmall is null. A
        // 1280x1024 work area at 96 DPI is narrower than 1300, so it selects small mode.
        _small = forceSmall ?? UiStyle.AppWorkArea.Height < S(900) || UiStyle.AppWorkArea.Width < S(1300);

        if (_small)
        {
            _remainSeconds = SmallAutoCloseSeconds;
        }
        // Total equals the starting remainder, so the progress bar begins full.
        _totalSeconds = _remainSeconds;

        bool portIsUseful = portLine.Length > 0 && forceSmall != true;

        // Height is the header plus 168, or 192 when the extra-keys row is needed, plus 26 for the
        // port line. At 96 DPI with one key and no port line, this gives 540 by 230.
        ClientSize = new Size(S(_small ? 430 : 540), header + S(keyMany ? 192 : 168) + S(portIsUseful && !_small ? 26 : 0));

        int topY = header + S(14);
        _lblCountdown = new Label
        {
            Text = FormatRemain(),
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 130, 145),
            AutoSize = true,
            BackColor = Color.White
        };
        Controls.Add(_lblCountdown);
        // Right-aligned 20 px from the edge. The tick handler recomputes Left because the text
        // width changes as the digits change.
        _lblCountdown.Location = new Point(ClientSize.Width - _lblCountdown.PreferredWidth - S(20), ClientSize.Height - S(40));

        // An empty model name falls back to a fixed "not in the registry" message.
        _lblWhat = new Label
        {
            Text = modelName.Length > 0 ? modelName : "(대장에 없는 모델입니다)",
            Location = new Point(S(20), topY),
            Size = new Size(ClientSize.Width - S(40), S(46)),
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
            BackColor = Color.White
        };
        Controls.Add(_lblWhat);
        topY += S(50);

        _lblKey = new Label
        {
            Text = KeyText(cardKeys),
            Location = new Point(S(20), topY),
            Size = new Size(ClientSize.Width - S(40), S(36)),
            Font = new Font("맑은 고딕", 8.5f),
            ForeColor = Color.FromArgb(90, 100, 115),
            BackColor = Color.White
        };
        Controls.Add(_lblKey);
        topY += S(38);

        // Always created, but hidden for zero or one key, so UpdateCardKeys can reveal it later
        // without building a control.
        _lblMany = new Label
        {
            Text = ManyText(cardKeys),
            Visible = keyMany,
            Location = new Point(S(20), topY),
            Size = new Size(ClientSize.Width - S(40), S(20)),
            Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(216, 67, 21),
            BackColor = Color.White
        };
        Controls.Add(_lblMany);

        // The hint moves down only when the extra-keys row is visible, so with one key it sits
        // right under the key label.
        if (keyMany)
        {
            topY += S(24);
        }

        if (portIsUseful && !_small)
        {
            Label lblPort = new()
            {
                Text = portLine,
                Location = new Point(S(20), topY),
                Size = new Size(ClientSize.Width - S(40), S(22)),
                Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(198, 120, 10),
                BackColor = Color.White
            };
            Controls.Add(lblPort);
            topY += S(26);
        }

        Label lblHint = new()
        {
            Text = _small ? "모델이 다르면 왼쪽 아래 [설치 멈추기]" : "설치 모델이 다르다면 왼쪽 아래 [설치 멈추기] 를 누르세요.",
            Location = new Point(S(20), topY),
            Size = new Size(ClientSize.Width - S(40), S(20)),
            Font = new Font("맑은 고딕", 9f),
            ForeColor = Color.FromArgb(70, 80, 95),
            BackColor = Color.White
        };
        Controls.Add(lblHint);

        // Bottom-left and muted, so it is less prominent than the OK button on the right.
        Button btnStop = new()
        {
            Text = "설치 멈추기",
            Size = new Size(S(84), S(26)),
            Location = new Point(S(20), ClientSize.Height - S(44)),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(150, 158, 170),
            Font = new Font("맑은 고딕", 8f),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        btnStop.FlatAppearance.BorderSize = 0;
        btnStop.FlatAppearance.MouseOverBackColor = Color.FromArgb(246, 247, 249);
        btnStop.Click += (_, _) =>
        {
            // Any exception from the dialog or the subscribers is swallowed, so the click handler
            // never throws.
            try
            {
                // A true result is taken as the keep choice and returns early. Only a false result
                // notifies subscribers.
                if (UiStyle.ShowConfirm(this, "⏹  설치를 멈출까요?", UiStyle.TitleNavy,
                    "지금 받던 것은 버려지고 처음부터 다시 해야 합니다.\n\n설치 모델이 맞으면 [그냥 두기] 를 누르세요.",
                    "그냥 두기", UiStyle.Accent, "멈추기"))
                {
                    return; // 보는 사람이 "그냥 두기" 를 골랐음
                }
                PickAgainRequested?.Invoke();
            }
            catch 
            {
            }
        };
        Controls.Add(btnStop);

        Button OK = new()
        {
            Text = "확인",
            Size = new Size(S(104), S(34)),
            Location = new Point(ClientSize.Width - S(240), ClientSize.Height - S(48)),
            FlatStyle = FlatStyle.Flat,
            BackColor = UiStyle.Accent,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        OK.FlatAppearance.BorderSize = 0;
        // Closing stops and disposes both timers through the FormClosed handlers.
        OK.Click += (_, _) => { try { Close(); } catch { } };
        Controls.Add(OK);
        UiStyle.EnableDragMove(this, this, _lblWhat, _lblKey, lblHint);
        // First placement before showing. OnShown places the window again because the windows in
        // the corner may have changed by then.
        PlaceBottomRight();

        _anim.Interval = 30;
        _anim.Tick += (_, _) =>
        {
            _t += 0.03f;
            if (_enter < 1f)
            {
                _enter = Math.Min(1f, _enter + 0.06f);
                // 완충 보정 (cubic ease-out, 자연감속)
                float ease = 1f - (float)Math.Pow(1 - _enter, 3);
                // The offset shrinks from S(40) to 0 as ease rises from 0 to 1. With _enter at
                // 0.5, ease is 0.875, so at 96 DPI the window sits 5 px below its target.
                if (_targetTop != int.MinValue) Top = _targetTop + (int)((1f - ease) * S(40));
                // The 1.4 factor makes the window fully opaque once _enter reaches about 0.71,
                // before the slide ends.
                Opacity = Math.Min(1.0, _enter * 1.4);
            }
            // Only the header band and the bottom strip are invalidated, because the labels do not
            // animate.
            Invalidate(new Rectangle(0, 0, ClientSize.Width, header)); // 제목 바
            // A 6 px strip covers the 5 px progress bar.
            Invalidate(new Rectangle(0, ClientSize.Height - S(6), ClientSize.Width, S(6)));     // 진행 막대
        };
        FormClosed += delegate
        {
            try { _anim.Stop(); _anim.Dispose(); } catch { }
        };

        _tick.Interval = 1000;
        _tick.Tick += (_, _) =>
        {
            // In small mode the window closes on the 20th tick, and the label is not updated on
            // that final tick.
            _remainSeconds--;
            if (_remainSeconds <= 0)
            {
                try { Close(); } catch { }
                return;
            }
            _lblCountdown.Text = FormatRemain();
            _lblCountdown.Left = ClientSize.Width - _lblCountdown.PreferredWidth - S(20);
        };
        _tick.Start();
        FormClosed += delegate
        {
            try { _tick.Stop(); _tick.Dispose(); } catch { }
        };
    }

    private string FormatRemain()
    {
        // Formats minutes and zero-padded seconds, so 60 gives 1:00 and 9 gives 0:09.
        return $"⏱ {_remainSeconds / 60}:{_remainSeconds % 60:00} 뒤 닫힘";
    }

    private static string KeyText(System.Collections.Generic.List<(string Key, string Domain)> keys)
    {
        // An empty list gets a message saying the version info could not be read.
        if (keys.Count == 0)
        {
            return "메모리에서 버전정보를 읽지 못했습니다";
        }
        // Only the first key is shown with its domain. The install uses that key, as ManyText
        // states.
        return "메모리에 써진 버전정보 (" + keys[0].Key + ") :  " + keys[0].Domain;
    }

    private static string ManyText(System.Collections.Generic.List<(string Key, string Domain)> keys)
    {
        // The remaining keys are listed by key only. For keys A, B and C, the text shows a count
        // of 3 followed by "B, C".
        return keys.Count <= 1
            ? ""
            : "★ 메모리에 버전정보가 " + keys.Count + "개 있습니다 (" + string.Join(", ", keys.Skip(1).Select(k => k.Key)) + ") - 위의 것으로 설치됩니다";
    }

    public void UpdateCardKeys(string modelName, System.Collections.Generic.List<(string Key, string Domain)> keys)
    {
        try
        {
            // Updates that arrive before the handle exists, or after disposal, are silently
            // dropped.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            // From another thread the update is queued with BeginInvoke and not awaited. Both
            // branches apply the same changes.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    // An empty model name keeps the current title instead of overwriting it.
                    if (modelName.Length > 0) _lblWhat.Text = modelName;
                    _lblKey.Text = KeyText(keys);
                    _lblMany.Text = ManyText(keys);
                    _lblMany.Visible = keys.Count > 1;
                }));
            }
            else
            {
                if (modelName.Length > 0) _lblWhat.Text = modelName;
                _lblKey.Text = KeyText(keys);
                _lblMany.Text = ManyText(keys);
                _lblMany.Visible = keys.Count > 1;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 화면 제일 아래 오른쪽 모서리에 두되, 그 모서리에 붙은 다른 창이 있으면 그 창 바로 위에 둡니다.
    /// </summary>
    private void PlaceBottomRight()
    {
        Rectangle wa = UiStyle.AppWorkArea;
        // Starts 20 px above the work-area bottom, then moves up to the top of any docked window
        // found below.
        int pinBottom = wa.Bottom - S(20);
        try
        {
            foreach (Form f in Application.OpenForms)
            {
                if (ReferenceEquals(f, this) || !f.Visible || f.IsDisposed) continue;

                // A window counts as docked when both its right and bottom edges are within 60
                // scaled px of the work-area corner. Among docked windows, the one with the
                // highest Top wins.
                bool isDiagWindow = Math.Abs(f.Right - wa.Right) <= S(60) && Math.Abs(f.Bottom - wa.Bottom) <= S(60);
                if (!isDiagWindow || f.Top >= pinBottom) continue;

                pinBottom = f.Top;
            }
        }
        catch
        {
        }
        // Leaves a 12 px gap above that edge, but never sits closer than 8 px to the work-area
        // top.
        int y = pinBottom - Height - S(12);
        if (y < wa.Top + S(8)) y = wa.Top + S(8);
        Location = new Point(wa.Right - Width - S(20), y);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            PlaceBottomRight();
        }
        catch { }
        // Records the final Top, then starts 40 px lower and fully transparent, so the animation
        // tick can slide the window up into place.
        _targetTop = Top;
        Top = _targetTop + S(40);
        Opacity = 0.0;

        _anim.Start();
    }

    /// <summary>
    /// A 22 px hit area in the header's top-right corner, shared by painting, the cursor and click
    /// handling.
    /// </summary>
    private Rectangle CloseRect => new(ClientSize.Width - S(34), S(12), S(22), S(22));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A left click inside the close area closes the window. All other clicks go to the base
        // handler.
        if (e.Button == MouseButtons.Left && CloseRect.Contains(e.Location))
        {
            try { Close(); } catch { }
            return;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = CloseRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = ClientSize.Width, h = ClientSize.Height;
        // Same height as the header used for layout in the constructor.
        int band = S(62);

        using (var edge = new Pen(Color.FromArgb(205, 215, 230)))
            g.DrawRectangle(edge, 0, 0, w - 1, h - 1);
        using (var bandBrush = new LinearGradientBrush(new Rectangle(0, 0, w, band), Color.FromArgb(0, 70, 150), Color.FromArgb(30, 130, 220), 0f))
            g.FillRectangle(bandBrush, 0, 0, w, band);

        // 스캔선
        float phase = (_t % 2.8f) / 2.8f;
        // The phase repeats every 2.8 units of _t. The sweep's x runs from 80 px left of the
        // window to 80 px past its right edge, so it fully enters and leaves each cycle.
        float x = -S(80) + phase * (w + S(160));
        // The clip is saved, narrowed to the band, and restored, so the sweep never spills below
        // the header.
        var region = g.Clip;
        g.SetClip(new Rectangle(0, 0, w, band));
        using (LinearGradientBrush sweep = new(new RectangleF(x - S(40), 0, S(80), band),
                   Color.FromArgb(0, 255, 255, 255), Color.FromArgb(60, 255, 255, 255), 0f))
        {
            Blend blend = new();
            // Opacity peaks in the middle of the brush and fades to nothing at both edges.
            blend.Factors = new float[] { 0, 1, 0 };
            blend.Positions = new float[] { 0f, 0.5f, 1f };
            sweep.Blend = blend;
            g.FillPolygon(sweep, new[]
            {
                new PointF(x - S(30), band),
                new PointF(x + S(10), 0),
                new PointF(x + S(50), 0),
                new PointF(x + S(10), band)
            });
        }
        g.Clip = region;

        Rectangle ring = new(S(16), S(12), S(38), S(38));
        // arc swings between 0 and 1, taking the glow alpha from 35 to 80 and the inflation from 3
        // to 6 px.
        float arc = (float)(0.5 + 0.5 * Math.Sin(_t * 3));
        using (SolidBrush glow = new(Color.FromArgb(35 + (int)(arc * 45), Color.White)))
            g.FillEllipse(glow, Rectangle.Inflate(ring, S(3 + 3 * arc), S(3 + 3 * arc)));
        using (SolidBrush oval = new(Color.White))
            g.FillEllipse(oval, ring);

        float cx = ring.X + ring.Width / 2f;
        RectangleF screen = new(cx - S(7), ring.Y + S(21), S(14), S(11));
        using (SolidBrush scr = new(Color.FromArgb(0, 92, 180)))
            g.FillRectangle(scr, screen);
        // The arrow drops 10 px per cycle of about 0.71 units. Its alpha follows a sine curve, so
        // it fades in and out, and Math.Max keeps the alpha at least zero.
        float pos = (_t * 1.4f) % 1f;
        float y = ring.Y + S(7) + pos * S(10);
        int alpha = (int)(255 * Math.Sin(pos * Math.PI));
        using (Pen pen = new(Color.FromArgb(Math.Max(0, alpha), 0x00, 0x78, 0xD7), S(2.4f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(pen, cx, y - S(5), cx, y + S(3));
            g.DrawLines(pen, new[] { new PointF(cx - S(4), y), new PointF(cx, y + S(4)), new PointF(cx + S(4), y) });
        }

        using (Font bold = new("맑은 고딕", 12f, FontStyle.Bold))
            TextRenderer.DrawText(g, "지금 이 지도가 들어갑니다", bold, new Rectangle(S(64), S(10), w - S(104), S(24)), Color.White, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        using (Font dim = new("맑은 고딕", 8.5f))
            TextRenderer.DrawText(g, "메모리에 써진 버전정보를 다시 읽어 보여 드립니다", dim, new Rectangle(S(64), S(34), w - S(90), S(18)), Color.FromArgb(215, 232, 250), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        // The X glyph is inset 7 px inside the close rectangle.
        Rectangle cx2 = CloseRect;
        using (Pen x1 = new(Color.FromArgb(210, Color.White), S(1.8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(x1, cx2.X + S(7), cx2.Y + S(7), cx2.Right - S(7), cx2.Bottom - S(7));
            g.DrawLine(x1, cx2.Right - S(7), cx2.Y + S(7), cx2.X + S(7), cx2.Bottom - S(7));
        }

        float total = (float)_totalSeconds;
        // Subtracting the fractional part of _t lets the bar shrink between one-second ticks. With
        // 30 of 60 seconds left and _t%1 at 0.5, frac is 29.5/60, about 0.49. Math.Max guards
        // against dividing by zero.
        float frac = Math.Clamp((_remainSeconds - _t % 1f) / Math.Max(1f, total), 0f, 1f);
        using (LinearGradientBrush bar = new(new Rectangle(0, h - S(5), w, S(5)), Color.FromArgb(30, 130, 220), Color.FromArgb(0, 70, 150), 0f))
            g.FillRectangle(bar, 0, h - S(5), (int)(w * frac), S(5));
    }

    /// <summary>
    /// Showing the banner does not take focus away from the window the viewer is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
}
