#nullable enable
using System.Drawing;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    private async Task SubmitFindIdAsync(Button btn)
    {
        if (_fiPhone.Text.Trim() == "" || _fiPresident.Text.Trim() == "")
        {
            UiStyle.ShowNotice(this, "⚠️", "아이디 찾기", "가입 시 등록한 전화번호와 대표자를 입력하셔야 합니다.", Color.FromArgb(235, 150, 0));
            return;
        }
        if (!RequireEmailVerified(_fiVerify, "아이디 찾기")) return;   // ⑭빈곳 후속: 본인확인 필수
        // 컨트롤 캡처는 버튼 비활성화(await 전)에 끝낸다 (CA1508: await 이후 항상 실행되는 코드 금지)
        btn.Enabled = false;
        try
        {
            var ids = await FindOwnBranchIdsAsync();
            if (ids.Count == 0)
            {
                UiStyle.ShowNotice(this, "⚠️", "아이디 찾기",
                    "가입 시 등록한 사항과 다릅니다.\n아이디/비밀번호는 전화(010-0000-0000) 또는 1:1문의로 문의 바랍니다.", Color.FromArgb(235, 150, 0));
                return;
            }
            string picked;
            if (ids.Count == 1)
            {
                picked = ids[0];
                UiStyle.ShowNotice(this, "🔑", "아이디 찾기",
                    $"{_fiPresident.Text.Trim()}님의 아이디는 '{picked}' 입니다.\n비밀번호도 찾으시려면 오른쪽 칸에 아이디를 채워 두었습니다.", UiStyle.Success);
            }
            else
            {
                // CA1508 회피: 다이얼로그를 ShowIdChoiceDialog 로 추출 (다이얼로그 취소도 정상 흐름 — 안내 알림 없이 종료)
                var choice = ShowIdChoiceDialog(ids);
                if (choice is null) return;
                picked = choice;
            }
            _fiPhone.Clear(); _fiPresident.Clear(); _fiVerify.Clear();
            _fpId.Text = picked;
            _fpVerify.Email.Focus();
        }
        catch (Exception ex) { UiStyle.ShowNotice(this, "❗", "오류", $"처리 중 오류가 발생했습니다.\n{ex.Message}", Color.FromArgb(216, 67, 21)); }
        finally { btn.Enabled = true; }
    }

    // 동일정보 아이디 선택 다이얼로그 (레이아웃 → 제목/설명 Label → 목록·버튼 → Controls 등록 → ShowDialog → DialogResult 반환)
    private string? ShowIdChoiceDialog(List<string> ids)
    {
        using var dlg = UiStyle.MakeCardDialog(new Size(Sc(400), Sc(330)));
        dlg.Controls.Add(new Label { Text = "🔑 아이디 선택", Font = new Font("맑은 고딕", 12, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, Location = new Point(Sc(24), Sc(20)), AutoSize = true, BackColor = Color.White });
        dlg.Controls.Add(new Label
        {
            Text = $"같은 정보로 등록된 아이디가 {ids.Count}개 있습니다.\n비밀번호 찾기에 사용할 아이디를 선택하세요.",
            Font = new Font("맑은 고딕", 9), ForeColor = Color.FromArgb(110, 120, 135),
            Location = new Point(Sc(24), Sc(52)), AutoSize = true, BackColor = Color.White
        });
        var lst = new ListBox
        {
            Location = new Point(Sc(24), Sc(96)), Size = new Size(Sc(352), Sc(150)),
            Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.FixedSingle,
            ItemHeight = Sc(24)
        };
        foreach (var id in ids) lst.Items.Add(id);
        lst.SelectedIndex = 0;
        dlg.Controls.Add(lst);

        string? selected = null;
        var btnOk = UiStyle.MakeCardButton("✔ 선택", new Point(Sc(87), Sc(262)), new Size(Sc(110), Sc(40)), UiStyle.Accent);
        btnOk.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        btnOk.Click += (_, _) => { if (lst.SelectedItem is null) return; selected = (string)lst.SelectedItem!; dlg.DialogResult = DialogResult.OK; };
        dlg.Controls.Add(btnOk);
        lst.DoubleClick += (_, _) => btnOk.PerformClick();

        var btnCancel = UiStyle.MakeCardButton("✖ 취소", new Point(Sc(213), Sc(262)), new Size(Sc(100), Sc(40)), Color.FromArgb(120, 128, 140));
        btnCancel.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        btnCancel.Click += (_, _) => dlg.DialogResult = DialogResult.Cancel;
        dlg.Controls.Add(btnCancel);
        dlg.CancelButton = btnCancel;

        dlg.ShowDialog(this);
        return dlg.DialogResult == DialogResult.OK ? selected : null;
    }

    // 전화번호·대표자가 맞는 아이디 가운데 인증 칸의 이메일(문자면 휴대폰)이 등록된 것과 같은 아이디만.
    private async Task<List<string>> FindOwnBranchIdsAsync()
    {
        bool bySms = _fiVerify.Channel == FormMailService.CodeChannel.Sms;
        var own = new List<string>();
        foreach (var id in await _dbService.FindBranchIdsAsync(_fiPhone.Text, _fiPresident.Text))
            if (bySms ? await _dbService.BranchPhoneMatchesAsync(id, _fiVerify.Email.Text)
                      : await _dbService.BranchEmailMatchesAsync(id, _fiVerify.Email.Text))
                own.Add(id);
        return own;
    }

    private async Task<bool> VerifyFindPwInfoAsync()
    {
        if (_fpId.Text.Trim() == "")
        {
            UiStyle.ShowNotice(this, "⚠️", "비밀번호 찾기", "위의 아이디를 먼저 입력하세요.", Color.FromArgb(235, 150, 0));
            return false;
        }
        // 본인확인: ⑩ 선택(이메일/문자)과 일치하는 정보인지 (아이디는 비식별 — 임시비번 발급 유도 위험 차단)
        bool bySms = _fpVerify.Channel == FormMailService.CodeChannel.Sms;
        var addr = _fpVerify.Email.Text;
        bool ok = bySms
            ? await _dbService.BranchPhoneMatchesAsync(_fpId.Text, addr)
            : await _dbService.BranchEmailMatchesAsync(_fpId.Text, addr);
        if (!ok)
        {
            string what = bySms ? "휴대폰 번호" : "이메일", josa = bySms ? "가" : "이";
            UiStyle.ShowNotice(this, "⚠️", "등록된 정보와 다릅니다",
                $"아이디와 {what}{josa} 가입 시 등록한 것과 다릅니다.\n다시 확인해 주세요.\n\n{(bySms ? "다른 번호로 바꾸셨다면 [이메일] 로 받으실 수 있습니다.\n" : "")}{what}{josa} 바뀌었다면 전화(010-0000-0000) 또는 1:1문의로 문의 바랍니다.", Color.FromArgb(235, 150, 0));
            return false;
        }
        return true;
    }

    private async Task SubmitFindPwAsync(Button btn)
    {
        if (_fpId.Text.Trim() == "")
        {
            UiStyle.ShowNotice(this, "⚠️", "비밀번호 찾기", "아이디를 입력하셔야 합니다.", Color.FromArgb(235, 150, 0));
            return;
        }
        if (!RequireEmailVerified(_fpVerify, "비밀번호 찾기")) return;   // ⑭빈곳 후속: 본인확인 필수
        // 컨트롤 캡처는 버튼 비활성화(await 전)에 끝낸다 (CA1508)
        btn.Enabled = false;
        try
        {
            // 인증한 주소가 지금 칸의 아이디에 등록된 것인지 다시 본다(인증 뒤 아이디를 바꾼 경우).
            if (!await VerifyFindPwInfoAsync()) return;
            var pw = await _dbService.IssueTempPasswordAsync(_fpId.Text);
            if (pw is not null)
            {
                // 정책(14-2): 임시비번 발급 = 본인확인 성공 → 실패로 잠겼던 로그인 잠금 해제
                try { await DatabaseService.UnlockBranchLoginAsync(_fpId.Text.Trim(), "임시 비밀번호 발급"); } catch { }
                UiStyle.ShowNotice(this, "🔒", "임시 비밀번호 발급",
                    $"'{_fpId.Text.Trim()}'님의 임시 비밀번호입니다.\n이 비밀번호로 로그인한 뒤\n[환경설정 → 사용자정보수정]에서 새 비밀번호로 바꿔 주세요.\n\n※ 이전 비밀번호는 더 이상 쓸 수 없습니다.", UiStyle.Success, copyText: pw);
                _fpId.Clear(); _fpVerify.Clear();
            }
            else
                UiStyle.ShowNotice(this, "⚠️", "비밀번호 찾기", "임시 비밀번호 발급에 실패했습니다.\n전화(010-0000-0000) 또는 1:1문의로 문의 바랍니다.", Color.FromArgb(235, 150, 0));
        }
        catch (Exception ex) { UiStyle.ShowNotice(this, "❗", "오류", $"처리 중 오류가 발생했습니다.\n{ex.Message}", Color.FromArgb(216, 67, 21)); }
        finally { btn.Enabled = true; }
    }

    // ---------- 1:1 문의 (창 + 요청사항) — 메뉴 탭으로 열고, 이미 열린 탭이 있으면 그 탭을 다시 보여줌 ----------
    private async Task ShowQnaWindowAsync()
    {
        if (_menuTabs.TryGetValue("qna", out var cachedQna) && !cachedQna.IsDisposed)
        {
            OpenMenuTab("qna", () => cachedQna, true);
            return;
        }
        string name = "", cell = "", phone = "", email = "";
        if (_loginAccount is not null)
        {
            try
            {
                var info = await _dbService.GetBranchContactAsync(_loginAccount.Id);
                name = info.Name; cell = info.Cell; phone = info.Phone; email = info.Email;
            }
            catch (Exception ex) { AppendLog($"[1:1 문의] 지점 정보 조회 실패: {ex.Message}"); }
        }
        OpenMenuTab("qna", () =>
        {
            var f = new QnaForm(_dbService, _formMailService, name, cell, phone, email, AppendLog, _loginAccount?.Id ?? "");
            f.ArtPainter = DrawQnaArt;
            RegisterAnimatedArt(f.ArtSurface); // UI1 ② 새 창에도 행성·우주군 살아 있는 배경
            return f;
        }, false);
    }

    // ⑦⑩⑧ 로그인 후: 홈(영역B) 안에 문의하기를 펼치는 오버레이 패널 — 문의 종류/지점아이디 + 이메일·문자(선택)
    private void ShowQnaPanel()
    {
        if (_pnlQna is null)
        {
            _pnlQna = BuildQnaPanel();
            RegisterOverlay(_pnlQna);
        }
        ShowOverlay(_pnlQna);
    }

    private Panel BuildQnaPanel()
    {
        var panel = MakeOverlayPanel();
        var host = BuildOverlayShell(panel, null, 760);
        var card = MakeCardOn(host, 0, 0, 760, 340);
        // 오버레이 표시 중 창 크기 변경 시 카드를 가운데로 (⑩b)
        host.Resize += (_, _) => { card.Left = (host.ClientSize.Width - card.Width) / 2; card.Top = Math.Max(0, (host.ClientSize.Height - card.Height) / 2); };
        card.Left = (host.ClientSize.Width - card.Width) / 2; card.Top = Math.Max(0, (host.ClientSize.Height - card.Height) / 2);

        CardTitle(card, "💬 1:1 문의 (요청사항)");
        var sub = new Label { Text = "휴대폰 번호를 꼭 남겨주세요. 로그인 전 문의는 답변을 문자·메일로 보내드립니다.", Location = new Point(Sc(24), Sc(48)), AutoSize = true, Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(120, 120, 120), BackColor = NoticeCardFill };
        sub.Parent = card;

        int labelX = 24, fieldX = 144, boxW = 250, rowTop = FirstRowTop, rowH = 36;
        CardLabel(card, "문의 종류", labelX, rowTop);
        _qaKind = new ComboBox { Location = new Point(Sc(fieldX), Sc(rowTop)), Size = new Size(Sc(200), Sc(26)), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 9, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, Parent = card };
        _qaKind.Items.AddRange(["신규신청문의", "프로그램문의", "지도추가요청", "기타문의"]);
        _qaKind.SelectedIndex = 0;
        // ④④ 문의종류 항목이 신청형식이라서 사용자가 나중에 쓰는 해지·정지·이용기간변경은 경로 안내(실제 양식은 로그인 후)
        var kindHint = new Label { Text = "↑ 눌러서 고르세요   ·   해지·정지는 로그인 후 신청하시거나 전화 주세요 (010-0000-0000)", Location = new Point(Sc(fieldX + 210), Sc(rowTop + 5)), AutoSize = true, Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(120, 140, 170), BackColor = NoticeCardFill };
        kindHint.Parent = card;
        rowTop += rowH;
        CardLabel(card, "지점 아이디", labelX, rowTop);
        _qaId = CardBox(card, fieldX, rowTop, boxW, false); _qaId.PlaceholderText = "아시는 경우에만 (비워도 접수됩니다)";
        _qaIdCheck = new Label { Text = "", Location = new Point(Sc(fieldX + boxW + 10), Sc(rowTop + 5)), AutoSize = true, Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(120, 140, 170), BackColor = NoticeCardFill, Parent = card };
        _qaId.Leave += async (_, _) => await CheckQnaIdAsync();
        rowTop += rowH;
        CardLabel(card, "지점/이름", labelX, rowTop);
        _qaBranch = CardBox(card, fieldX, rowTop, boxW, false);
        CardLabel(card, "휴대폰", labelX + 380, rowTop);
        _qaCell = CardBox(card, labelX + 460, rowTop, boxW, false);
        rowTop += rowH;
        CardLabel(card, "사무실전화", labelX, rowTop);
        _qaPhone = CardBox(card, fieldX, rowTop, boxW, false);
        CardLabel(card, "이메일", labelX + 380, rowTop);
        _qaEmail = new EmailInput(new System.Drawing.Font("맑은 고딕", 9f)) { Location = new Point(Sc(labelX + 460), Sc(rowTop - 3)), Size = new Size(Sc(boxW), Sc(28)), BackColor = NoticeCardFill, Parent = card };
        rowTop += rowH;
        CardLabel(card, "문의내용", labelX, rowTop);
        _qaBody = new TextBox { Location = new Point(Sc(fieldX), Sc(rowTop)), Size = new Size(Sc(620), Sc(110)), Font = new Font("맑은 고딕", 9), BorderStyle = BorderStyle.FixedSingle, Multiline = true, ScrollBars = ScrollBars.Vertical, Parent = card };
        var btnSend = CardButton(card, "📨 요청사항 보내기", 564, 288, 170, 36, BtnBlue, 9f);
        btnSend.Click += async (_, _) => await SubmitQnaAsync(btnSend);
        _qaBody.BackColor = UiStyle.FieldFill; // ④ 접힘 상자(크림 배경) 안에서 '내용' 입력칸이 일반 칸(흰색/회색)으로 보이던 것 → 상자 색으로
        var qaBodyHost = UiStyle.RoundCard(_qaBody, 10, 4, UiStyle.FieldFill); // ⑨⑪ 내용도 다른 칸과 같은 둥근 네모(④④: 상자 배경과 같은 색)
        card.Controls.Add(qaBodyHost);
        UiStyle.RoundifyFields(card, UiStyle.FieldFill); // ⑩: 문자 입력칸 모서리 둥글게 (아이디·지점 등) — 내용 칸은 위에서 감싸 두어 건너뛴다

        // 크림 배경 안 둥근 입력칸 둘레 상처(어두운 빈 네모) — rectangle 컨트롤이 RoundifyFields로 새로 생겨서 카드에 글로우 등록 (UI1 ③)
        card.Resize += (_, _) => { if (card.IsHandleCreated) card.Invalidate(true); };
        ApplyCardFieldGlow(card);

        return panel;
    }

    // 답변 안내 메일 전송 (이메일이 있을 때만, 실패는 무시)
    private async Task SendAutoAnswerAsync(string email, string text)
    {
        try { if (email.Length > 0) await _formMailService.SendNoticeMailAsync(email, "하늘지도 신규 가입 안내", text); }
        catch (Exception) { }
    }

    private async Task CheckQnaIdAsync()
    {
        var accId = _qaId.Text.Trim();
        if (accId.Length == 0) { _qaIdCheck.Text = ""; return; }
        try
        {
            var info = await _dbService.GetBranchContactAsync(accId);
            var name = info.Name; var cell = info.Cell; var phone = info.Phone; var email = info.Email;
            if (name.Length == 0)
            {
                _qaIdCheck.Text = "확인되지 않는 아이디입니다 (그대로 접수됩니다)";
                _qaIdCheck.ForeColor = Color.FromArgb(200, 120, 20);
                return;
            }
            _qaIdCheck.Text = "✓ " + name;
            _qaIdCheck.ForeColor = Color.FromArgb(40, 140, 80);
            // ⑭ 지점/이름·휴대폰·사무실전화·이메일 자동 채움 (비어 있는 칸만 채움 — 사용자가 이미 쓴 건 보존)
            if (_qaBranch.Text.Trim().Length == 0) _qaBranch.Text = name;
            if (_qaCell.Text.Trim().Length == 0) _qaCell.Text = cell;
            if (_qaPhone.Text.Trim().Length == 0) _qaPhone.Text = phone;
            if (_qaEmail.Address.Trim().Length == 0) _qaEmail.Address = email;
        }
        catch { _qaIdCheck.Text = ""; }
    }

    // 홈↔세팅 전환 때 문의 입력 초기화 (오버레이 여부와 무관하게 — ④⑥ 문의종류→내용 잔상)
    private void ClearQnaPanelInputs()
    {
        if (_pnlQna is null) return; // 한 번도 안 열었으면 정리할 것 없음
        _qaBranch.Clear(); _qaCell.Clear(); _qaPhone.Clear(); _qaBody.Clear();
        _qaEmail.Address = "";
        _qaId.Clear();
        _qaIdCheck.Text = "";
    }

    private async Task SubmitQnaAsync(Button btn)
    {
        if (_qaCell.Text.Trim() == "")
        {
            UiStyle.ShowNotice(this, "⚠️", "1:1 문의", "휴대폰 번호는 필수 입력입니다.", Color.FromArgb(235, 150, 0));
            return;
        }
        if (_qaBody.Text.Trim() == "")
        {
            UiStyle.ShowNotice(this, "⚠️", "1:1 문의", "문의 내용을 자세히 입력해 주셔야 처리가 됩니다.", Color.FromArgb(235, 150, 0));
            return;
        }
        // 컨트롤 캡처는 버튼 비활성화(await 전)에 끝낸다 (CA1508)
        btn.Enabled = false;
        try
        {
            var kind = _qaKind.SelectedItem?.ToString() ?? "기타문의";
            var auto = AdminMiscService.AutoAnswerFor(kind);
            await _dbService.InsertQnaAsync(_qaBranch.Text, _qaCell.Text, _qaPhone.Text, _qaEmail.Address, _qaBody.Text, _qaId.Text.Trim(), kind, auto);
            // ⑩⑫②c 문의 즉시 관리자에게 문자 알림 (메일은 아래에서 별도로 전송)
            _formMailService.SendQnaAdminSmsAsync(_qaBranch.Text.Trim(), _qaCell.Text.Trim(), $"[로그인전·{kind}] {_qaBody.Text}");
            // 담당 딜러 조회 → DB 기록 + 메일 제목 [담당딜러]
            var dealer = await _dbService.GetDealerEmailForBranchAsync(_qaId.Text.Trim());
            bool mailOk = await _formMailService.SendQnaMailAsync(_qaBranch.Text.Trim(), _qaCell.Text.Trim(), _qaPhone.Text.Trim(), _qaEmail.Address.Trim(), _qaBody.Text, dealer);
            // 답변 자동 안내 전송은 관리자 → "문의·지점 관리 > 🔧 1:1 문의 답변메일"에서 버튼으로 (자동으로 보내지 않음)
            UiStyle.ShowNotice(this, "✅", "접수 완료", "관리자에게 요청사항을 보냈습니다.\n최대한 빠르게 처리하겠습니다.", UiStyle.Success);
            AppendLog(mailOk ? "[1:1 문의] 요청사항이 접수되고 관리자 메일로 전송되었습니다." : "[1:1 문의] 요청사항이 접수되었습니다. (메일 알림은 실패 - DB 접수는 완료)");
            _qaBranch.Clear(); _qaCell.Clear(); _qaPhone.Clear(); _qaBody.Clear(); _qaEmail.Address = "";
            _qaId.Clear(); _qaIdCheck.Text = "";
            ShowOverlay(null); // ⑨ 전송 성공 → 문의 창닫기 (다이얼로그 대신)
        }
        catch (Exception ex) { UiStyle.ShowNotice(this, "❗", "오류", $"전송 중 오류가 발생했습니다.\n{ex.Message}", Color.FromArgb(216, 67, 21)); }
        finally { btn.Enabled = true; }
    }

    // 로그인 전 헤더 레이아웃 — 신청 버튼·제목은 본문 왼쪽 / 서비스 버튼은 본문 오른쪽 끝부터 / 로그인 카드 오른쪽
    // 본문 가로폭 = 창 폭의 PreLoginLeftRatio 지점부터 PreLoginRightRatio 지점까지.
    // 오른쪽 로그인 카드 위치는 불변.
    private void ArrangePreLoginBar()
    {
        int total = ClientSize.Width;
        if (total <= 0) return;

        int left = (int)(total * PreLoginLeftRatio), right = (int)(total * PreLoginRightRatio);

        // 신청 버튼·제목 — 본문 왼쪽 끝에 정렬
        // 제목 경로가 알림 표시 중 null/이미 폐기된 경우 가드
        if (btnSvcApply is not null && !btnSvcApply.IsDisposed) btnSvcApply.Left = left;
        var title = lblServiceTitle;
        if (title is not null && !title.IsDisposed)
        {
            title.Left = left;
            var sub = lblServiceSub;
            if (sub is not null && !sub.IsDisposed)
            {
                sub.Left = title.Right + Px(14);
                sub.Top = title.Top + (title.Height - sub.Height) / 2;
            }
        }

        // 서비스 버튼 — 본문 오른쪽 끝에서부터 일정 간격으로 정렬
        int gap = Px(12);
        int pos = right;
        // 버튼 위치 — null·폐기 가드
        foreach (var b in new[] { btnSvcAsk, btnSvcFindIdPw, btnSvcIpReset, btnSvcRemote })
            if (b is not null && !b.IsDisposed) { pos -= b.Width; b.Left = pos; pos -= gap; }

        // 오른쪽 로그인 카드 (불변)
        var card = _loginCard;
        var hdr = pnlHeader;
        if (card is not null && !card.IsDisposed && hdr is not null && !hdr.IsDisposed)
        {
            card.Left = right - card.Width;
            card.Top = (pnlHeader!.ClientSize.Height - card.Height) / 2;
        }
    }

    // 하단 메뉴바 레이아웃 — 본문 위쪽 여백을 맞추고, 바 높이를 버튼 높이에 맞춘 뒤 버튼을 세로가운데로 놓는다.
    private void ArrangeBottomBar()
    {
        if (pnlBottomBar is null || pnlBottomBar.IsDisposed) return;
        var gap = Px(12);

        // 본문 위쪽 여백을 간격만큼 유지
        if (pnlContent is not null && !pnlContent.IsDisposed && pnlContent.Padding.Top != gap)
            pnlContent.Padding = new Padding(0, gap, 0, 0);

        // 버튼 높이를 바꾸면 하단바가 버튼보다 낮아 잘리던 회귀 방지 — 바 높이를 버튼 높이에 맞추고, 버튼은 안에서 항상 세로가운데로 (UI1 ③)
        // 버튼 크기가 바뀌면 다시 정렬되도록 버튼 SizeChanged 구독(1회)
        if (!_bottomBarAutoFitHooked)
        {
            _bottomBarAutoFitHooked = true;
            foreach (var c in pnlBottomBar.Controls)
                if (c is Button b) b.SizeChanged += (_, _) => ArrangeBottomBar();
        }
        int desired = Px(54); // 버튼이 없을 때 바 높이 fallback
        int btnH = 0;
        foreach (var c in pnlBottomBar.Controls)
            if (c is Button b) btnH = Math.Max(btnH, b.Height);
        if (btnH > 0) desired = Math.Max(desired, btnH + Px(12));
        if (pnlBottomBar.Height != desired) pnlBottomBar.Height = desired;

        int innerH = pnlBottomBar.ClientSize.Height;
        if (innerH <= 0) return;
        foreach (var c in pnlBottomBar.Controls)
            if (c is Button b && b.Height < innerH) b.Top = (innerH - b.Height) / 2; // 바가 버튼보다 높을 때도 항상 세로가운데 (UI1 ③)
        AlignBodyEdges();
    }

    private void AlignBodyEdges()
    {
    }

    // ⑭그림(큰그림) — 지도빠른실행 + 자동반영 중 단계표시줄. 자동반영이 도는 내내 지금 어느 단계인지 한눈에 보이는 가로줄.
    // 5단계: 메인 서버와 연결 → 계정 확인 → 최신 지도 확인 → 지도 적용 → 완료. 현재/완료 단계는 글씨가 커지고 초록빛, 번호원도 커지고 빛남.
    private void BuildProgressSteps()
    {
        if (_stepStrip is not null) return;
        var strip = new Panel { BackColor = Color.Transparent, Parent = pnlSearchArea };
        EnableDoubleBuffer(strip);
        strip.Paint += (_, e) => DrawProgressSteps(e.Graphics, strip.ClientSize);
        _stepStrip = strip;
        strip.BringToFront();
    }

    // 로그창(txtLog) 자리 = 단계표시줄 자리. 로그 말풍선(_logOverlay)도 같은 자리. 표시는 로그인된 동안만.
    private void PlaceProgressSteps(Rectangle logArea)
    {
        BuildProgressSteps();
        if (_stepStrip is null) return;
        _stepStrip.Bounds = logArea;
        _stepStrip.Visible = !txtLog.Visible && IsLoggedIn;
        _stepStrip.Invalidate();
    }
}
