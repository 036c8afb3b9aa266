/*
 * Runs the login-screen sound toggle: a hand-painted circular button in the header that reads and
 * writes the greeting-voice setting through AppSettingsService, plus the signup form's submit
 * handler. The toggle's state lives in shared fields (_soundOn, _soundHover, _soundSlash,
 * _soundLife, _soundBurstUntil) that the event handlers set and DrawSoundButton reads. A lazily
 * created 33 ms timer calls StepSoundEase and repaints until the animation settles, then stops
 * itself. SubmitSignupAsync checks the form fields in order, resolves the approval code into the
 * branch_ad value, a name suffix and the on/off flag, rejects duplicates, stores the signup, then
 * logs it and sends an SMS in the background.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Dalvavel.UI.Forms;
using Dalvavel.Core.Services;
using Dalvavel.Core.Models;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Data.SqlTypes;
using Microsoft.Web.WebView2.Core;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        // ---------------------------------------------------------
        // 로그인 화면 소리 온오프.
        // ---------------------------------------------------------

        // 원형 크기 — UI 배율에 따라 달라지므로 매번 계산 (상태에 저장하지 않는다).
        private int SoundBtnDiameter => Px(38);
        // 우측 컨트롤(로그인/닫기/복귀)과 겹치지 않게 예약하는 폭.
        private int SoundToggleSpace => SoundBtnDiameter + Px(14);
        // ★ 설계자 결정(2026.11.23): "클릭에 아무 반응이 없는 버튼"은 만들지 않는다.
        private void BuildSoundToggle()
        {
            // Building is skipped while a live button already exists, and without a live header
            // there is nowhere to put it.
            if (_soundBtn != null && !_soundBtn.IsDisposed) return;
            if (pnlHeader == null || pnlHeader.IsDisposed) return;
            // The saved setting is loaded before the first paint and the tooltip, so both show the
            // stored state; ReadSoundSetting falls back to true (sound on) if reading fails.
            _soundOn = ReadSoundSetting();
            int d = SoundBtnDiameter;
            // The size uses the current scale; LayoutSoundToggle resizes the button later if the
            // scale changes. TabStop false keeps it out of the keyboard focus order.
            var btn = new Panel { Size = new Size(d, d), BackColor = Color.Transparent, Cursor = Cursors.Hand, TabStop = false };

            btn.Paint += (s, e) =>
            {
                // The brush rectangle starts at minus the button's own position, so the gradient
                // lines up with the header's gradient behind it; Math.Max(1, …) keeps a zero-sized
                // header from giving an empty brush rectangle.
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // 로그인 화면 배경과 같은 그라디언트를 헤더 좌표계로 그린다 → 배경에 녹아든다.
                using (var bg = new LinearGradientBrush(new Rectangle(-btn.Left, -btn.Top,
                    Math.Max(1, pnlHeader.ClientSize.Width), Math.Max(1, pnlHeader.ClientSize.Height)),
                    UiNavBack, UiNavyLit, 0f))
                    g.FillRectangle(bg, btn.ClientRectangle);
                // The background goes down first so the circle, glow and icon are drawn on top of
                // it.
                DrawSoundButton(g, btn.ClientSize);
            };
            // Entering re-reads the setting in case another window changed it, then starts the
            // animation timer.
            btn.MouseEnter += (s, e) => { RefreshSoundState(); _soundHover = true; SoundAnimOn(); };
            // Leaving only clears the hover flag; the running timer eases the waves down and stops
            // itself once idle.
            btn.MouseLeave += (s, e) => { _soundHover = false; btn.Invalidate(); };
            // Clicks in the panel's corners, outside the drawn circle, are ignored.
            btn.MouseClick += (s, e) => { if (InsideCircle(e.Location, btn.ClientSize)) ToggleSoundFromHeader(); };

            // Delays are in milliseconds; ShowAlways lets the tip appear even when the form is not
            // active.
            _soundTip = new ToolTip { InitialDelay = 250, ReshowDelay = 120, AutoPopDelay = 6000, ShowAlways = true };

            // The button is stored in _soundBtn before UpdateSoundTip runs, because that method
            // returns early while _soundBtn is null.
            pnlHeader.Controls.Add(btn);
            _soundBtn = btn;
            UpdateSoundTip();
            // Changes made in other dialogs reach the button when the form regains focus; there is
            // no polling.
            Activated += (s, e) => RefreshSoundState();
        }

        /// <summary>
        /// Animation time in seconds, or 0 while the timer is stopped, so time-based effects stand
        /// still at their starting phase when idle.
        /// </summary>
        private float SoundT => (_soundTick?.Enabled ?? false) ? (float)_soundClock.Elapsed.TotalSeconds : 0f;

        private async Task SubmitSignupAsync(Button submitButton)
        {
            // The checks run in a fixed order; the first one that fails shows a notice and returns
            // before the button or the database is touched.
            if (!(_suAgreeTerms.Checked && _suAgreePrivacy.Checked && _suAgreeCms.Checked))
            {
                UiStyle.ShowNotice(this, "⚠️", "신규신청", "이용약관에 모두 동의하셔야 합니다.", Color.FromArgb(235, 150, 30));
                return;
            }
            // The ID is trimmed before checking, but the password is not, so a password made only
            // of spaces passes.
            if (_suId.Text.Trim().Length == 0 || _suPw.Text.Length == 0)
            {
                UiStyle.ShowNotice(this, "⚠️", "신규신청", "아이디 또는 패스워드는 필수 입력입니다.", Color.FromArgb(235, 150, 30));
                return;
            }
            if (_suBranch.Text.Trim().Length == 0 || _suCell.Text.Trim().Length == 0 || _suPhone.Text.Trim().Length == 0 || _suPresident.Text.Trim().Length == 0)
            {
                UiStyle.ShowNotice(this, "⚠️", "신규신청", "대리점명 · 핸드폰 · 연락처 · 대표자이름은 필수 입력사항입니다.", Color.FromArgb(235, 150, 30));
                return;
            }
            if (_suAddr.Address.Trim().Length == 0 || _suBizNo.Text.Trim().Length == 0 || _suEmail.Address.Trim().Length == 0)
            {
                UiStyle.ShowNotice(this, "⚠️", "신규신청", "사업자정보는 세금계산서 발행에 꼭 필요한 정보입니다.", Color.FromArgb(235, 150, 30));
                return;
            }
            if (_suBirth.Text.Trim().Length == 0 || _suAccount.Text.Trim().Length == 0)
            {
                UiStyle.ShowNotice(this, "⚠️", "신규신청", "자동이체 정보를 입력해주세요.", Color.FromArgb(235, 150, 30));
                return;
            }
            if (_suBank.SelectedIndex < 0)
            {
                UiStyle.ShowNotice(this, "⚠️", "신규신청", "은행명을 선택해주세요.", Color.FromArgb(235, 150, 30));
                return;
            }
            // 이메일 인증은 메일, 핸드폰 인증은 SMS.
            if (!_suVerifyMail.RequireVerified(this, "신규신청"))
                return;
            // SMS verification is required only when its control is visible; mail verification is
            // always required.
            if (_suVerifySms.Visible && !_suVerifySms.RequireVerified(this, "신규신청"))
                return;

            // The button stays disabled for the whole awaited submission, and the finally block
            // turns it back on for every exit, including the early returns inside the try.
            submitButton.Enabled = false;
            try
            {
                string auth = _suAuth.Text.Trim();
                string branchName = _suBranch.Text.Trim();
                // The flag stays "off" unless the auto-approval code matches below.
                string onoff = "off";
                string autoCode = await _dbService.GetSignupAutoCodeAsync(); // DB app_settings에서 관리

                string branchAd;
                // A blank code, or either of the two fixed codes, gives the default branch_ad and
                // leaves the branch name unchanged.
                if (auth.Length == 0 || auth == "navi" || auth == "1234")
                {
                    branchAd = "navi";
                }
                else if (Array.IndexOf(Dalvavel.Admin.AgencyAdminForm.Agencies, auth) >= 0)
                {
                    // 대리점코드 — branch_ad에도 같은 값이 들어가고,
                    //   branch_name에는 코드를 표시용으로 붙인다.
                    branchAd = auth;
                    // The lookup is an exact, case-sensitive match. For an agency code "ab1",
                    // branch "East" would be stored as "East[AB1]" with branch_ad "ab1".
                    branchName = branchName + "[" + auth.ToUpperInvariant() + "]";
                }
                else if (!string.IsNullOrEmpty(autoCode) && auth == autoCode)
                {
                    // An empty auto code from the database never matches here, so only a real
                    // configured code yields the "[A]" suffix and the "on" flag.
                    branchAd = "navi";
                    branchName = branchName + "[A]";
                    onoff = "on";
                }
                else
                {
                    // Any other code rejects the signup; returning here still passes through the
                    // finally block.
                    UiStyle.ShowNotice(this, "⚠️", "신규신청", "승인코드가 올바르지 않습니다.\n코드를 받지 않으셨다면 비워두고 신청하세요.", Color.FromArgb(235, 150, 30)); return;
                }

                // The duplicate checks run after the code is resolved, so the name check uses the
                // suffixed name: "East[A]" and "East" count as different names.
                if (await _dbService.BranchIdExistsAsync(_suId.Text.Trim()))
                {
                    UiStyle.ShowNotice(this, "⚠️", "신규신청", "이미 사용 중인 아이디입니다.\n다시 입력하세요. [중복입력]", Color.FromArgb(235, 150, 30)); return;
                }
                if (await _dbService.BranchNameExistsAsync(branchName))
                {
                    UiStyle.ShowNotice(this, "⚠️", "신규신청", "이미 사용 중인 지점명입니다.\n지점 검색 후 다시 입력하세요. [중복입력]", Color.FromArgb(235, 150, 30)); return;
                }

                // 가입 정보 저장은 DatabaseService.InsertBranchSignupAsync에 위임.
                var signup = new Dalvavel.Core.Models.BranchSignup
                {
                    Id = _suId.Text.Trim(),
                    Pass = _suPw.Text,
                    BranchName = branchName,
                    Cellphone = _suCell.Text.Trim(),
                    Phone = _suPhone.Text.Trim(),
                    President = _suPresident.Text.Trim(),
                    Addr = _suAddr.Address.Trim(),
                    BranchAd = branchAd,
                    BizNo = _suBizNo.Text.Trim().Replace("-", ""),
                    AuthCode = auth,
                    OnOff = onoff,
                    PwAnswer = "",
                    Email = _suEmail.Address.Trim(),
                    BirthDate = _suBirth.Text.Trim(),
                    BizType = _suBizType.Text.Trim().Length > 0 ? _suBizType.Text.Trim() : SignupDefaultBizType,
                    Account = Dalvavel.Core.Models.BankAccounts.Join(_suBank.SelectedItem?.ToString(), _suAccount.Text),
                    PwQuestion = "",
                };
                // The record carries the business number with hyphens removed,
                // SignupDefaultBizType when the business type is blank, and the bank name and
                // account joined by BankAccounts.Join. If the insert throws, the catch shows the
                // message and the form stays filled.
                await _dbService.InsertBranchSignupAsync(signup);
                UiStyle.ShowNotice(this, "✅", "신규신청 완료", "신청이 완료되었습니다.\n첫 달분 입금하시고 상담원에게 전화해 인증받으시면 됩니다.\n설치 및 설명은 원격지원으로 해드리고 있습니다. [010-0000-0000]", UiStyle.Success);
                AppendLog($"[신규신청] '{branchName}' ({signup.Id}) 가입 신청이 접수되었습니다.");

                // 접수 즉시 SMS 안내 + 가입 이력 저장
                if (!string.Equals(auth?.Trim(), "naviro", StringComparison.OrdinalIgnoreCase))
                {
                    // The SMS step is skipped when the code equals "naviro", ignoring case and
                    // surrounding spaces. The background task captures plain strings rather than
                    // reading the form.
                    string cellForSms = signup.Cellphone;
                    string idForSms = signup.Id;
                    // This task is not awaited, so the submission finishes without waiting for it.
                    // A send failure is swallowed and leaves sent false.
                    _ = Task.Run(async () =>
                    {
                        bool sent = false;
                        try
                        {
                            sent = await new Dalvavel.Core.Services.FormMailService().SendNoticeSmsAsync(cellForSms,
                                "가입 신청이 접수되었습니다.\n첫 달 이용료 33,000원을 아래 계좌로 입금해 주세요.\n국민은행 000000-00-000000 (예금주 샘플상사)\n입금하시고 대기하시면 승인됩니다.\n☎ 010-0000-0000");
                        }
                        catch { }
                        // The log goes through AppendLogSafe, not AppendLog, because this code
                        // runs on a thread-pool thread.
                        AppendLogSafe(sent ? "[신규신청] 입금 안내 문자를 보냈습니다." : "[신규신청] 입금 안내 문자를 못 보냈습니다(신청은 접수됨).");
                        try { await new Dalvavel.Core.Services.BranchEventService().LogAsync("signup_form", idForSms, "입금안내문자", sent ? "보냄" : "실패", sent); } catch { }
                    });
                }

                // One history entry records every detail; a failure here is ignored so it cannot
                // undo a signup that is already stored.
                try { await new Dalvavel.Core.Services.BranchEventService().LogAsync("signup_form", signup.Id, branchName, $"주소={signup.Addr} · 우편번호={_suAddr.Postcode} · 대표자={signup.President} · 사업자={signup.BizNo} · 업태={signup.BizType} · 휴대폰={signup.Cellphone} · 연락처={signup.Phone} · 메일={signup.Email}"); } catch { }

                // The new credentials are copied into the login boxes from the signup object
                // before the inputs are cleared and the panel is hidden.
                txtLoginId.Text = signup.Id;
                txtLoginPw.Text = signup.Pass;
                ClearSignupInputs();
                HideSignupPanel();
            }
            catch (Exception ex)
            {
                // 진짜 오류를 드러낸다.
                UiStyle.ShowNotice(this, "❗", "오류", "신청 처리 중 오류가 발생했습니다.\n" + ex.Message, Color.FromArgb(216, 67, 21));
            }
            finally
            {
                submitButton.Enabled = true;
            }
        }

        private void StepSoundEase()
        {
            // Each tick moves a value a fixed share of the way to its target. Slash at 0 toward 1
            // goes 0.22, 0.39, 0.53…; since 0.78^16 < 0.02, it passes 0.98 after about 16 ticks,
            // roughly 0.53 s at 33 ms.
            double now = _soundClock.Elapsed.TotalSeconds;
            // 빗금(끔 표시)은 느리게 열리고 천천히 닫힌다 — 스프링처럼 튀지 않는다.
            float sTarget = _soundOn ? 0f : 1f;
            _soundSlash += (sTarget - _soundSlash) * 0.22f;
            // 파형은 호버하거나 클릭 직후부터 살아난다 — 호버를 떼도 링이 사라지는 동안은 계속 돈다.
            bool show = _soundHover || now < _soundBurstUntil;
            float lTarget = show ? 1f : 0f;
            // The wave level eases more slowly (16% per tick) and stays raised during the 0.9 s
            // burst window even after the hover ends.
            _soundLife += (lTarget - _soundLife) * 0.16f;
        }

        private void SoundAnimOn(bool burst = false)
        {
            if (_soundBtn == null || _soundBtn.IsDisposed) return;
            // The burst window lasts 0.9 s, the same span DrawSoundButton divides by to get the
            // ring's progress.
            if (burst) _soundBurstUntil = _soundClock.Elapsed.TotalSeconds + 0.9;
            if (_soundTick == null)
            {
                // The timer is created once and reused; 33 ms gives about 30 frames per second.
                _soundTick = new System.Windows.Forms.Timer { Interval = 33 };
                _soundTick.Tick += (s, e) =>
                {
                    // If the button has been disposed, the timer stops itself instead of painting.
                    if (_soundBtn == null || _soundBtn.IsDisposed) { _soundTick?.Stop(); return; }
                    StepSoundEase();
                    // 커서가 원 밖에서 흔들려도 클릭 직후의 링이 끊기지 않게 _soundHover 단독으로 끝내지 않는다.
                    bool settling = _soundClock.Elapsed.TotalSeconds < _soundBurstUntil;
                    // Idle means no hover, no burst and the slash within 0.02 of its target;
                    // _soundLife does not take part in this test.
                    bool idle = !_soundHover && !settling
                        && (_soundOn ? _soundSlash <= 0.02f : _soundSlash >= 0.98f);
                    // One last repaint draws the settled state before the timer stops.
                    if (idle) { _soundTick.Stop(); _soundBtn.Invalidate(); return; }
                    _soundBtn.Invalidate();
                };
            }
            // The timer is started only when stopped, so repeated hovers don't restart it.
            if (!_soundTick.Enabled) _soundTick.Start();
            _soundBtn.Invalidate();
        }

        private void DrawSoundButton(Graphics g, Size sz)
        {
            // The drawing uses the shorter side, and below 4 px nothing is drawn.
            float side = Math.Min(sz.Width, sz.Height);
            if (side < 4f) return;
            // Coordinates are designed for a 38 px circle, so a 57 px button gives b = 1.5 and
            // every offset grows by that factor.
            float b = side / 38f;   // 크기 배율
            float t = SoundT;
            // The 0.6 px inset keeps the outline pen inside the control.
            var rect = new RectangleF(0.6f, 0.6f, side - 1.2f, side - 1.2f);
            float cx = rect.X + rect.Width / 2f, cy = rect.Y + rect.Height / 2f;

            Color fill = _soundOn
                ? (_soundHover ? Color.FromArgb(36, 68, 130) : Color.FromArgb(26, 50, 100))
                : (_soundHover ? Color.FromArgb(28, 44, 86) : Color.FromArgb(18, 30, 66));
            if (_soundOn && _soundLife > 0.02f)
            {
                // 로그인 버튼이 숨쉬는 것처럼, 켜짐이 살아있을 때 따뜻한 후광이 숨쉰다.
                float breathe = 0.5f + 0.5f * MathF.Sin(t * 3.2f);
                int glowA = (int)(80 * _soundLife * (0.45f + 0.55f * breathe));
                float gr = rect.Width * (0.6f + 0.09f * breathe);
                   using var gp = new System.Drawing.Drawing2D.GraphicsPath();
                gp.AddEllipse(cx - gr, cy - gr, gr * 2f, gr * 2f);
                using var pg = new PathGradientBrush(gp)
                {
                    CenterColor = Color.FromArgb(glowA, 150, 205, 255),
                    SurroundColors = new[] { Color.FromArgb(0, 150, 205, 255) },
                };
                g.FillEllipse(pg, cx - gr, cy - gr, gr * 2f, gr * 2f);
            }
            // The solid fill is painted over the glow, so the glow shows only beyond the circle's
            // edge.
            using (var p = new SolidBrush(fill)) g.FillEllipse(p, rect);

            // 요소 전환 선택안 C — 클릭한 바로 그 순간 원이 밖으로 퍼지며 사라지는 링 파동
            double remain = _soundBurstUntil - _soundClock.Elapsed.TotalSeconds;
            if (remain > 0)
            {
                // Progress runs from 0 to 1 across the burst. With 0.45 s left, p = 0.5: the ring
                // radius is 1.4 times the half-width, alpha is 85 and the pen is 1.4b wide.
                float p = 1f - (float)(remain / 0.9);                    // 진행도
                float br = rect.Width / 2f * (1f + 0.8f * p);            // 밖으로 퍼진다
                int ba = (int)(170 * (1f - p));
                if (ba > 0)
                    using (var bp = new Pen(Color.FromArgb(ba, _soundOn ? Color.White : Color.FromArgb(255, 160, 140)), Math.Max(1f, 2f * b * (1f - p * 0.6f))))
                        g.DrawEllipse(bp, cx - br, cy - br, br * 2f, br * 2f);
            }
            // The outline is brighter while hovered.
            using (var p = new Pen(_soundHover ? Color.FromArgb(205, 255, 255, 255) : Color.FromArgb(70, 255, 255, 255), Math.Max(1f, 1.2f * b)))
                g.DrawEllipse(p, rect);

            // 스피커 본체 — 둥근 모서리는 AddArc 로 잇는다.
            Color icon = _soundOn ? Color.White : Color.FromArgb(150, 165, 200);
            // The speaker sits 1.4b left of the centre, leaving room for the wave arcs on the
            // right.
            float scx = cx - 1.4f * b, scy = cy;
            using (var sp = new System.Drawing.Drawing2D.GraphicsPath())
            using (var ib = new SolidBrush(icon))
            {
                // The path runs from a rounded box on the left, along the cone's top edge to a
                // rounded tip, down the cone's mouth, back along the bottom edge, and closes
                // through the box's lower rounded corner.
                float bw = 4.2f * b, bh = 7f * b;
                var bodyRect = new RectangleF(scx - 10f * b, scy - bh / 2f, bw, bh);
                float rr = 1.6f * b;
                sp.AddArc(bodyRect.X, bodyRect.Y, rr * 2f, rr * 2f, 180f, 90f);
                sp.AddLine(bodyRect.Right, bodyRect.Y, bodyRect.Right, bodyRect.Y);
                sp.AddLine(bodyRect.Right, bodyRect.Y, scx + 0.2f * b, scy - 8.2f * b);
                sp.AddArc(scx - 1.4f * b, scy - 8.6f * b, 3.2f * b, 3.2f * b, -100f, 100f);
                sp.AddLine(scx + 1f * b, scy - 7.6f * b, scx + 1f * b, scy + 7.6f * b);
                sp.AddArc(scx - 1.4f * b, scy + 5.4f * b, 3.2f * b, 3.2f * b, 0f, 100f);
                sp.AddLine(scx + 0.2f * b, scy + 8.2f * b, bodyRect.Right, bodyRect.Bottom);
                sp.AddArc(bodyRect.X, bodyRect.Bottom - rr * 2f, rr * 2f, rr * 2f, 90f, 90f);
                sp.CloseFigure();
                g.FillPath(ib, sp);
            }

            // Three fixed arcs of radius 10.4b, 15.2b and 20b fade outward (alpha 255, 150, 80);
            // each spans 112° centred on the horizontal and is placed 4.2b right of the speaker
            // centre.
            if (_soundOn)
            {
                // 음성 파형 — 입모양에서 퍼지는 둥근 호 세 장, 겉쪽은 더 흐리다.
                float[] far = { 10.4f, 15.2f, 20.0f };
                int[] fa = { 255, 150, 80 };
                for (int i = 0; i < 3; i++)
                {
                    using var pen = new Pen(Color.FromArgb(fa[i], icon), 1.7f * b)
                    { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                    float r = far[i] * b;
                    g.DrawArc(pen, scx + 4.2f * b - r / 2f, scy - r / 2f, r, r, -56f, 112f);
                }
                if (_soundLife > 0.03f)
                {
                    // 가장 안쪽 호가 바깥으로 흘러나갔다가 사라진다 — 말하는 느낌은 호버를 떼도 잠깐 이어진다.
                    float ph = (t * 0.9f) % 1f;
                    float r = (10.4f + 11f * ph) * b;
                    int a = (int)(190 * _soundLife * (1f - ph) * (1f - ph));
                    if (a > 4)
                    {
                        using var pen = new Pen(Color.FromArgb(a, icon), 1.6f * b)
                        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                        g.DrawArc(pen, scx + 4.2f * b - r / 2f, scy - r / 2f, r, r, -54f, 108f);
                    }
                }
            }
            else
            {
                // 소리 끔 — 빗금이 그어지고, 스피커는 어둡게 그린다.
                float a = Math.Max(0.1f, _soundSlash);
                float ox = scx + 1.2f * b, oy = scy - 3.6f * b;          // 빗금의 뿌리점
                float len = 7.2f * b;
                float mid = ox + len / 2f;
                float mid2 = oy + len / 2f;
                using var halo = new Pen(Color.FromArgb(110, 8, 14, 32), 4.2f * b) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                using var ink = new Pen(Color.FromArgb(255, 150, 128), 2.2f * b) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                // The wide dark halo is drawn first and the coloured ink over it. Each pass draws
                // both diagonals of a square with half-side k around (mid, mid2).
                foreach (var pen in new[] { halo, ink })
                {
                    float k = len / 2f * a;
                    g.DrawLine(pen, mid - k, mid2 - k, mid + k, mid2 + k);
                    g.DrawLine(pen, mid + k, mid2 - k, mid - k, mid2 + k);
                }
            }
        }

        // 우측 닫기/구분선 그룹과 같은 기준선 — 원의 세로 가운데를 카드 중앙보다 살짝 아래로 내린다.
        private void LayoutSoundToggle(Control card)
        {
            // Layout is skipped until the button, the card and a header with width exist.
            if (_soundBtn == null || _soundBtn.IsDisposed) return;
            if (card == null || card.IsDisposed) return;
            if (pnlHeader == null || pnlHeader.IsDisposed || pnlHeader.ClientSize.Width <= 0) return;
            int d = SoundBtnDiameter;
            if (_soundBtn.Width != d) _soundBtn.Size = new Size(d, d);
            // The circle sits Px(14) left of the card but at least Px(6) from the header's left
            // edge, vertically centred on the card and then lowered by Px(9).
            _soundBtn.Location = new Point(Math.Max(Px(6), card.Left - Px(14) - d), card.Top + (card.Height - d) / 2 + Px(9));
            _soundBtn.BringToFront();
            _soundBtn.Invalidate();
            // 브랜드 한 줄이 원 왼쪽에서 끊어지게 그린다.
            if (_brandPanel != null && !_brandPanel.IsDisposed)
            {
                // The brand text may run to 10 px left of the circle. The panel repaints only when
                // this limit changes, not on every layout.
                int limit = Math.Max(0, _soundBtn.Left - Px(10) - _brandPanel.Left);
                if (limit != _brandInkLimit)
                {
                    _brandInkLimit = limit;
                    _brandPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Squared distances are compared, so no square root is needed. For 38×38, the point (2,2)
        /// gives 17² + 17² = 578 &gt; 19² = 361, so it is outside.
        /// </summary>
        private static bool InsideCircle(Point p, Size sz)
        {
            float r = Math.Min(sz.Width, sz.Height) / 2f;
            float dx = p.X - sz.Width / 2f, dy = p.Y - sz.Height / 2f;
            return dx * dx + dy * dy <= r * r;
        }
        private static bool ReadSoundSetting()
        {
            // Any failure to read the setting counts as sound on.
            try { return new Dalvavel.Core.Services.AppSettingsService().GetGreetingVoice(); }
            catch { return true; }
        }
        // 환경설정/방해금지 대화상자 등에서 바뀐 값을 버튼에 바로 반영한다(폴링 없음 — 창 활성화 때).
        private void RefreshSoundState()
        {
            // An unchanged value returns at once. A change updates the tooltip and plays the ring
            // burst.
            bool cur = ReadSoundSetting();
            if (cur == _soundOn) return;
            _soundOn = cur;
            UpdateSoundTip();
            SoundAnimOn(burst: true);
        }
        private void UpdateSoundTip()
        {
            if (_soundBtn == null || _soundBtn.IsDisposed || _soundTip == null) return;
            _soundTip.SetToolTip(_soundBtn, _soundOn
                ? "소리를 끌까요?\n인사말·업그레이드·종료 안내가 조용해집니다."
                : "소리를 켤까요?\n로그인 인사말과 안내 음성이 다시 나옵니다.");
        }
        /// <summary>
        /// Local state flips first, so the button shows the new state even if saving throws. The
        /// click happens while hovered, so the running timer eases the slash toward its new target.
        /// </summary>
        private void ToggleSoundFromHeader()
        {
            _soundOn = !_soundOn;
            try { new Dalvavel.Core.Services.AppSettingsService().SetGreetingVoice(_soundOn); } catch { }
            UpdateSoundTip();
            _soundBtn?.Invalidate();
            AppendLog(_soundOn
                ? "[소리] 음성 안내를 켰습니다. (로그인 인사말·업그레이드·종료 안내)"
                : "[소리] 음성 안내를 껐습니다. 환경설정에서도 바꿀 수 있습니다.");
        }
    }
}
