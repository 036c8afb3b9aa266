/*
 * Drives two parts of the main window: the update progress strip and the recent-work panel.
 * Updater log lines move a forward-only step index, which DrawProgressSteps paints as dots and
 * labels. BeginStartButtonBusy and EndStartButtonBusy work as a pair around a start, sharing one
 * state object. LoadRecentWorkAsync fetches the logged-in account's recent installs.
 * DrawRecentWork paints them as animated cards and records each card's hit rectangle in
 * _recentRects. The mouse handlers set up in HookRecentWork read those rectangles for hover and
 * click, and a click goes to PickRecentAsync, which loads that model into the grid or offers a
 * direct install.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        // 업데이터의 단계 기록에서 진행 표시의 위치를 옮긴다
        private void NoteProgressFromLog(string line)
        {
            // 구버전의 단계 이름도 잡는다
            int step = -1;
            // Markers are tested in this order and the first match wins, so a line carrying
            // markers of two steps maps to the earlier one. The resulting number is an index into
            // StepNames, the same index DrawProgressSteps uses.
            if (line.Contains("[메모리 인식]") || line.Contains("[드라이브 삽입]"))
            {
                step = 0;
            }
            else if (line.Contains("[업데이트 시작]") || line.Contains("[0단계]"))
            {
                step = 1;
            }
            else if (line.Contains("[2단계]") || line.Contains("[순정 바로실행]") || line.Contains("[순정형지니]"))
            {
                step = 2;
            }
            else if (line.Contains("[3단계]") || line.Contains("[순정 모드]"))
            {
                step = 3;
            }
            else if (line.Contains("[완료]") || line.Contains("[업데이트 종료]"))
            {
                step = 4;
            }
            // A line with no known marker leaves the strip as it is.
            if (step < 0) return;
            // 중단은 다음 단계가 아니다
            if (line.Contains("중단"))
            {
                return;
            }
            // The strip only moves forward: a step-2 marker arriving while the index is already 3
            // is ignored, and only ResetProgressSteps moves it back to -1.
            if (step > _stepIndex)
            {
                SetProgressStep(step);
            }
        }
        /// <summary>
        /// Stores the index that DrawProgressSteps reads and queues a repaint. The null and
        /// disposed check lets this run before the strip exists or after it has been closed.
        /// </summary>
        private void SetProgressStep(int index)
        {
            _stepIndex = index;
            Panel? strip = _stepStrip;
            if (strip != null && !strip.IsDisposed)
            {
                strip.Invalidate();
            }
        }
        private void ResetProgressSteps()
        {
            _stepIndex = -1;
            Panel? strip = _stepStrip;
            if (strip != null && !strip.IsDisposed)
            {
                strip.Invalidate();
            }
        }
        // 시작 버튼의 무거운 대기 표시 상태
        private StartBusyUi BeginStartButtonBusy()
        {
            // The original text and back colour are kept here so EndStartButtonBusy can put them
            // back.
            StartBusyUi state = new StartBusyUi();
            state.Text = btnStartUpdate.Text;
            state.Back = btnStartUpdate.BackColor;
            try
            {
                // The busy look appears only if the work is still running after 700 ms, so a quick
                // start never changes the button. A WinForms timer ticks on the UI thread, so the
                // handler may touch the button directly.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 700;
                t.Tick += (_, __) =>
                {
                    try
                    {
                        // Stopping first makes the tick act at most once.
                        t.Stop();
                        if (state.Applied || btnStartUpdate.IsDisposed)
                        {
                            return;
                        }
                        state.Applied = true;
                        btnStartUpdate.Text = "⏳  준비 중입니다…";
                        btnStartUpdate.BackColor = Color.FromArgb(120, 144, 160);
                    }
                    catch
                    {
                    }
                };
                t.Start();
                // The timer is stored only after Start succeeds. If creation throws, the state has
                // no timer and EndStartButtonBusy has nothing to stop.
                state.Timer = t;
            }
            catch
            {
            }
            return state;
        }
        private void EndStartButtonBusy(StartBusyUi state)
        {
            try
            {
                // Stops the timer before it can tick, so ending within 700 ms leaves the button
                // untouched.
                state.Timer?.Stop();
                state.Timer?.Dispose();
                state.Timer = null;
                // Restores only when the busy look was actually applied. A second call with the
                // same state finds no timer and writes the same values again.
                if (state.Applied && !btnStartUpdate.IsDisposed)
                {
                    btnStartUpdate.Text = state.Text;
                    btnStartUpdate.BackColor = state.Back;
                }
            }
            catch
            {
            }
        }
        private void DrawProgressSteps(Graphics g, Size size)
        {
            int w = size.Width;
            int h = size.Height;
            if (w <= 0 || h <= 0) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Color done = Color.FromArgb(21, 101, 192);
            Color current = done;
            Color todo = Color.FromArgb(198, 210, 226);
            Color labelDone = Color.FromArgb(150, 162, 180);
            using (Font small = new Font("맑은 고딕", 8.5f))
            using (Font smallBold = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
            {
                int dot = Px(9);
                int arrow = Px(5);
                int gap = Px(14);
                // Every step's slot is measured with the bold font, so the slot is wide enough for
                // whichever step is current and drawn bold.
                int[] widths = new int[StepNames.Length];
                int total = 0;
                for (int i = 0; i < StepNames.Length; i++)
                {
                    Size sz = TextRenderer.MeasureText(g, StepNames[i], smallBold, Size.Empty, TextFormatFlags.NoPadding);
                    widths[i] = dot + arrow + sz.Width;
                    total += widths[i];
                }
                total += gap * (StepNames.Length - 1);
                // When the row is too wide, only the gaps shrink. With five names summing to 300,
                // gap 14 and w 330: total is 356, excess 26, 26/4 = 6, and gap becomes 8 unless
                // that is below Px(4).
                if (total > w && StepNames.Length > 1)
                {
                    gap = Math.Max(Px(4), gap - (total - w) / (StepNames.Length - 1));
                    total = 0;
                    for (int i = 0; i < widths.Length; i++) total += widths[i];
                    total += gap * (StepNames.Length - 1);
                }
                // Centres the row. If it is still wider than w after shrinking, it starts at 0 and
                // the end runs past the edge.
                float x = Math.Max(0f, (w - total) / 2f);
                float cy = h / 2f;
                for (int i = 0; i < StepNames.Length; i++)
                {
                    bool isDone = i < _stepIndex;
                    bool isCurrent = i == _stepIndex;
                    Color col = isDone || isCurrent ? (isCurrent ? current : done) : todo;
                    if (isCurrent)
                    {
                        using (System.Drawing.SolidBrush halo = new System.Drawing.SolidBrush(Color.FromArgb(60, done)))
                        {
                            g.FillEllipse(halo, x - Px(4), cy - dot / 2f - Px(4), dot + Px(8), dot + Px(8));
                        }
                    }
                    using (System.Drawing.SolidBrush sb = new System.Drawing.SolidBrush(col))
                    {
                        g.FillEllipse(sb, x, cy - dot / 2f, dot, dot);
                    }
                    // A done dot gets a light inner dot, so it reads as a ring.
                    if (isDone)
                    {
                        using (System.Drawing.SolidBrush mark = new System.Drawing.SolidBrush(Color.FromArgb(243, 247, 253)))
                        {
                            g.FillEllipse(mark, x + dot * 0.28f, cy - dot / 2f + dot * 0.28f, dot * 0.44f, dot * 0.44f);
                        }
                    }
                    x += dot + arrow;
                    Font f = isCurrent ? smallBold : small;
                    // The label is measured again in the font actually used, so x advances by the
                    // real text width rather than the bold slot width.
                    Size tsz = TextRenderer.MeasureText(g, StepNames[i], f, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, StepNames[i], f, new Point((int)x, (int)(cy - tsz.Height / 2f)), isDone || isCurrent ? Color.FromArgb(40, 62, 92) : labelDone, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.Left);
                    x += tsz.Width;
                    if (i < StepNames.Length - 1)
                    {
                        // The connector after step i is coloured as done only when i is below
                        // _stepIndex, that is, once the next step has been reached.
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(i < _stepIndex ? done : todo, 1.6f))
                        {
                            g.DrawLine(pen, x + Px(4), cy, x + gap - Px(4), cy);
                            x += gap;
                        }
                    }
                }
            }
        }

        // 설정의 최근 작업 표시 여부
        private static bool ReadRecentOn()
        {
            // If settings cannot be read, the panel defaults to shown.
            try { return new AppSettingsService().GetRecentWork(); }
            catch { return true; }
        }

        // ---- 로그인 뒤, 이 상담자가 마지막으로 설치한 모델 ----
        private async Task LoadRecentWorkAsync(bool force)
        {
            BranchAccount? acc = _loginAccount;
            // Does nothing without a login. _recentLoading keeps a second fetch from starting
            // while one is running. Unless force is set, a list fetched for the same account less
            // than ten minutes ago is kept.
            if (acc == null || _recentLoading) return;
            // 서버를 두드리지 않고 남은 게 있으면
            if (!force && _recentFor == acc.Id && DateTime.Now - _recentAt < TimeSpan.FromMinutes(10)) return;
            _recentLoading = true;
            try
            {
                // Requests this account's installs with 90 and 8 as arguments. The 90 matches the
                // 90-day note drawn in the panel header.
                List<DatabaseService.RecentModel> fresh = await _dbService.GetRecentInstallModelsAsync(acc.Id, 90, 8);
                // The form may have closed while the query was awaited.
                if (IsDisposed) return;
                // ApplyRecent runs on the UI thread, marshalled there if the continuation resumed
                // elsewhere. The finally block clears the loading flag even on failure, so a later
                // call can retry.
                if (InvokeRequired) BeginInvoke(new Action(() => { ApplyRecent(acc, fresh); }));
                else ApplyRecent(acc, fresh);
            }
            catch { /* 서버가 닿지 않으면 그대로 둔다 */ }
            finally { _recentLoading = false; }
        }

        // 최근 작업 칸을 그린다, 그렸으면 true
        private bool DrawRecentWork(Graphics g, int w, int h)
        {
            // Hit rectangles are cleared before any early return, so hover and clicks find nothing
            // stale when the panel is not drawn.
            _recentRects.Clear();
            if (!_recentOn) return false;
            // A list fetched for a different account than the current login is not shown.
            if (_loginAccount == null || _recentFor != _loginAccount.Id || _recent.Count == 0) return false;
            if (h < Px(220) || w < Px(150)) return false;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool motion = UiArtCache.ShowMotion;
            // Time since _recentShownAt drives the staggered entrance of the rows.
            float shownMs = (float)(DateTime.Now - _recentShownAt).TotalMilliseconds;
            int left = Px(10);
            int width = w - Px(20);
            int top = Px(70);
            using (Font titleFont = new Font("맑은 고딕", 10.5f, FontStyle.Bold))
            using (Font noteFont = new Font("맑은 고딕", 8f))
            {
                // 시계 아이콘
                RectangleF clock = new RectangleF(left + Px(2), top + Px(3), Px(14), Px(14));
                using (Pen ring = new Pen(Color.White, Px(2) * 0.8f))
                {
                    g.DrawEllipse(ring, clock);
                }
                using (Pen hands = new Pen(Color.White, Px(2) * 0.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    PointF center = new PointF(clock.X + clock.Width / 2f, clock.Y + clock.Height / 2f);
                    g.DrawLine(hands, center, new PointF(center.X, clock.Y + Px(3)));
                    g.DrawLine(hands, center, new PointF(center.X + Px(3), center.Y + Px(1)));
                }
                TextRenderer.DrawText(g, "최근 작업", titleFont, new Point(left + Px(21), top), Color.White);
                int titleWidth = TextRenderer.MeasureText(g, "최근 작업", titleFont, Size.Empty, TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, "(90일 기준)", noteFont, new Point(left + Px(21) + titleWidth + Px(8), top + Px(3)), Color.FromArgb(200, 222, 248));
                TextRenderer.DrawText(g, "누르면 그 모델을 바로 골라 둡니다", noteFont, new Rectangle(left + Px(2), top + Px(22), width, Px(16)), Color.FromArgb(185, 210, 240), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            top += Px(44);
            int bottom = h - Px(12);
            if (_safeRoadTag.Length > 0)
            {
                DrawSafeRoadTag(g, w, h - Px(10));
                // When the tag is shown, the list stops higher to leave room for it at the bottom.
                bottom = h - Px(62);
            }
            int rowHeight = Px(46);
            int rowGap = Px(6);
            // Adding one gap lets the last row fit without a trailing gap. With rowHeight 46,
            // rowGap 6 and 200 of space: (200+6)/52 = 3 rows, which need 150, while 4 would need
            // 202. The count is also capped at the number of items.
            int rows = Math.Min(_recent.Count, Math.Max(0, (bottom - top + rowGap) / (rowHeight + rowGap)));
            // Returns true because the header was still drawn.
            if (rows == 0) return true;
            using (Font nameFont = new Font("맑은 고딕", 9f, FontStyle.Bold))
            using (Font infoFont = new Font("맑은 고딕", 8f))
            using (Font badgeFont = new Font("맑은 고딕", 7.5f, FontStyle.Bold))
            {
                // sweep runs from 0 to 1 every 3200 ms. With motion off it is -1, which makes
                // every phase negative, so no shine is drawn.
                float sweep = motion ? Environment.TickCount % 3200 / 3200f : -1f;
                for (int i = 0; i < rows; i++)
                {
                    DatabaseService.RecentModel it = _recent[i];
                    // 한 줄씩 차례로 미끄러져 들어온다
                    float appear = motion ? Math.Clamp((shownMs - i * 90f) / 380f, 0f, 1f) : 1f;
                    // Cubic ease-out of the entrance. Row 2 starts 180 ms after showing and
                    // finishes at 560 ms; at 370 ms appear is (370-180)/380 = 0.5 and ease is
                    // 1-0.125 = 0.875.
                    float ease = 1f - (float)Math.Pow(1f - appear, 3);
                    // A row whose entrance has not started is skipped entirely and gets no hit
                    // rectangle.
                    if (appear <= 0f) continue;
                    bool hover = _recentHover == i;
                    // A row slides in from Px(40) to the right, and hovering nudges it a further
                    // Px(3).
                    int shift = (int)((1f - ease) * Px(40)) + (hover ? Px(3) : 0);
                    Rectangle card = new Rectangle(left + shift, top + i * (rowHeight + rowGap), width, rowHeight);
                    int alpha = (int)(255f * ease);
                    using (GraphicsPath path = UiStyle.RoundedRect(card, Px(10)))
                    {
                        using (SolidBrush fill = new SolidBrush(hover ? Color.FromArgb((int)(78f * ease), 255, 255, 255) : Color.FromArgb((int)(78f * ease), 14, 62, 128)))
                        {
                            g.FillPath(fill, path);
                        }
                        // 줄을 지나가는 빛
                        float phase = sweep * (rows + 1.5f) - i;
                        // sweep·(rows+1.5) runs from 0 to rows+1.5, so each row in turn gets one
                        // unit of phase and the extra 1.5 is a pause after the last row. With 3
                        // rows, row 1 is lit while sweep is between 1/4.5 and 2/4.5.
                        if (phase > 0f && phase < 1f)
                        {
                            // Saving and restoring the state keeps the clip to this card's rounded
                            // shape from affecting later drawing.
                            GraphicsState saved = g.Save();
                            g.SetClip(path);
                            // As phase goes from 0 to 1, the band moves from Px(60) left of the
                            // card to Px(60) past its right edge.
                            float shineX = card.X - Px(60) + phase * (card.Width + Px(120));
                            RectangleF band = new RectangleF(shineX - Px(30), card.Y, Px(60), card.Height);
                            using (LinearGradientBrush shine = new LinearGradientBrush(band, Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                            {
                                shine.InterpolationColors = new ColorBlend
                                {
                                    Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(46, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) },
                                    Positions = new[] { 0f, 0.5f, 1f }
                                };
                                g.FillRectangle(shine, band);
                            }
                            g.Restore(saved);
                        }
                        using (Pen edge = new Pen(Color.FromArgb((int)((hover ? 170 : 90) * ease), 220, 238, 255), 1f))
                        {
                            g.DrawPath(edge, path);
                        }
                    }
                    (string vendor, Color vendorColor) = RecentVendor(it.Name);
                    using (SolidBrush stripe = new SolidBrush(Color.FromArgb(alpha, vendorColor)))
                    {
                        g.FillRectangle(stripe, card.X + Px(1), card.Y + Px(9), Px(3), card.Height - Px(18));
                    }
                    Size badgeSize = TextRenderer.MeasureText(vendor, badgeFont);
                    Rectangle badge = new Rectangle(card.X + Px(10), card.Y + Px(6), badgeSize.Width + Px(6), Px(16));
                    using (GraphicsPath badgePath = UiStyle.RoundedRect(badge, Px(8)))
                    using (SolidBrush badgeFill = new SolidBrush(Color.FromArgb(alpha, vendorColor)))
                    {
                        g.FillPath(badgeFill, badgePath);
                    }
                    TextRenderer.DrawText(g, vendor, badgeFont, badge, Color.FromArgb(alpha, Color.White), TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    // On hover, room is kept for the arrow so the name's ellipsis stops before it.
                    int arrowRoom = hover ? Px(16) : 0;
                    Rectangle nameRect = new Rectangle(badge.Right + Px(6), card.Y + Px(4), card.Right - badge.Right - Px(12) - arrowRoom, Px(20));
                    TextRenderer.DrawText(g, RecentShortName(it.Name), nameFont, nameRect, Color.FromArgb(alpha, Color.White), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    int infoX = card.X + Px(11);
                    // 오늘 설치한 모델은 초록 점
                    if (it.Last.Date == DateTime.Today)
                    {
                        // With motion on, the halo radius follows _artPulse; otherwise it stays at
                        // its largest.
                        float pulse = motion ? _artPulse : 1f;
                        float glow = Px(4) + Px(3) * pulse;
                        PointF dotAt = new PointF(infoX + Px(3), card.Y + Px(34));
                        using (SolidBrush halo = new SolidBrush(Color.FromArgb((int)(90f * pulse * ease), 80, 230, 140)))
                        {
                            g.FillEllipse(halo, dotAt.X - glow, dotAt.Y - glow, glow * 2f, glow * 2f);
                        }
                        using (SolidBrush dot = new SolidBrush(Color.FromArgb(alpha, 80, 230, 140)))
                        {
                            g.FillEllipse(dot, dotAt.X - Px(3), dotAt.Y - Px(3), Px(6), Px(6));
                        }
                        // Moves the info text right to clear the green dot.
                        infoX += Px(11);
                    }
                    // The repeat count is added only when the model was installed more than once.
                    string info = RecentWhen(it.Last) + (it.Count > 1 ? $" · {it.Count}번" : "");
                    // Device info is shown only when MemoryVer has more than four characters; a model
                    // no longer in the list has none. A ".ver" suffix is dropped and the last seven
                    // characters are kept: "ABCDEFGHIJ.ver" shows as "…DEFGHIJ".
                    if ((it.MemoryVer?.Length ?? 0) > 4)
                    {
                        string device = it.MemoryVer.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)
                            ? it.MemoryVer.Substring(0, it.MemoryVer.Length - 4)
                            : it.MemoryVer;
                        info += " · 기기 …" + (device.Length <= 7 ? device : device.Substring(device.Length - 7));
                    }
                    TextRenderer.DrawText(g, info, infoFont, new Rectangle(infoX, card.Y + Px(26), card.Right - infoX - Px(8), Px(16)), Color.FromArgb(alpha, 175, 205, 240), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    if (hover)
                    {
                        using (Font arrowFont = new Font("맑은 고딕", 13f, FontStyle.Bold))
                        {
                            TextRenderer.DrawText(g, "›", arrowFont, new Rectangle(card.Right - Px(22), card.Y, Px(18), card.Height), Color.White, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        }
                    }
                    // 다 들어온 줄만 누를 수 있다
                    if (ease >= 1f)
                    {
                        // The row index is stored with the rectangle so the mouse handlers can map
                        // a hit back to its item in _recent.
                        _recentRects.Add((card, i));
                    }
                }
            }
            return true;
        }

        // 모델 이름에서 제조사 딱지와 색
        private static (string, Color) RecentVendor(string name)
        {
            // The label is looked for inside a leading bracket tag that closes after at least one
            // character; otherwise the whole name is used. For example, "[X] Y" yields "X".
            string head = name.StartsWith("[") && name.IndexOf(']') > 1 ? name.Substring(1, name.IndexOf(']') - 1) : name;
            // The checks run in order and the first match wins. A head that contains two known
            // words gets the label of the earlier check.
            if (head.Contains("순정지니") || head.Contains("지니") || head.Contains("맵피"))
                return ("지니", Color.FromArgb(40, 130, 230));
            if (head.Contains("제네시스"))
                return ("제네시스", Color.FromArgb(150, 120, 80));
            if (head.Contains("기아"))
                return ("기아", Color.FromArgb(0, 160, 175));
            if (head.Contains("현대"))
                return (head.Contains("상용") ? "상용" : "현대", Color.FromArgb(0, 150, 200));
            if (head.Contains("아이나비") || head.Contains("INAVI", StringComparison.OrdinalIgnoreCase))
                return ("아이나비", Color.FromArgb(245, 125, 10));
            if (head.Contains("아틀란") || head.Contains("ATLAN", StringComparison.OrdinalIgnoreCase))
                return ("아틀란", Color.FromArgb(220, 55, 65));
            if (head.Contains("파인"))
                return ("파인", Color.FromArgb(0, 160, 75));
            if (head.Contains("쌍용") || head.Contains("KGM"))
                return ("KGM", Color.FromArgb(120, 100, 190));
            if (head.Contains("상용") || head.Contains("타타"))
                return ("상용", Color.FromArgb(110, 120, 140));
            // When nothing matches, the label is the first four characters of the trimmed head, or
            // the fixed fallback label if the head is empty.
            string rest = head.Trim();
            return (rest.Length > 4 ? rest.Substring(0, 4) : rest.Length == 0 ? "기타" : rest, Color.FromArgb(110, 120, 140));
        }

        // 앞의 [..] 딱지와 뒤의 꼬리를 떼어 낸 짧은 이름
        private static string RecentShortName(string name)
        {
            string s = name.Trim();
            // Removes any number of leading bracket tags, so "[A][B] Name (x)" becomes "Name (x)"
            // before the tail cuts.
            while (s.StartsWith("[") && s.IndexOf(']') > 0)
            {
                s = s.Substring(s.IndexOf(']') + 1).TrimStart();
            }
            // If stripping leaves nothing, the untouched name is returned instead.
            if (s.Length == 0) return name;
            foreach (string cut in new[] { " [", " (" })
            {
                int at = s.IndexOf(cut, StringComparison.Ordinal);
                // Both cuts are applied in turn, each only when it falls after index 2, so at
                // least three characters remain. "Name (x)" becomes "Name".
                if (at > 2) s = s.Substring(0, at);
            }
            return s.Trim();
        }

        private static string RecentWhen(DateTime t)
        {
            // A timestamp in the future gives a negative span and shows as just now.
            TimeSpan ago = DateTime.Now - t;
            if (ago.TotalMinutes < 1) return "방금";
            // This check comes before the calendar-day tests, so an install at 23:50 viewed at
            // 00:20 shows as 30 minutes ago rather than yesterday.
            if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes}분 전";
            if (t.Date == DateTime.Today) return $"오늘 {t:HH:mm}";
            if (t.Date == DateTime.Today.AddDays(-1)) return "어제";
            // Whole days are counted between calendar dates: two days back shows "2일 전". From 30
            // days on, the month and day are shown instead.
            int days = (int)(DateTime.Today - t.Date).TotalDays;
            if (days >= 30) return $"{t:M월 d일}";
            return $"{days}일 전";
        }

        // 그림 칸의 마우스와 설정 변경을 최근 작업에 잇는다
        private void HookRecentWork(Panel art)
        {
            // The handler hands its work to the panel's UI thread through BeginInvoke. It re-reads
            // the setting, clears any hover, and repaints.
            Action onChanged = () =>
            {
                try
                {
                    if (art.IsDisposed) return;
                    art.BeginInvoke(new Action(() =>
                    {
                        _recentOn = ReadRecentOn();
                        _recentHover = -1;
                        art.Cursor = Cursors.Default;
                        art.Invalidate();
                    }));
                }
                catch
                {
                }
            };
            // RecentWorkChanged is a static event, so it is detached when the panel is disposed;
            // otherwise the closed panel and this form would stay referenced.
            SettingsForm.RecentWorkChanged += onChanged;
            art.Disposed += (s, e) =>
            {
                SettingsForm.RecentWorkChanged -= onChanged;
            };
            art.MouseMove += (s, e) =>
            {
                int hover = -1;
                // Hit testing uses the rectangles recorded by the last paint, so a row still
                // sliding in cannot be hovered.
                foreach ((Rectangle rect, int index) in _recentRects)
                {
                    if (rect.Contains(e.Location))
                    {
                        hover = index;
                        break;
                    }
                }
                bool tagHover = !_safeRoadTagRect.IsEmpty && _safeRoadTagRect.Contains(e.Location);
                // Repaints only when the hovered row or the tag state changes, not on every mouse
                // move.
                if (hover == _recentHover && tagHover == _safeRoadHover) return;
                _recentHover = hover;
                _safeRoadHover = tagHover;
                art.Cursor = hover >= 0 || tagHover ? Cursors.Hand : Cursors.Default;
                art.Invalidate();
            };
            art.MouseLeave += (s, e) =>
            {
                if (_recentHover < 0 && !_safeRoadHover) return;
                _recentHover = -1;
                _safeRoadHover = false;
                art.Cursor = Cursors.Default;
                art.Invalidate();
            };
            art.MouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // The tag is checked before the cards.
                if (!_safeRoadTagRect.IsEmpty && _safeRoadTagRect.Contains(e.Location))
                {
                    AppendLog("[안전운행] 파란 칸의 띠를 눌렀습니다.");
                    RunSafeRoadAsync();
                    return;
                }
                foreach ((Rectangle rect, int index) in _recentRects)
                {
                    // The index check covers the list having been replaced since the rectangles
                    // were recorded.
                    if (rect.Contains(e.Location) && index < _recent.Count)
                    {
                        PickRecentAsync(_recent[index]);
                        return;
                    }
                }
            };
        }

        // 최근 작업의 한 줄을 눌렀을 때 그 모델을 골라 둔다
        private async Task PickRecentAsync(DatabaseService.RecentModel it)
        {
            // Picking is refused while the updater runs, so the selection cannot change under it.
            if (_updaterRunning)
            {
                lblStatus.Text = "업데이트가 진행 중입니다 - 끝난 뒤에 골라 주세요";
                return;
            }
            AppendLog("[최근 작업] '" + it.Name + "' 을 골랐습니다.");
            NaviModelItem? model = null;
            try
            {
                // A failed lookup is treated the same as not found.
                model = await _dbService.FindModelByNameAsync(it.Name, "", null);
            }
            catch
            {
            }
            if (IsDisposed) return;
            // 목록에 없는 아이나비3D는 기기 정보로 바로 설치
            if (model == null && it.MemoryVer.Length > 0 && it.Name.StartsWith("아이나비3D"))
            {
                string device = it.MemoryVer.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)
                    ? it.MemoryVer.Substring(0, it.MemoryVer.Length - 4)
                    : it.MemoryVer;
                // Cancelling leaves the grid and the search box as they were.
                if (!UiStyle.ShowConfirm(this, "아이나비3D 설치", UiStyle.TitleNavy,
                        RecentShortName(it.Name) + "\n기기 " + device + "\n\n이 기기로 바로 설치할까요?\n그 기기의 메모리를 꽂아 두세요.",
                        "설  치", UiStyle.Accent, "취  소"))
                {
                    return;
                }
                // Builds an owned-device entry from the recent item's name, device info and last
                // install time, then hands it to the regular install confirmation.
                await ConfirmInstallFromMyInavi3dListAsync(new Inavi3dOwned(it.Name, it.MemoryVer, "", "", it.Last));
                return;
            }
            DismissIdleBoard("최근 작업");
            if (model == null)
            {
                // When the model is not found, its short name goes into the search box so it can
                // be looked up by hand.
                txtSearchModel.Text = RecentShortName(it.Name);
                return;
            }
            // The grid is rebound to a one-item list holding only the found model. Clearing
            // DataSource first drops the old binding before the new list is attached.
            _searchGeneration++;
            _allModels = new List<NaviModelItem> { model };
            _filteredModels = _allModels;
            dgvModels.DataSource = null;
            dgvModels.DataSource = _filteredModels;
            ConfigureGridColumns();
            FitMainBody();
            if (dgvModels.Rows.Count > 0)
            {
                dgvModels.ClearSelection();
                dgvModels.Rows[0].Selected = true;
                try
                {
                    // CurrentCell must be a visible cell. First throws if no column is visible,
                    // and then the row stays selected without a current cell.
                    dgvModels.CurrentCell = dgvModels.Rows[0].Cells.Cast<DataGridViewCell>().First(c => c.Visible);
                }
                catch
                {
                }
            }
            lblStatus.Text = "최근 작업에서 골랐습니다 - 메모리를 꽂고 [업데이트 시작] 을 눌러 주세요";
            // The event is logged without awaiting. Before login, the account id falls back to a
            // placeholder text.
            new BranchEventService().LogAsync("menu_open", _loginAccount?.Id ?? "(로그인전)", "최근 작업", it.Name, true, null);
        }
    }
}
