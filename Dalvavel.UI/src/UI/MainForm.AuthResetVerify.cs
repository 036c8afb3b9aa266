/*
 * Runs the code-verification steps behind the reset, find-ID and find-password overlays. Each
 * overlay card gets a verify block from AddVerifyBox; its send button checks the address format,
 * runs the card's own pre-check against the server, then sends a fresh six-digit code by mail or
 * text and stores it in the block. Typing in the block re-checks the code live, and the submit
 * handlers call RequireVerified or RequireEmailVerified before doing the server action. Server
 * rejections come back as a ResetVerify value that ShowResetVerifyNotice turns into a notice and,
 * for a wrong field, a cleared and focused box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
	// 초기화 패널 오늘 남은 횟수 표시.
	private void SetResetQuotaText(string text, Color color)
		{
			// The label is centred from its own Width after the new text is set, so a longer or
			// shorter message stays centred in its parent.
			_rsQuotaLabel.Text = text;
			_rsQuotaLabel.ForeColor = color;
			Control parent = _rsQuotaLabel.Parent;
			if (parent != null)
			{
				_rsQuotaLabel.Left = (parent.Width - _rsQuotaLabel.Width) / 2;
			}
		}

	// 인증초기화 탭 전용 자가검증: 아이디·대표자·비밀번호·사업자번호·이메일을 등록값과 대조한다.
	// ① 등록된 이메일과 다름: 가입 이메일을 다시 입력 요청
	// ② 이메일 미등록: 관리자에게 문의
	// ③ 등록값과 다름: 해당 항목 초기화 후 다시 입력 요청
	private async Task<bool> VerifyResetInfoAsync(string target)
		{
			// Runs as the send button's pre-check, so no code is sent unless these local checks
			// and the server match pass; target is the address typed in the verify block.
			if (_rsId.Text.Trim() == "")
			{
				UiStyle.ShowNotice(this, "⚠️", "인증 초기화", "위의 아이디를 먼저 입력하세요.", Color.FromArgb(235, 150, 30));
				return false;
			}
			// Admin accounts skip the president, password and business-number requirement, so this
			// lookup must come before the empty-field check.
			bool isAdmin = await _dbService.IsAdminAccountAsync(_rsId.Text);
			if (!isAdmin && (_rsPresident.Text.Trim() == "" || _rsPw.Text == "" || _rsBizNo.Text.Trim() == ""))
			{
				UiStyle.ShowNotice(this, "⚠️", "인증 초기화", "위의 아이디 · 대표자 · 비밀번호 · 사업자번호를 먼저 입력하세요.", Color.FromArgb(235, 150, 30));
				return false;
			}
			// 관리자 계정은 이메일로만 대조하므로 휴대폰 수단이면 이메일로 바꾸라고 안내한다.
			bool bySms = _rsVerify.Channel == FormMailService.CodeChannel.Sms;
			if (isAdmin && bySms)
			{
				UiStyle.ShowNotice(this, "✉️", "인증 초기화", "관리자 계정은 등록된 이메일로만 초기화할 수 있습니다.\n인증 방법을 [이메일] 로 바꿔 주세요.", Color.FromArgb(235, 150, 30));
				return false;
			}
			// The public IP goes to the server along with the typed values, which is how
			// DeviceLimit and the store-location results can be decided there.
			string ip = await _machineIdentity.GetPublicIpAsync();
			DatabaseService.ResetVerify verify = await _dbService.VerifyPcResetInfoAsync(_rsId.Text, _rsPresident.Text, _rsPw.Text, _rsBizNo.Text, target, bySms, ip);
			if (verify != DatabaseService.ResetVerify.Ok)
			{
				ShowResetVerifyNotice(verify);
				return false;
			}
			// The quota refresh is started and not waited for; the null argument differs from
			// SubmitResetAsync, which passes the captured ID.
			UpdateResetQuotaAsync(null);
			AppendLog("[인증 초기화] 등록된 " + (bySms ? "휴대폰" : "이메일") + "로 인증번호를 보냅니다.");
			return true;
		}

	// 인증초기화 자가검증 거부 — 잘못된 칸을 콕 집어 안내.
	// 기기등록 제한은 빨간 경고창으로 명확히 띄운다.
	private void ShowResetVerifyNotice(DatabaseService.ResetVerify verify)
		{
			// DeviceLimit gets its own red notice and clears nothing; every other value goes
			// through the inner switch.
			switch (verify)
			{
			case DatabaseService.ResetVerify.DeviceLimit:
				UiStyle.ShowNotice(this, "⛔", "인증 초기화", "한 지점에서 한 아이피만 사용이 가능합니다. (초기화 불가)", Color.FromArgb(216, 67, 21));
				break;
			default:
			{
				string msg;
				TextBox focusBox;
				// Mismatch cases only pick a message and a box and fall through to the shared
				// notice below; missing-registration and store-location cases show their own
				// notice and return with all inputs left as they are.
				switch (verify)
				{
				case DatabaseService.ResetVerify.NoAccount:
					msg = "등록되어 있는 아이디가 없습니다. 아이디를 다시 확인해 주세요.\n정보를 모르시거나 달라지셨다면 1:1문의 또는 전화(010-0000-0000) 주세요.";
					focusBox = _rsId;
					break;
				case DatabaseService.ResetVerify.WrongPw:
					msg = "등록되어 있는 비밀번호와 다릅니다. 비밀번호를 다시 입력해 주세요.\n정보를 모르시거나 달라지셨다면 1:1문의 또는 전화(010-0000-0000) 주세요.";
					focusBox = _rsPw;
					break;
				case DatabaseService.ResetVerify.WrongPresident:
					msg = "등록되어 있는 대표자 이름과 다릅니다. 대표자를 다시 입력해 주세요.\n정보를 모르시거나 달라지셨다면 1:1문의 또는 전화(010-0000-0000) 주세요.";
					focusBox = _rsPresident;
					break;
				case DatabaseService.ResetVerify.WrongBizNo:
					msg = "등록되어 있는 사업자번호와 다릅니다. 다시 입력해 주세요.\n(- 없이 숫자만 입력해도 됩니다)\n정보를 모르시거나 달라지셨다면 1:1문의 또는 전화(010-0000-0000) 주세요.";
					focusBox = _rsBizNo;
					break;
				case DatabaseService.ResetVerify.WrongEmail:
					msg = "등록되어 있는 이메일과 다릅니다.\n가입 시 등록한 이메일 주소를 입력해 주세요.\n정보를 모르시거나 달라지셨다면 1:1문의 또는 전화(010-0000-0000) 주세요.";
					focusBox = null;
					break;
				case DatabaseService.ResetVerify.WrongPhone:
					msg = "등록되어 있는 휴대폰 번호와 다릅니다.\n가입 시 등록한 번호로만 인증번호를 받을 수 있습니다.\n정보를 모르시거나 달라지셨다면 1:1문의 또는 전화(010-0000-0000) 주세요.";
					focusBox = null;
					break;
				case DatabaseService.ResetVerify.NoEmailRegistered:
					UiStyle.ShowNotice(this, "📧", "인증 초기화", "등록되어 있는 이메일이 없습니다.\n관리자에게 문의해 이메일을 등록한 뒤 이용하세요. (전화: 010-0000-0000)", Color.FromArgb(216, 67, 21));
					return;
				case DatabaseService.ResetVerify.NoPhoneRegistered:
					UiStyle.ShowNotice(this, "📱", "인증 초기화", "등록되어 있는 휴대폰 번호가 없습니다.\n[이메일]로 받으시거나, 관리자에게 문의해 번호를 등록한 뒤 이용하세요. (전화: 010-0000-0000)", Color.FromArgb(216, 67, 21));
					return;
				case DatabaseService.ResetVerify.OutOfFramLot:
					UiStyle.ShowNotice(this, "📍", "등록된 매장에서만 됩니다", "이 지점은 등록된 매장 인터넷에서만 인증 초기화를 할 수 있습니다.\n\n매장에서 다시 해보시고, 매장이 맞는데도 안 되면\n전화 주세요. (010-0000-0000)", Color.FromArgb(235, 150, 30));
					return;
				case DatabaseService.ResetVerify.BlockedFramLot:
					UiStyle.ShowNotice(this, "🔒", "인증 초기화", "이 지점은 인증 초기화를 관리자가 직접 처리하고 있습니다.\n전화 주시면 바로 도와드리겠습니다. (010-0000-0000)", Color.FromArgb(216, 67, 21));
					return;
				// Limit shows nothing here; SubmitResetAsync handles Limit itself before it would
				// reach this method.
				case DatabaseService.ResetVerify.Limit:
					return;
				default:
					return;
				}
				UiStyle.ShowNotice(this, "⚠️", "등록된 정보와 다릅니다", msg, Color.FromArgb(235, 150, 30));
				// A wrong typed field is emptied and focused for retyping; a wrong email or phone
				// has no box here, so the whole verify block is reset, and a new code must be
				// requested.
				if (focusBox != null)
				{
					focusBox.Clear();
					focusBox.Focus();
				}
				else
				{
					_rsVerify.Reset();
				}
				break;
			}
			}
		}

	// 인증초기화 탭: 화면 입력값을 서버 함수에 넘겨 검증 → 초기화. 검증 실패 즉시 차단.
	private async Task SubmitResetAsync(Button btn)
		{
			// The same checks as the pre-check run again because submit can be pressed on its own,
			// for example after the fields were edited since the code was sent.
			if (_rsId.Text.Trim() == "")
			{
				UiStyle.ShowNotice(this, "⚠️", "인증 초기화", "아이디를 입력하세요.", Color.FromArgb(235, 150, 30));
				return;
			}
			bool isAdmin = await _dbService.IsAdminAccountAsync(_rsId.Text);
			if (!isAdmin && (_rsPresident.Text.Trim() == "" || _rsPw.Text == "" || _rsBizNo.Text.Trim() == ""))
			{
				UiStyle.ShowNotice(this, "⚠️", "인증 초기화", "아이디 · 대표자 · 비밀번호 · 사업자번호를 모두 입력하세요.", Color.FromArgb(235, 150, 30));
				return;
			}
			if (!_rsVerify.RequireVerified(this, "인증 초기화"))
			{
				return;
			}
			// Disabling the button blocks a second request while the first is in flight; finally
			// re-enables it even when the call throws.
			btn.Enabled = false;
			// The ID is captured before the await because the Ok branch clears the panel inputs,
			// and the quota refresh after the switch still needs it.
			string resetId = _rsId.Text.Trim();
			try
			{
				DatabaseService.ResetVerify verify = await _dbService.RequestPcResetAsync(_rsId.Text, _rsPresident.Text, _rsPw.Text, _rsBizNo.Text, isAdmin);
				switch (verify)
				{
				case DatabaseService.ResetVerify.Ok:
					UiStyle.ShowNotice(this, "✅", "인증 초기화 완료", "인증이 초기화되었습니다.\n새 PC에서 로그인하시면 그 PC가 자동으로 등록됩니다.", UiStyle.Success);
					// The log line reads the ID box before ClearResetPanelInputs empties it.
					AppendLog("[인증 초기화] '" + _rsId.Text.Trim() + "' 인증 초기화 완료.");
					ClearResetPanelInputs();
					ShowOverlay(null);
					break;
				case DatabaseService.ResetVerify.Limit:
					UiStyle.ShowNotice(this, "⛔", "인증 초기화", "인증초기화 횟수를 초과하였습니다.\n관리자에게 문의 바랍니다. (전화: 010-0000-0000)", Color.FromArgb(216, 67, 21));
					AppendLog("[인증 초기화] '" + _rsId.Text.Trim() + "' 하루 초기화 횟수(3회) 초과.");
					break;
				default:
					ShowResetVerifyNotice(verify);
					break;
				}
				UpdateResetQuotaAsync(resetId);
			}
			catch (Exception ex)
			{
				UiStyle.ShowNotice(this, "❗", "오류", "처리 중 오류가 발생했습니다.\n" + ex.Message, Color.FromArgb(216, 67, 21));
			}
			finally
			{
				btn.Enabled = true;
			}
		}

	// 계정 찾기/초기화 카드 아래에 이메일 인증 블록을 붙인다.
	private EmailVerifyBlock AddVerifyBox(Panel card, int x, int y, int w, Func<Task<bool>> preCheckAsync = null)
		{
			EmailVerifyBlock verifyBox = new EmailVerifyBlock();
			Panel panelVerify = new Panel();
			// All positions here are unscaled design units passed through Sc. With w = 402: pillX
			// = 388, sendX = 292, emailW = 292 - 8 - 14 = 270, so the address box ends 8 units
			// before the 96-wide send button.
			panelVerify.Location = new Point(Sc(x), Sc(y));
			panelVerify.Size = new Size(Sc(w), Sc(VerifyBoxHeight));
			panelVerify.BackColor = VerifyBoxFill;
			panelVerify.Parent = card;
			panelVerify.Paint += delegate(object s, PaintEventArgs e)
			{
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				using GraphicsPath path = UiStyle.RoundedRect(new Rectangle(0, 0, panelVerify.Width - 1, panelVerify.Height - 1), Sc(12));
				using Pen pen = new Pen(VerifyBoxEdge);
				e.Graphics.DrawPath(pen, path);
			};
			SetRoundedCardRegion(panelVerify);
			int pillX = w - 14;
			int sendX = pillX - 96;
			int emailX = 14;
			int emailW = sendX - 8 - emailX;
			Label head = new Label
			{
				Text = "📧 이메일 인증  -  인증번호를 받은 뒤 입력해야 진행됩니다",
				Location = new Point(Sc(14), Sc(12)),
				AutoSize = true,
				Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
				ForeColor = Color.FromArgb(30, 86, 160),
				BackColor = VerifyBoxFill,
				Parent = panelVerify
			};
			int rowY = 40;
			int rowY2 = 72;
			verifyBox.Email = CardBox(panelVerify, emailX, rowY, emailW, password: false);
			// The button sits 3 units above the row so its 28-unit height lines up with the text
			// box.
			Button btnSend = CardButton(panelVerify, "인증 요청", sendX, rowY - 3, 96, 28, BtnBlue, 8.5f);
			btnSend.Click += async delegate
			{
				await SendBlockCodeAsync(btnSend, verifyBox, preCheckAsync);
			};
			verifyBox.Code = CardBox(panelVerify, emailX, rowY2, emailW, password: false);
			verifyBox.Code.PlaceholderText = "받은 인증번호 6자리";
			ApplyChannelHints(verifyBox);
			// The match indicator takes the send button's column on the second row, directly under
			// it.
			verifyBox.State = new Label
			{
				Text = "",
				AutoSize = false,
				TextAlign = ContentAlignment.MiddleCenter,
				Location = new Point(Sc(sendX), Sc(rowY2 - 3)),
				Size = new Size(Sc(96), Sc(28)),
				Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
				BackColor = VerifyBoxFill,
				Parent = panelVerify
			};
			// Either box changing re-evaluates the indicator, so editing the address after a send
			// also refreshes it.
			verifyBox.Code.TextChanged += delegate
			{
				UpdateBlockCodeState(verifyBox);
			};
			verifyBox.Email.TextChanged += delegate
			{
				UpdateBlockCodeState(verifyBox);
			};
			// Labels are repainted with the block's fill so they blend into the rounded panel
			// instead of showing the default background.
			foreach (Control item in panelVerify.Controls)
			{
				if (item is Label)
				{
					item.BackColor = VerifyBoxFill;
				}
			}
			UiStyle.RoundifyFields(panelVerify, UiStyle.FieldFill);
			verifyBox.MailInput = new EmailInput(new Font("맑은 고딕", 9f), UiStyle.FieldFill);
			verifyBox.MailInput.Parent = panelVerify;
			// MailInput is placed over the same row as the Email box; while the channel is Email
			// each edit copies its Address into the Email box, so the text read for sending
			// follows the composed address.
			verifyBox.MailInput.PlaceRow(Sc(emailX), Sc(rowY), Sc(emailW));
			verifyBox.MailInput.ValueBox.TextChanged += delegate
			{
				if (verifyBox.Channel == FormMailService.CodeChannel.Email && verifyBox.Email != null && !verifyBox.Email.IsDisposed && verifyBox.MailInput != null)
				{
					verifyBox.Email.Text = verifyBox.MailInput.Address;
				}
			};
			verifyBox.ApplyChannelVisibility();
			// Called without waiting: the picker appears later, and only if SMS turns out to be
			// available.
			AddChannelPickerAsync(panelVerify, verifyBox, head, 8, pillX);
			return verifyBox;
		}

	// 이메일/휴대폰 전환 배지 — IsSmsAvailableAsync가 true일 때만 만든다.
	// 미사용(false)이면 메일만 쓰므로 칩 자리를 남기지 않는다.
	private async void AddChannelPickerAsync(Control card, EmailVerifyBlock blk, Label head, int y, int pillX)
		{
			// Returns if the card was disposed while waiting, so no pills are added to a closed
			// panel.
			if (!(await _formMailService.IsSmsAvailableAsync()) || card.IsDisposed)
			{
				return;
			}
			// With pillX = 388: x = 326 and w = 260, so the mail pill sits 66 units left of the
			// phone pill; w is used as a position here.
			int x = pillX - 62;
			int w = x - 4 - 62;
			Color pillOff = Color.FromArgb(246, 249, 253);
			Button btnMail = MakePill("✉ 이메일", w);
			Button btnSms = MakePill("📱 휴대폰", x);
			btnMail.Click += (object s, EventArgs e) => Select(FormMailService.CodeChannel.Email);
			btnSms.Click += (object s, EventArgs e) => Select(FormMailService.CodeChannel.Sms);
			// This calls the local function below, not Control.Refresh, and paints the initial
			// highlight.
			Refresh();
			void Refresh()
			{
				MakePillActive(btnMail, blk.Channel == FormMailService.CodeChannel.Email, pillOff);
				MakePillActive(btnSms, blk.Channel == FormMailService.CodeChannel.Sms, pillOff);
			}
			void Select(FormMailService.CodeChannel ch)
			{
				// Switching channel also resets the block, so a code sent to the other channel can
				// no longer pass.
				blk.Channel = ch;
				ApplyChannelHints(blk);
				blk.ApplyChannelVisibility();
				ResetBlock(blk);
				Refresh();
			}
		}

	// 수단별 안내 문구.
	private static void ApplyChannelHints(EmailVerifyBlock blk)
	{
		bool sms = blk.Channel == FormMailService.CodeChannel.Sms;
		if (blk.Email != null && !blk.Email.IsDisposed)
		{
			// The same box takes either an email or a phone number, so only its hint changes with
			// the channel; the Phone box always hints a number.
			blk.Email.PlaceholderText = sms ? "010-1234-5678" : "example@mail.example";
		}
		if (blk.Phone != null && !blk.Phone.IsDisposed)
		{
			blk.Phone.PlaceholderText = "010-1234-5678";
		}
	}

	// 인증요청 버튼: 주소를 확인해 6자리 코드를 생성·발송한다.
	// 입력 형식을 먼저 확인해 틀리면 발송하지 않는다.
	private async Task SendBlockCodeAsync(Button btn, EmailVerifyBlock blk, Func<Task<bool>> preCheckAsync = null)
		{
			bool sms = blk.Channel == FormMailService.CodeChannel.Sms;
			string title = (sms ? "휴대폰 인증" : "이메일 인증");
			string icon = (sms ? "📱" : "📧");
			string target = blk.TargetBox.Text.Trim();
			if (sms)
			{
				// Only digits are kept, so "010-1234-5678" becomes "01012345678": it starts with
				// 01 and has 11 digits, which passes the 10 to 11 range.
				string digits = new string(target.Where(char.IsDigit).ToArray());
				if (!digits.StartsWith("01") || digits.Length < 10 || digits.Length > 11)
				{
					UiStyle.ShowNotice(this, icon, title, "올바른 휴대폰 번호를 입력하세요. (예: 010-1234-5678)", Color.FromArgb(235, 150, 30));
					return;
				}
			}
			else if (target.Length < 5 || !target.Contains('@') || !target.Contains('.'))
			{
				UiStyle.ShowNotice(this, icon, title, "올바른 이메일 주소를 입력하세요.", Color.FromArgb(235, 150, 30));
				return;
			}
			// The upper bound is exclusive, so the code is always 100000 to 999999, which is
			// exactly six digits.
			string code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString();
			btn.Enabled = false;
			string oldText = btn.Text;
			btn.Text = "확인 중...";
			try
			{
				// The pre-check runs with the button showing the checking text; returning here
				// still runs finally, which restores the button, but skips the indicator update
				// after it.
				if (preCheckAsync != null && !(await preCheckAsync()))
				{
					return;
				}
				btn.Text = "발송 중...";
				bool sent = (sms ? (await _formMailService.SendVerifyCodeSmsAsync(target, code, blk.Purpose)) : (await _formMailService.SendVerifyCodeMailAsync(target, code, blk.Purpose)));
				// 발송 전수 로그 — 발송 실패 제보가 들어올 때 근거. 결과를 기다리지 않는다.
				_dbService.LogVerifyAsync(_loginAccount?.Id, target, sms ? "sms" : "email", blk.Purpose.ToString().ToLowerInvariant(), sent ? "sent" : "failed");
				if (sent)
				{
					// Code, target and a ten-minute local-time expiry are stored only on success;
					// IsValid later compares against these.
					blk.SentCode = code;
					blk.SentEmail = target;
					blk.Expire = DateTime.Now.AddMinutes(10.0);
					UiStyle.ShowNotice(this, icon, title, sms ? "인증번호를 문자로 보냈습니다.\n받은 6자리 번호를 입력하세요.\n(유효시간 10분)" : "인증번호를 보냈습니다.\n메일함(스팸함 포함)에서 6자리 번호를 확인해 입력하세요.\n(유효시간 10분)", Color.FromArgb(0, 112, 192));
				}
				else
				{
					UiStyle.ShowNotice(this, "❗", title, "인증번호 발송에 실패했습니다.\n잠시 후 다시 시도하거나 관리자에게 문의하세요. (전화: 010-0000-0000)", Color.FromArgb(216, 67, 21));
				}
			}
			finally
			{
				btn.Enabled = true;
				btn.Text = oldText;
			}
			UpdateBlockCodeState(blk);
		}

	// 입력한 코드가 맞는지 실시간 표시
	private void UpdateBlockCodeState(EmailVerifyBlock blk)
		{
			// With no code sent, or an empty code box, the indicator stays blank instead of
			// showing a mismatch.
			if (blk.SentCode == null || blk.Code.Text.Trim().Length == 0)
			{
				blk.State.Text = "";
			}
			else
			{
				bool ok = blk.IsValid();
				blk.State.Text = (ok ? "✔ 확인됨" : "✖ 불일치");
				blk.State.ForeColor = (ok ? UiStyle.Success : Color.FromArgb(216, 67, 21));
				// 인증성공 전수 로그(1회) — 번호는 원문 그대로, 수단(email/sms)·용도만 기록.
				if (ok && !blk.LoggedVerified)
				{
					blk.LoggedVerified = true;
					_dbService.LogVerifyAsync(_loginAccount?.Id, blk.SentEmail ?? "", blk.Channel == FormMailService.CodeChannel.Sms ? "sms" : "email", blk.Purpose.ToString().ToLowerInvariant(), "verified");
				}
			}
		}

	// 저장 전 검사: 인증이 끝나지 않았거나 유효시간이 지났으면 안내하고 false를 돌려준다.
	private bool RequireEmailVerified(EmailVerifyBlock blk, string title)
	{
		if (blk.IsValid())
		{
			return true;
		}
		bool sms = blk.Channel == FormMailService.CodeChannel.Sms;
		// A block that never had a code sent asks the user to start verification; otherwise the
		// code is wrong or older than ten minutes.
		UiStyle.ShowNotice(
			this,
			sms ? "📱" : "📧",
			title,
			blk.SentCode == null
				? (sms ? "휴대폰 인증을 먼저 진행하세요.\n번호를 넣고 [인증 요청]을 눌러 문자로 받은 6자리를 입력하면 됩니다." : "이메일 인증을 먼저 진행하세요.\n주소를 넣고 [인증 요청]을 눌러 메일로 받은 6자리를 입력하면 됩니다.")
				: "인증번호가 맞지 않거나 유효시간(10분)이 지났습니다.\n[인증 요청]을 눌러 다시 받아 주세요.",
			Color.FromArgb(235, 150, 30));
		return false;
	}

	// ================= 아이디 찾기 / 비밀번호 찾기 =================
	private void ShowFindPanel()
		{
			// The panel is built and registered once, then reused on later opens, so its boxes
			// keep their text until ClearFindPanelInputs runs.
			if (_pnlFind == null)
			{
				_pnlFind = BuildFindPanel();
				RegisterOverlay(_pnlFind);
			}
			ShowOverlay(_pnlFind);
		}

	// 두 카드 모두 이메일 인증 블록을 붙인다(계정에 등록된 이메일·전화번호만 인정)
	// 아이디 찾기는 대표자·전화번호, 비밀번호 찾기는 아이디 입력 칸이 필요
	private Panel BuildFindPanel()
		{
			Panel pnlModal = MakeOverlayPanel();
			Panel host = BuildOverlayShell(pnlModal, null, 910);
			Panel card1 = MakeCardOn(host, 0, 0, 450, 336);
			CardTitle(card1, "🔑 아이디 찾기");
			Label descId = new Label
			{
				Text = "등록한 대표자·전화번호로 본인 확인 후 알려드립니다",
				Location = new Point(Sc(24), Sc(48)),
				AutoSize = true,
				Font = new Font("맑은 고딕", 8.5f),
				ForeColor = Color.FromArgb(90, 90, 90),
				BackColor = NoticeCardFill,
				Parent = card1
			};
			int fieldOffset = 90;
			int rfX = 24 + fieldOffset;
			// rfX = 114 and width 312 end at 426, the same right edge as the verify block at 24 +
			// 402.
			int rfW = 312;
			int rfY = FirstRowTop;
			CardLabel(card1, "대 표 자", 24, rfY);
			_fiPresident = CardBox(card1, rfX, rfY, rfW, password: false);
			rfY += 44;
			CardLabel(card1, "전화번호", 24, rfY);
			_fiPhone = CardBox(card1, rfX, rfY, rfW, password: false);
			// The find-ID card's pre-check is VerifyFindIdInfoAsync, so a code is sent only after
			// a matching branch is found.
			_fiVerify = AddVerifyBox(card1, 24, VerifyBoxTop, 402, VerifyFindIdInfoAsync);
			Button btnS1 = CardButton(card1, "🔍 아이디 찾기", 155, 294, 150, 34, BtnBlue, 9f);
			btnS1.Click += async delegate
			{
				await SubmitFindIdAsync(btnS1);
			};

			// The two 450-wide cards are 10 units apart inside the 910-wide shell.
			Panel card2 = MakeCardOn(host, 460, 0, 450, 336);
			Panel artBand = MakeArtBand(host);
			void LayoutCards()
			{
				int scaledBottom = Sc(384);
				// Cards are centred vertically and never go above the top: with Sc at scale 1 and
				// a 500-high host, top = (500 - 384) / 2 = 58.
				int top = Math.Max(Sc(0), (host.Height - scaledBottom) / 2);
				card1.Location = new Point(Sc(0), top);
				card2.Location = new Point(Sc(460), top);
			}
			host.Resize += delegate
			{
				LayoutCards();
			};
			LayoutCards();
			CardTitle(card2, "🔒 비밀번호 찾기");
			Label descPw = new Label
			{
				Text = "등록한 아이디로 본인 확인 후 임시 비밀번호를 보내드립니다",
				Location = new Point(Sc(24), Sc(48)),
				AutoSize = true,
				Font = new Font("맑은 고딕", 8.5f),
				ForeColor = Color.FromArgb(90, 90, 90),
				BackColor = NoticeCardFill,
				Parent = card2
			};
			void InvalidateArt()
			{
				// The host's client area is converted into the form's client coordinates, or the
				// host's own when it has no form yet.
				RectangleF bounds = (host.FindForm() ?? (Control)host).RectangleToClient(host.RectangleToScreen(new Rectangle(0, 0, host.ClientSize.Width, host.ClientSize.Height)));
				// The redraw area is grown by 26 units left and right and 38 units above and below
				// the host.
				artBand.Invalidate(Rectangle.Round(new RectangleF(bounds.X - (float)Sc(26), bounds.Y - (float)Sc(38), (float)Sc(26) + bounds.Width + (float)Sc(26), (float)Sc(38) + bounds.Height + (float)Sc(38))));
			}
			host.Resize += delegate
			{
				InvalidateArt();
			};
			InvalidateArt();
			int num = FirstRowTop;
			CardLabel(card2, "아 이 디", 24, num);
			_fpId = CardBox(card2, 24 + fieldOffset, num, 312, password: false);
			new Label
			{
				Text = "※ 아이디가 기억나지 않으면 왼쪽 [아이디 찾기]를 먼저 이용하세요",
				Location = new Point(Sc(24), Sc(num + 46)),
				AutoSize = true,
				Font = new Font("맑은 고딕", 8.5f),
				ForeColor = Color.FromArgb(130, 145, 168),
				BackColor = NoticeCardFill,
				Parent = card2
			};
			_fpVerify = AddVerifyBox(card2, 24, VerifyBoxTop, 402, VerifyFindPwInfoAsync);
			Button btnS2 = CardButton(card2, "🔍 임시 비밀번호 받기", 145, 294, 170, 34, BtnBlue, 9f);
			btnS2.Click += async delegate
			{
				await SubmitFindPwAsync(btnS2);
			};
			UiStyle.RoundifyFields(card1, UiStyle.FieldFill);
			UiStyle.RoundifyFields(card2, UiStyle.FieldFill);
			return pnlModal;
		}

	// 아이디 찾기/비밀번호 찾기 패널의 입력칸을 비운다(닫을 때 다음 방문자에게 남지 않도록).
	private void ClearFindPanelInputs()
		{
			// The fields exist only after the panel is built, so clearing is skipped before the
			// first open.
			if (_pnlFind != null)
			{
				_fiPresident.Clear();
				_fiPhone.Clear();
				_fpId.Clear();
				_fiVerify.Clear();
				_fpVerify.Clear();
			}
		}

	// 아이디 찾기 탭의 자가검증: 전화번호·대표자와 인증 주소가 모두 맞는 지점이 있어야 인증번호를 보낸다.
	private async Task<bool> VerifyFindIdInfoAsync()
		{
			if (_fiPhone.Text.Trim() == "" || _fiPresident.Text.Trim() == "")
			{
				UiStyle.ShowNotice(this, "⚠️", "아이디 찾기", "위의 전화번호와 대표자를 먼저 입력하세요.", Color.FromArgb(235, 150, 30));
				return false;
			}
			// The server lookup must return at least one branch before a code is sent.
			if ((await FindOwnBranchIdsAsync()).Count == 0)
			{
				UiStyle.ShowNotice(this, "⚠️", "등록된 정보와 다릅니다", "입력한 전화번호·대표자·인증 주소와 일치하는 지점이 없습니다.\n다시 확인해 주세요.", Color.FromArgb(235, 150, 30));
				return false;
			}
			return true;
		}
}
