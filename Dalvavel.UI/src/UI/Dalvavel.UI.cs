/*
 * Nested helper classes of MainForm that lay out, paint and handle input for the window's custom
 * chrome: caption buttons, the search area and separator rows of the models grid, the header login
 * card, animated side art, rounded input wrappers and the bottom banner. Each helper keeps
 * references to the owner form and the panels it manages, and its methods serve as event handlers.
 * Resize, Layout, Paint, Click and Tick events lead into recalculations that set bounds, rebuild
 * Region clipping and call Invalidate to force a repaint. Shared state lives on MainForm: the
 * timer advances the pulse, car and wave values that the side-art drawing reads. The banner's pill
 * hit rectangles are only set during OnBannerPaint, so mouse handling relies on a paint having run
 * first.
 */
using Dalvavel.UI.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        private sealed partial class df
        {
            /// <summary>
            /// Places the close button 10 scaled px in from the strip's right edge and the minimize
            /// button 6 px to its left, both centred vertically in stripH; with a strip width of
            /// 800, a close width of 40 and Px(10)=10, close lands at X=750. Minimize is placed
            /// from close's Left, so close has to be positioned first.
            /// </summary>
            internal void LayoutWindowButtons()
            {
                ((Control)btnWinClose).Location = new Point(((Control)titleStrip).ClientSize.Width - ((Control)btnWinClose).Width - dma.Px(10), (stripH - ((Control)btnWinClose).Height) / 2);
                ((Control)btnWinMin).Location = new Point(((Control)btnWinClose).Left - ((Control)btnWinMin).Width - dma.Px(6), (stripH - ((Control)btnWinMin).Height) / 2);
            }

            /// <summary>
            /// Both the Resize and SizeChanged handlers run the same layout, so the buttons follow
            /// the strip whichever size event fires.
            /// </summary>
            internal void OnStripResize(object s, EventArgs e)
            {
                LayoutWindowButtons();
            }

            internal void OnStripSizeChanged(object s, EventArgs e)
            {
                LayoutWindowButtons();
            }

            internal void OnPositionIp(object s, EventArgs e)
            {
                dma.PositionIpOnBg();
            }

            internal void OnSearchAreaPaint(object s, PaintEventArgs e)
            {
                // The card is inset 10 scaled px on each side: it starts at x=Px(10) and its width
                // is the panel width minus Px(20).
                int areaW = ((Control)dma.pnlSearchArea).Width - dma.Px(20);
                int areaH = ((Control)dma.pnlSearchArea).Height;
                // Below about 100×20 scaled px nothing is drawn, which avoids building a rounded
                // path from tiny or negative sizes.
                if (areaW < dma.Px(100) || areaH < dma.Px(20))
                {
                    return;
                }
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(dma.Px(10), 0, areaW - 1, areaH - 1), dma.Px(10));
                using SolidBrush brush = new SolidBrush(Color.White);
                using Pen pen = new Pen(MainForm.UiCardBorder);
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }

            internal void OnModelsCellPainting(object s, DataGridViewCellPaintingEventArgs e)
            {
                // Header cells, where RowIndex or ColumnIndex is -1, keep their default painting.
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }
                if (!IsSeparatorRow(e.RowIndex))
                {
                    return;
                }
                // A separator row gets a plain background and a centred horizontal line inset 6
                // scaled px from each side; setting Handled stops the grid from drawing the dash
                // text itself.
                e.PaintBackground(e.CellBounds, false);
                int midY = e.CellBounds.Top + e.CellBounds.Height / 2;
                using Pen pen = new Pen(Color.FromArgb(214, 222, 234), 1f);
                e.Graphics.DrawLine(pen, e.CellBounds.Left + dma.Px(6), midY, e.CellBounds.Right - dma.Px(6), midY);
                e.Handled = true;
            }

            internal void OnModelsSelectionChanged(object s, EventArgs e)
            {
                // When the current row is a separator, the selection is cleared so the separator
                // does not stay highlighted; any exception from ClearSelection is ignored.
                DataGridViewRow row = dma.dgvModels.CurrentRow;
                if (row != null && IsSeparatorRow(row.Index))
                {
                    try
                    {
                        dma.dgvModels.ClearSelection();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Finds the first visible column whose value is not blank. The row counts as a
            /// separator only if that value, after trimming whitespace, consists of dashes alone:
            /// "-----" gives true, while "GPT-4" keeps length 5 after Trim('-') and gives false. An
            /// out-of-range index, a row whose visible cells are all blank, or any exception gives
            /// false.
            /// </summary>
            internal bool IsSeparatorRow(int rowIndex)
            {
                try
                {
                    if (rowIndex < 0 || rowIndex >= dma.dgvModels.Rows.Count)
                    {
                        return false;
                    }
                    DataGridViewCellCollection cells = dma.dgvModels.Rows[rowIndex].Cells;
                    for (int col = 0; col < cells.Count; col++)
                    {
                        // Hidden columns are skipped, so dashes kept in a hidden cell never make a
                        // row a separator.
                        if (dma.dgvModels.Columns[col].Visible)
                        {
                            string text = cells[col].Value?.ToString() ?? "";
                            if (text.Trim().Length != 0)
                            {
                                return text.Trim().Trim('-').Length == 0;
                            }
                        }
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Holds the scale factor sc, the card panel and the owner form; all design coordinates in
        /// the methods below pass through Scaled.
        /// </summary>
        private sealed class LoginCardLayout
        {
            public float sc;
            public Panel card;
            public MainForm owner;
            public LoginCardLayout()
            {
            }

            internal int Scaled(int v)
            {
                // The cast truncates toward zero: with sc=1.25, Scaled(124) is 155 and Scaled(9)
                // is 11.
                return (int)(v * sc);
            }

            /// <summary>
            /// Clips the card to a rounded rectangle with a fixed 12 px radius that is not scaled.
            /// The region must be rebuilt whenever the size changes, which OnCardResize does.
            /// </summary>
            internal void ApplyCardRegion()
            {
                using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, ((Control)card).Width, ((Control)card).Height), 12);
                ((Control)card).Region = new Region(path);
            }

            internal void OnCardPaint(object s, PaintEventArgs e)
            {
                // Draws a border inset 1 px, then a white rounded backing behind each visible ID
                // and password box that extends 9 scaled px left and right and 7 px above and
                // below, so the plain text box looks like a rounded field.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using GraphicsPath border = UiStyle.RoundedRect(new Rectangle(0, 0, ((Control)card).Width - 1, ((Control)card).Height - 1), 12);
                using Pen pen = new Pen(Color.FromArgb(44, 74, 132));
                e.Graphics.DrawPath(pen, border);
                Control[] array = new Control[2] { owner.txtLoginId, owner.txtLoginPw };
                foreach (Control control in array)
                {
                    if (control.Visible)
                    {
                        using GraphicsPath field = UiStyle.RoundedRect(new Rectangle(control.Left - Scaled(9), control.Top - Scaled(7), control.Width + Scaled(18), control.Height + Scaled(14)), Scaled(8));
                        using SolidBrush brush = new SolidBrush(Color.White);
                        e.Graphics.FillPath(brush, field);
                    }
                }
            }

            internal void OnCardResize(object s, EventArgs e)
            {
                ApplyCardRegion();
            }

            /// <summary>
            /// Moves the control onto the card and converts its design position into scaled pixels.
            /// </summary>
            internal void PlaceOnCard(Control c, int x, int y)
            {
                c.Parent = (Control)card;
                c.Location = new Point(Scaled(x), Scaled(y));
            }

            // 로그인 카드 배치: 상단바 우측에 세로 중앙 정렬.
            // ─ 좁을 때: 아이디·비밀번호를 두 줄로 접고, 그래도 폭이 모자라면 입력 폭을 줄인다.
            // ─ 넓을 때: 한 줄 레이아웃.
            internal void LayoutCard()
            {
                // di is a scratch struct passed by ref to the helpers below; chkW, fx0, btnW, th,
                // chkTop and chkStep are filled in before the helpers read them.
                MainForm.di metrics = default(MainForm.di);
                int width = ((Control)owner.pnlHeader).ClientSize.Width;
                // While the header has no width, one deferred attempt is posted, and only if the
                // form has a handle. If the width is still zero when that attempt runs, nothing
                // further is queued until the next resize or layout event.
                if (width <= 0)
                {
                    // 폭이 아직 0이면 폭 확정 후 재시도
                    if (((Control)owner).IsHandleCreated)
                    {
                        owner.UiPost(() =>
                        {
                            Panel pnlHeader = owner.pnlHeader;
                            if (pnlHeader != null && !((Control)pnlHeader).IsDisposed && ((Control)pnlHeader).ClientSize.Width > 0)
                            {
                                LayoutCard();
                            }
                        });
                    }
                    return;
                }
                // The card's right edge is a fixed fraction of the header width. The space left
                // for the card runs from the brand panel's right edge (or 534 scaled px when that
                // panel is missing) minus a 16 px gap and the sound toggle's space. For example,
                // rightEdge 1200, brand right 500 and a toggle space of 40 give 644, just enough
                // for the one-row layout.
                int rightEdge = (int)(width * MainForm.PreLoginRightRatio);
                Panel brandPanel = owner._brandPanel;
                int leftLimit = brandPanel != null && !((Control)brandPanel).IsDisposed ? ((Control)brandPanel).Right : Scaled(534);
                int available = rightEdge - leftLimit - Scaled(16) - owner.SoundToggleSpace;
                // 644 scaled px is the fixed width of the one-row card, so anything narrower
                // switches to the two-row layout.
                bool compact = available < Scaled(644);
                metrics.chkW = Scaled(8);
                // chkW becomes the widest preferred width among the three check boxes, with a
                // floor of 8 scaled px.
                foreach (Control checkBox in new Control[3] { owner.chkSaveId, owner.chkSavePw, owner.chkAutoLogin })
                {
                    metrics.chkW = Math.Max(metrics.chkW, checkBox.PreferredSize.Width);
                }
                // The field column starts after the left margin, the password label's width and a
                // 12 px gap; using one label's width for both rows keeps the two boxes aligned.
                metrics.fx0 = Scaled(20) + ((Control)owner.lblLoginPw).Width + Scaled(12);
                int inputW = Scaled(124);
                metrics.btnW = Scaled(88);
                int cardW;
                if (compact)
                {
                    cardW = RequiredWidth(inputW, ref metrics);
                    // If the card still overflows, the inputs shrink by exactly the overflow, but
                    // never below 88 scaled px. For example, required 700 and available 660 would
                    // give 84, which is clamped to 88, so the card can still end up wider than the
                    // space available.
                    if (cardW > available)
                    {
                        inputW = Math.Max(Scaled(88), inputW - (cardW - available));
                        cardW = RequiredWidth(inputW, ref metrics);
                    }
                }
                else
                {
                    cardW = Scaled(644);
                }
                TextBox txtLoginId = owner.txtLoginId;
                // Both text boxes always receive the same width.
                int appliedW = (((Control)owner.txtLoginPw).Width = inputW);
                ((Control)txtLoginId).Width = appliedW;
                // The card is resized only when its width changes; its height always comes from
                // VerifyBoxHeight.
                if (((Control)card).Width != cardW)
                {
                    ((Control)card).Size = new Size(cardW, Scaled(VerifyBoxHeight));
                }
                Panel cardPanel = card;
                Size clientSize = ((Control)owner.pnlHeader).ClientSize;
                ((Control)cardPanel).Location = new Point(Math.Max(Scaled(12), rightEdge - cardW), (clientSize.Height - ((Control)card).Height) / 2);
                ApplyCardRegion();
                metrics.th = ((Control)owner.txtLoginId).Height;
                int cardH = ((Control)card).Height;
                // chkStep is the vertical pitch of the check boxes: the box height plus 6, or 28
                // scaled px if that is larger. chkTop centres the stack of two steps plus one box:
                // a box height of 20 gives step 28 and stack 76, so a card 90 high puts chkTop at
                // 7.
                metrics.chkStep = Math.Max(((Control)owner.chkSaveId).Height + Scaled(6), Scaled(28));
                metrics.chkTop = (cardH - (metrics.chkStep * 2 + ((Control)owner.chkSaveId).Height)) / 2;
                if (compact)
                {
                    // The two rows are separated by 22 px and centred as a block, but not placed
                    // above 10 px. With th=23 and a card height of 90, stackH is 68, idTop is 11
                    // and pwTop is 56.
                    int rowGap = Scaled(22);
                    int stackH = metrics.th * 2 + rowGap;
                    int idTop = Math.Max(Scaled(10), (cardH - stackH) / 2);
                    int pwTop = idTop + metrics.th + rowGap;
                    int fieldX = metrics.fx0;
                    ((Control)owner.lblLoginId).Location = new Point(Scaled(20), LabelTop(idTop, ref metrics));
                    ((Control)owner.txtLoginId).Location = new Point(fieldX, idTop);
                    ((Control)owner.lblLoginPw).Location = new Point(Scaled(20), LabelTop(pwTop, ref metrics));
                    ((Control)owner.txtLoginPw).Location = new Point(fieldX, pwTop);
                    // The check boxes sit 20 px right of the inputs. The login button spans the
                    // height of both rows and is right-aligned 20 px from the card's edge.
                    PlaceCheckBoxes(fieldX + inputW + Scaled(20), ref metrics);
                    ((Control)owner.btnLogin).Size = new Size(metrics.btnW, stackH);
                    ((Control)owner.btnLogin).Location = new Point(cardW - metrics.btnW - Scaled(20), idTop);
                }
                else
                {
                    // The one-row layout uses fixed design columns at 20, 212, 422 and 536, with
                    // an 88×78 button centred vertically.
                    int rowTop = (cardH - metrics.th) / 2;
                    ((Control)owner.lblLoginId).Location = new Point(Scaled(20), LabelTop(rowTop, ref metrics));
                    ((Control)owner.txtLoginId).Location = new Point(Scaled(20) + ((Control)owner.lblLoginPw).Width + Scaled(12), rowTop);
                    ((Control)owner.lblLoginPw).Location = new Point(Scaled(212), LabelTop(rowTop, ref metrics));
                    ((Control)owner.txtLoginPw).Location = new Point(Scaled(212) + ((Control)owner.lblLoginPw).Width + Scaled(12), rowTop);
                    PlaceCheckBoxes(Scaled(422), ref metrics);
                    ((Control)owner.btnLogin).Size = new Size(Scaled(88), Scaled(78));
                    ((Control)owner.btnLogin).Location = new Point(Scaled(536), (cardH - ((Control)owner.btnLogin).Height) / 2);
                }
                ((Control)owner.btnLogout).Location = ((Control)owner.btnLogin).Location;
                ((Control)owner.btnLogout).Size = ((Control)owner.btnLogin).Size;
                ((Control)owner.lblBranchInfo).SetBounds(Scaled(20), ((Control)owner.btnLogin).Top, Math.Max(Scaled(120), ((Control)owner.btnLogin).Left - Scaled(36)), ((Control)owner.btnLogin).Height);
                ((Control)card).Invalidate();
                // The sound toggle is laid out last, once the card's final bounds are known.
                owner.LayoutSoundToggle(card);
            }

            internal void RetryLayoutCard()
            {
                // Uses the same guard as the posted retry: the header must exist, not be disposed
                // and have a positive width.
                Panel pnlHeader = owner.pnlHeader;
                if (pnlHeader != null && !((Control)pnlHeader).IsDisposed && ((Control)pnlHeader).ClientSize.Width > 0)
                {
                    LayoutCard();
                }
            }

            internal int RequiredWidth(int bw, ref MainForm.di a)
            {
                // Adds the field start, the input width, a 20 px gap, the check box column, an 18
                // px gap, the button and a 20 px right margin. At sc=1 with fx0=92, bw=124,
                // chkW=100 and btnW=88, the result is 462.
                return a.fx0 + bw + Scaled(20) + a.chkW + Scaled(18) + a.btnW + Scaled(20);
            }

            internal int LabelTop(int y, ref MainForm.di a)
            {
                // Centres a label vertically against a text box of height th. The ID label's
                // height is used for both labels.
                return y + (a.th - ((Control)owner.lblLoginId).Height) / 2;
            }

            internal void PlaceCheckBoxes(int x, ref MainForm.di a)
            {
                ((Control)owner.chkSaveId).Location = new Point(x, a.chkTop);
                ((Control)owner.chkSavePw).Location = new Point(x, a.chkTop + a.chkStep);
                ((Control)owner.chkAutoLogin).Location = new Point(x, a.chkTop + a.chkStep * 2);
            }

            /// <summary>
            /// Header resizes and layout changes both recompute the whole card.
            /// </summary>
            internal void OnHeaderResize(object s, EventArgs e)
            {
                LayoutCard();
            }

            internal void OnLayoutChanged(object s, EventArgs e)
            {
                LayoutCard();
            }
        }

        private sealed class SideArtAnimator
        {
            public Panel art;
            public MainForm owner;
            public SideArtAnimator()
            {
            }

            /// <summary>
            /// Clips the art panel to a rounded rectangle with a fixed 14 px radius and no scaling.
            /// </summary>
            internal void ApplyArtRegion()
            {
                using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, ((Control)art).Width, ((Control)art).Height), 14);
                ((Control)art).Region = new Region(path);
            }

            internal void OnArtResize(object s, EventArgs e)
            {
                ApplyArtRegion();
                ((Control)art).Invalidate();
            }

            internal void OnArtPaint(object s, PaintEventArgs e)
            {
                // Draws the shared side art without contact details, tagged "main".
                owner.DrawSideArt(e.Graphics, ((Control)art).ClientSize, showContact: false, "main");
            }

            // 타이머: 로그인 전(_preLoginArt) + 로그인 후(_overlayArts)와 외부 아트를 함께 애니메이션
            internal void OnPulseTick(object s, EventArgs e)
            {
                // Collects the surfaces that need animating. Overlay arts count only when their
                // parent is visible too, and null or disposed entries are removed from the
                // external list in place.
                bool flag = (object)art != null && !((Control)art).IsDisposed && ((Control)art).Visible;
                Panel preLoginArt = owner._preLoginArt;
                bool flag2 = preLoginArt != null && !((Control)preLoginArt).IsDisposed && ((Control)preLoginArt).Visible;
                List<Panel> list = owner._overlayArts.FindAll((Panel a) => a != null && !((Control)a).IsDisposed && ((Control)a).Visible && ((Control)a).Parent != null && ((Control)a).Parent.Visible);
                owner._externalArts.RemoveAll((Control a) => a == null || a.IsDisposed);
                List<Control> list2 = owner._externalArts.FindAll((Control a) => a.Visible && a.Parent != null && a.Parent.Visible);
                // When nothing is visible, the method returns before any animation state advances,
                // so the motion freezes rather than running unseen.
                if (!flag && !flag2 && list.Count == 0 && list2.Count == 0)
                {
                    return;
                }
                if (!UiArtCache.ShowMotion)
                {
                    return; // 모션 표시가 꺼져 있으면 애니메이션 생략
                }
                // The step cycles from 0 to 99. Phase rises from 0 to 1 over the first 50 ticks
                // and falls back over the next 50 (step 50 gives 1.0, step 75 gives 0.5). The
                // cosine turns this into an eased pulse: phase 0.5 gives 0.5 and phase 1 gives 1.
                owner._artPulseStep = (owner._artPulseStep + 1) % 100;
                int step = owner._artPulseStep;
                double phase = ((step >= 50) ? ((100 - owner._artPulseStep) / 50f) : (owner._artPulseStep / 50f));
                owner._artPulse = (float)((1.0 - Math.Cos(phase * 3.141592653589793)) / 2.0);
                // _carT moves back and forth between 0 and 1 at 0.0043 per tick, about 233 ticks
                // per leg; on reaching an end it is clamped and its direction flips.
                owner._carT += (owner._carForward ? 0.0043f : (-0.0043f));
                if (owner._carT >= 1f)
                {
                    owner._carT = 1f;
                    owner._carForward = false;
                }
                else if (owner._carT <= 0f)
                {
                    owner._carT = 0f;
                    owner._carForward = true;
                }
                // _waveT wraps around at 1 and advances 0.012 per tick, completing a cycle in
                // about 84 ticks. Subtracting 1 instead of resetting keeps the small overshoot, so
                // the wave does not jump.
                owner._waveT += 0.012f;
                if (owner._waveT >= 1f)
                {
                    owner._waveT -= 1f;
                }
                // Only the surfaces found visible above are repainted.
                if (flag)
                {
                    ((Control)art).Invalidate();
                }
                if (flag2)
                {
                    ((Control)owner._preLoginArt).Invalidate();
                }
                foreach (Panel item in list)
                {
                    ((Control)item).Invalidate();
                }
                foreach (Control item2 in list2)
                {
                    item2.Invalidate();
                }
            }

            internal void OnFormClosed(object s, FormClosedEventArgs e)
            {
                try
                {
                    // Stops and disposes the shared pulse timer when the form closes; any
                    // exception during this is ignored.
                    owner._artPulseTimer.Stop();
                    owner._artPulseTimer.Dispose();
                }
                catch
                {
                }
            }
        }

        private sealed class PreLoginArtLayout
        {
            public MainForm owner;
            public Panel art;
            public PreLoginArtLayout()
            {
            }

            internal void LayoutArt()
            {
                // The art's bounds are fractions of the pre-login panel's client size: x comes
                // from PreLoginLeftRatio, y is 20.61% of the height, and the size is 36.72% ×
                // 72.47%. A 1000×800 panel gives y 164 and a size of 367×579. Nothing happens
                // while either dimension is zero.
                int width = ((Control)owner.pnlPreLogin).ClientSize.Width;
                int height = ((Control)owner.pnlPreLogin).ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                ((Control)art).SetBounds((int)((float)width * MainForm.PreLoginLeftRatio), (int)((float)height * 0.2061f), (int)((float)width * 0.3672f), (int)((float)height * 0.7247f));
                using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, ((Control)art).Width, ((Control)art).Height), owner.Px(20));
                ((Control)art).Region = new Region(path);
            }

            internal void OnArtPaint(object s, PaintEventArgs e)
            {
                // Draws the same side art as the main view, but with contact details shown and
                // tagged "prelogin".
                owner.DrawSideArt(e.Graphics, ((Control)art).ClientSize, showContact: true, "prelogin");
            }

            internal void OnArtResize(object s, EventArgs e)
            {
                LayoutArt();
                ((Control)art).Invalidate();
            }

            /// <summary>
            /// A resize of the pre-login panel repositions the art and also rearranges the
            /// pre-login bar and the bottom bar.
            /// </summary>
            internal void OnPreLoginResize(object s, EventArgs e)
            {
                LayoutArt();
                ((Control)art).Invalidate();
                owner.ArrangePreLoginBar();
                owner.ArrangeBottomBar();
            }

            internal void OnPreLoginBarLayout(object s, EventArgs e)
            {
                owner.ArrangePreLoginBar();
                owner.ArrangeBottomBar();
            }
        }

        /// <summary>
        /// A rounded panel (wrap) that hosts an input control with padding px and py, plus an
        /// optional arrow panel that opens a combo box.
        /// </summary>
        private sealed class RoundedInputWrap
        {
            public Panel wrap;
            public int radius;
            public Control input;
            public MainForm owner;
            public bool focused;
            public Panel arrow;
            public ComboBox combo;
            public int px;
            public int py;
            public RoundedInputWrap()
            {
            }

            internal void ApplyWrapRegion()
            {
                using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, ((Control)wrap).Width, ((Control)wrap).Height), radius);
                ((Control)wrap).Region = new Region(path);
            }

            internal void OnWrapPaint(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, ((Control)wrap).Width - 1, ((Control)wrap).Height - 1), radius);
                // Border priority: red at 1.8 when the drive target is flagged hot, orange at 3
                // when the search box is hot, the accent colour at 1.5 when focused, and otherwise
                // grey at 1. Each hot flag applies only to its own input control.
                bool flag = input == (Control)owner.cmbDrives && owner._targetDriveHot;
                bool flag2 = input == (Control)owner.txtSearchModel && owner._searchHot;
                Color color = (flag ? Color.FromArgb(210, 30, 30) : (flag2 ? Color.FromArgb(245, 124, 0) : (focused ? MainForm.UiAccent : Color.FromArgb(172, 187, 209))));
                float width = (flag2 ? 3f : (flag ? 1.8f : (focused ? 1.5f : 1f)));
                using Pen pen = new Pen(color, width);
                e.Graphics.DrawPath(pen, path);
            }

            internal void OnWrapResize(object s, EventArgs e)
            {
                ApplyWrapRegion();
            }

            internal void OnArrowPaint(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Draws a small chevron centred in the arrow panel, 8 px wide and 5 px tall in
                // unscaled pixels, with rounded line ends.
                int num = ((Control)arrow).Width / 2;
                int num2 = ((Control)arrow).Height / 2;
                using Pen pen = new Pen(MainForm.UiAccent, 1.8f)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                };
                e.Graphics.DrawLines(pen, new Point[3]
                {
                    new Point(num - 4, num2 - 2),
                    new Point(num, num2 + 3),
                    new Point(num + 4, num2 - 2)
                });
            }

            internal void OnArrowClick(object s, EventArgs e)
            {
                try
                {
                    // Opens the combo's dropdown. Any exception, including one caused by a null
                    // combo, is ignored.
                    combo.DroppedDown = true;
                }
                catch
                {
                }
            }

            internal void LayoutInput()
            {
                // The input fills the wrap's width minus px on both sides, with a minimum of 20
                // scaled px, and keeps its own height; with a wrap of 200 and px of 8 it is 184
                // wide.
                input.SetBounds(px, py, Math.Max(owner.Px(20), ((Control)wrap).Width - px * 2), input.Height);
                if (arrow != null)
                {
                    ((Control)arrow).SetBounds(input.Right - ((Control)arrow).Width, py + 1, ((Control)arrow).Width, Math.Max(owner.Px(4), input.Height - 2));
                    ((Control)arrow).BringToFront();
                }
            }

            internal void OnWrapLayout(object s, EventArgs e)
            {
                LayoutInput();
            }

            internal void OnInputSizeChanged(object s, EventArgs e)
            {
                ((Control)wrap).Height = input.Height + py * 2;
                LayoutInput();
            }

            internal void OnInputEnter(object s, EventArgs e)
            {
                // The focus flag only affects the border colour and width, so a repaint is
                // requested.
                focused = true;
                ((Control)wrap).Invalidate();
            }

            internal void OnInputLeave(object s, EventArgs e)
            {
                focused = false;
                ((Control)wrap).Invalidate();
            }
        }

        private sealed class BannerPainter
        {
            public Panel banner;
            public MainForm owner;
            public BannerPainter()
            {
            }

            internal void OnBannerPaint(object s, PaintEventArgs e)
            {
                int width = ((Control)banner).ClientSize.Width;
                int height = ((Control)banner).ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The banner box spans the edges given by BannerBoxEdges, inset by the top and
                // bottom padding, and is at least 120 scaled px wide.
                owner.BannerBoxEdges(width, out var left, out var right);
                Rectangle rectangle = new Rectangle(left, owner.BannerPadTop, Math.Max(owner.Px(120), right - left), height - owner.BannerPadTop - owner.BannerPadBottom);
                using GraphicsPath path = UiStyle.RoundedRectBottomOnly(rectangle, owner.Px(12));
                int num = owner.Px(324);
                // The three pill rectangles are recalculated on every paint and stored on the
                // owner for the mouse handlers. They are 110, 104 and 86 wide and 30 high, with 6
                // px gaps, and centred vertically.
                owner._guideRect = new Rectangle(rectangle.X + owner.Px(6), rectangle.Y + (rectangle.Height - owner.Px(30)) / 2, owner.Px(110), owner.Px(30));
                owner._marketRect = new Rectangle(owner._guideRect.Right + owner.Px(6), owner._guideRect.Y, owner.Px(104), owner.Px(30));
                owner._gameRect = new Rectangle(owner._marketRect.Right + owner.Px(6), owner._guideRect.Y, owner.Px(86), owner.Px(30));
                // The image area starts 324 scaled px into the box, to the right of the pills,
                // which take up 318 px including their gaps.
                Rectangle rectangle2 = new Rectangle(rectangle.X + num, rectangle.Y, rectangle.Width - num, rectangle.Height);
                if (owner._bannerImage != null)
                {
                    Color color = owner.BannerEdgeColor();
                    // The image is scaled uniformly to fit, right-aligned and centred vertically.
                    // For a 600×80 area and a 1200×100 image, the scale is min(0.5, 0.8)=0.5,
                    // giving a 600×50 image placed 15 px down.
                    float num2 = Math.Min((float)rectangle2.Width / (float)owner._bannerImage.Width, (float)rectangle2.Height / (float)owner._bannerImage.Height);
                    int num3 = (int)((float)owner._bannerImage.Width * num2);
                    int num4 = (int)((float)owner._bannerImage.Height * num2);
                    int x = rectangle2.Right - num3;
                    int y = rectangle2.Y + (rectangle2.Height - num4) / 2;
                    int num5 = Math.Max(num4, owner.Px(40));
                    // The backdrop covers the full box width and is as tall as the image, but at
                    // least 40 scaled px. It is filled with the edge colour so the area beside the
                    // image matches the image.
                    Rectangle rectangle3 = new Rectangle(rectangle.X, rectangle.Y + (rectangle.Height - num5) / 2, rectangle.Width, num5);
                    using GraphicsPath path2 = UiStyle.RoundedRect(rectangle3, owner.Px(10));
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        graphics.FillPath(brush, path2);
                    }
                    Region clip = graphics.Clip;
                    // Clipping to the backdrop keeps the image and the fade inside its rounded
                    // corners; the previous clip is restored before the pills are drawn.
                    graphics.SetClip(path2, CombineMode.Intersect);
                    graphics.DrawImage(owner._bannerImage, x, y, num3, num4);
                    int num6 = owner.Px(36);
                    // A 36 px gradient from the edge colour to transparent lies over the image's
                    // left edge and blends it into the backdrop.
                    using (LinearGradientBrush brush2 = new LinearGradientBrush(new Rectangle(x - 1, rectangle3.Y, num6 + 2, rectangle3.Height), color, Color.FromArgb(0, color), 0f))
                    {
                        graphics.FillRectangle(brush2, x - 1, rectangle3.Y, num6 + 1, rectangle3.Height);
                    }
                    graphics.Clip = clip;
                    owner.DrawGuidePill(graphics, owner._guideRect);
                    owner.DrawMarketPill(graphics, owner._marketRect);
                    owner.DrawGamePill(graphics, owner._gameRect);
                    // With an image the method stops here; the placeholder below is drawn only
                    // when no banner image is set.
                    return;
                }
                using SolidBrush brush3 = new SolidBrush(Color.FromArgb(243, 247, 252));
                using Pen pen = new Pen(Color.FromArgb(219, 228, 240), 1.4f)
                {
                    DashStyle = DashStyle.Dash
                };
                // The placeholder is a light fill with a dashed border on the path that is rounded
                // only at the bottom.
                graphics.FillPath(brush3, path);
                graphics.DrawPath(pen, path);
                using (Font font = new Font("맑은 고딕", 10f, FontStyle.Bold))
                {
                    using Font font2 = new Font("맑은 고딕", 8.5f);
                    using SolidBrush brush4 = new SolidBrush(Color.FromArgb(120, 140, 160));
                    using SolidBrush brush5 = new SolidBrush(Color.FromArgb(160, 176, 196));
                    StringFormat format = new StringFormat
                    {
                        Alignment = StringAlignment.Center
                    };
                    // Centres the title and subtitle as one block, including the 2 px gap between
                    // them.
                    float y2 = (float)rectangle.Y + (float)(rectangle.Height - (font.Height + font2.Height + owner.Px(2))) / 2f;
                    graphics.DrawString("광고 배너 자리", font, brush4, new RectangleF(rectangle.X, y2, rectangle.Width, font.Height + 2), format);
                    graphics.DrawString("본사에서 등록한 안내가 여기에 표시됩니다", font2, brush5, new RectangleF(rectangle.X, y2 + (float)font.Height + (float)owner.Px(2), rectangle.Width, font2.Height + 2), format);
                }
                owner.DrawGuidePill(graphics, owner._guideRect);
                owner.DrawMarketPill(graphics, owner._marketRect);
                owner.DrawGamePill(graphics, owner._gameRect);
            }

            internal void OnBannerMouseMove(object s, MouseEventArgs e)
            {
                ((Control)banner).Cursor = (owner._guideRect.Contains(e.Location) || owner._marketRect.Contains(e.Location) || owner._gameRect.Contains(e.Location) || !string.IsNullOrWhiteSpace(owner._bannerLink)) ? Cursors.Hand : Cursors.Default;
            }

            internal void OnBannerClick(object s, EventArgs e)
            {
                // The click position comes from the current cursor position converted to banner
                // coordinates, not from event arguments. The pills take precedence in the order
                // guide, market, game.
                Point pt = ((Control)banner).PointToClient(Cursor.Position);
                if (owner._guideRect.Contains(pt))
                {
                    owner.ShowUsageGuide();
                    return;
                }
                if (owner._marketRect.Contains(pt))
                {
                    owner.ShowMarket();
                    return;
                }
                if (owner._gameRect.Contains(pt))
                {
                    owner.ShowGames();
                    return;
                }
                if (string.IsNullOrWhiteSpace(owner._bannerLink))
                {
                    return;
                }
                // Only absolute http or https links are opened; any other link is logged and
                // ignored.
                if (!Uri.TryCreate(owner._bannerLink.Trim(), UriKind.Absolute, out Uri linkUri) || (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
                {
                    owner.AppendLog("[배너] 웹 주소가 아닌 링크는 열지 않습니다: " + owner._bannerLink);
                    return;
                }
                try
                {
                    // Shell execution passes the URL to the system's default handler; any failure
                    // is logged and not rethrown.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = linkUri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    owner.AppendLog("[배너] 링크를 열지 못했습니다: " + ex.Message);
                }
            }

            internal void OnBannerResize(object s, EventArgs e)
            {
                // Adjusts the banner height first, then repaints so the pill rectangles are
                // recalculated for the new size.
                owner.FitBannerHeight();
                ((Control)banner).Invalidate();
            }

            internal void PostRefreshSideArt()
            {
                // Queues RefreshSideArt through UiPost instead of running it inline.
                owner.UiPost((Action)owner.RefreshSideArt);
            }
        }

        private sealed class BannerSwap
        {
            public MainForm owner;
            public Image img;
            public string link;
            public BannerSwap()
            {
            }

            internal void Apply()
            {
                // The previous image is read before SetBottomBanner and disposed only after that
                // call returns, so it is released after the new banner has been handed over.
                Image bannerImage = owner._bannerImage;
                owner.SetBottomBanner(img, link);
                if (bannerImage != null)
                {
                    bannerImage.Dispose();
                }
            }
        }
    }
}
