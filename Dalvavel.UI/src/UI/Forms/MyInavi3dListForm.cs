/*
 * Shows a modal card dialog listing the 아이나비3D devices registered under a shop name, with a filter
 * box and buttons to register, copy, install, edit or delete entries. ShowFor builds the dialog
 * and wires every button. Once the dialog is shown, LoadAsync fills the static _all, and Fill
 * narrows _all into _shown by the filter text and rebuilds the grid. Clicking a row or the install
 * button opens a pick card whose chosen action goes to copy, install, edit or delete. Each
 * successful insert, update or delete reloads the list, and each such action is logged as a branch
 * event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms
{
    /// <summary>내가 등록한 아이나비3D 목록 — 흰 카드 화면.</summary>
    internal static class MyInavi3dListForm
    {
        /// <summary>
        /// Both lists are static and shared across openings. _shown always holds exactly the rows
        /// the grid shows, and each grid row carries its own entry in its Tag.
        /// </summary>
        private static List<Inavi3dOwned> _all = new();
        private static List<Inavi3dOwned> _shown = new();

        /// <summary>
        /// Blocks until the list dialog closes. The local functions declared after ShowDialog are
        /// still in scope for the handlers above, because C# hoists local functions.
        /// </summary>
        internal static void ShowFor(IWin32Window owner, string shopName,
            Action<string> log = null,
            Func<Inavi3dOwned, Task<bool>> install = null,
            Func<string> cardUid = null,
            string shopPhone = "",
            string branchId = "")
        {
            // 목록에서 한 일은 지점 이름으로 남긴다.
            var who = (branchId.Length > 0 ? branchId : shopName);
            // The logging task is discarded, not awaited, so a slow or failing log call never
            // delays or breaks the list action that triggered it.
            void Nta(string target, string detail, bool ok)
            { _ = new BranchEventService().LogAsync("inavi3d_list", who, target, detail, ok); }

            // 폭은 띄우는(owner) 화면의 DPI를 따른다.
            int dpi = (owner as Control)?.CurrentDpi ?? 96;
            // Scales a 96-DPI length to the owner's DPI. For example, at 144 DPI, Ist(960) = 960 *
            // 144 / 96 = 1440. With no Control owner, the DPI is 96 and lengths stay unchanged.
            int Ist(int v) => (int)(v * dpi / 96f);

            // Both static lists are reset on each opening, so entries from a previous dialog never
            // appear before LoadAsync runs.
            _all = new List<Inavi3dOwned>();
            _shown = new List<Inavi3dOwned>();

            using var dlg = UiStyle.MakeCardDialog(new Size(Ist(960), Ist(640)));
            int y = UiStyle.AddCardBand(dlg, "🔑", "내가 등록한 아이나비3D", UiStyle.Accent);
            int m = Ist(26);                       // 가장자리

            var info = new Label
            {
                Text = "불러오는 중입니다...",    // 필터 칸은 이 줄의 오른쪽에 놓인다
                Font = new Font("맑은 고딕", 9.5f), ForeColor = UiStyle.SoftText,
                Location = new Point(m, y + Ist(18)), AutoSize = true,
                BackColor = Color.White
            };
            dlg.Controls.Add(info);

            // 목록 위의 필터 칸 — 기기 · 인증번호 · 계정으로 거른다.
            var find = new TextBox
            {
                Font = new Font("맑은 고딕", 10f), BorderStyle = BorderStyle.None,
                PlaceholderText = "기기 · 인증번호 · 계정으로 찾기"
            };
            // Right-aligns the filter box: its left edge is the client width minus the margin
            // minus its own 280-unit width.
            var findCase = UiStyle.RoundField(find,
                new Point(dlg.ClientSize.Width - m - Ist(280), y + Ist(10)),
                new Size(Ist(280), Ist(34)));
            dlg.Controls.Add(findCase);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("맑은 고딕", 9.5f)
            };
            UiStyle.StyleGrid(grid, Ist(34));
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            grid.Columns.Add("name", "기기");
            grid.Columns.Add("ver", "카드 열쇠 (Device.uid)");
            grid.Columns.Add("serial", "제품 인증번호");
            grid.Columns.Add("id", "계정");
            grid.Columns.Add("when", "등록일");
            grid.Columns["name"].FillWeight = 140;
            grid.Columns["ver"].FillWeight = 105;
            grid.Columns["serial"].FillWeight = 100;
            grid.Columns["id"].FillWeight = 75;
            grid.Columns["when"].FillWeight = 55;

            // The grid panel's height leaves Ist(126) below the band for the footer line and the
            // button row.
            var cardList = new Panel
            {
                Location = new Point(m, y + Ist(52)),
                Size = new Size(dlg.ClientSize.Width - m * 2, dlg.ClientSize.Height - y - Ist(126)),
                BackColor = Color.White, Padding = new Padding(0)
            };
            cardList.Controls.Add(grid);
            dlg.Controls.Add(cardList);

            // ---- 아래 단추 줄 — 등록 · 복사 · 설치 · 수정 · 삭제, 오른쪽 끝에 닫기
            int a1 = Ist(40), gap = Ist(10), rw = Ist(124);
            // The button row sits one button height plus Ist(20) above the bottom edge, and the
            // footer line is drawn Ist(14) above it.
            int a1row = dlg.ClientSize.Height - a1 - Ist(20);
            var foot = new Panel
            {
                Location = new Point(m, a1row - Ist(14)),
                Size = new Size(dlg.ClientSize.Width - m * 2, 1),
                BackColor = Color.FromArgb(236, 240, 247)
            };
            dlg.Controls.Add(foot);

            // 카드가 이미 열려 있으면 다시 열지 않는다.
            bool cardOpen = false;

            // Header clicks have RowIndex -1 and are ignored. Only real rows open the pick card.
            grid.CellClick += async (_, e) =>
            {
                if (e.RowIndex >= 0) await OpenCardAsync();
            };

            var btnNew = UiStyle.MakeCardButton("새 제품 등록",
                new Point(m, a1row), new Size(rw, a1), UiStyle.Accent);
            btnNew.Click += async (_, _) =>
            {
                // 기억해 둔 계정을 채워서 보여 준다.
                var settings = new AppSettingsService();
                var s = settings.Load();
                // Pre-fills the new-product form with the card key from cardUid (or "" when no
                // cardUid was given) and the remembered account. A null result means the user
                // cancelled, and nothing is saved or inserted.
                var r = Inavi3dNewForm.ShowFor(dlg, shopName, cardUid?.Invoke() ?? "",
                    s.Inavi3dRegSavedId ?? "", s.Inavi3dRegSavedPw ?? "");
                if (r == null) return;
                // '계정 기억하기'를 골랐으면 다음번에 채운다. 저장하지 못해도
                // 등록은 막지 않되 자국을 남긴다.
                try
                {
                    // Without 'remember', both saved values become "", so an account saved earlier
                    // is cleared. Settings are written only when a value actually changes.
                    string rid = r.Remember ? r.Id : "", rpw = r.Remember ? r.Pw : "";
                    if (s.Inavi3dRegSavedId != rid || s.Inavi3dRegSavedPw != rpw)
                    { s.Inavi3dRegSavedId = rid; s.Inavi3dRegSavedPw = rpw; settings.Save(s); }
                }
                catch (Exception e0) { log?.Invoke($"[내 3D 목록] 계정 기억하기를 저장하지 못했습니다: {e0.Message}"); }
                // The insert is attempted even if saving settings failed. On failure the status
                // text blames either an existing key or an unreachable server, since the result is
                // only a bool.
                bool ok0 = await new DatabaseService().InsertInavi3dDeviceAsync(
                    r.UidLine, r.Code, r.Id, r.Pw, shopName, shopPhone, log, r.Serial);
                info.Text = ok0
                    ? $"ralderex 서버에 넣었습니다 — {r.Code} · {r.UidLine}"
                    : "넣지 못했습니다 - 이미 등록된 열쇠이거나 서버에 닿지 못했습니다.";
                // The event target is the uid line with ".ver" appended. The detail notes whether
                // the insert succeeded and whether a serial was given.
                Nta($"{r.UidLine}.ver",
                    $"새 제품 등록 · {r.Code}" + (ok0 ? " · 넣음" : " · 못 넣음(이미 있음·서버)") + (r.Serial.Length > 0 ? " · 시리얼 있음" : " · 시리얼 없음"), ok0);
                // The list reloads only on success, so a failed insert leaves the grid as it was.
                if (ok0) await LoadAsync(dlg, grid, info, shopName, find, log);
            };
            dlg.Controls.Add(btnNew);

            int x = m + rw + gap;
            var btnCopy = UiStyle.MakeSoftButton("인증번호 복사",
                new Point(x, a1row), new Size(Ist(150), a1));
            btnCopy.Click += (_, _) =>
            {
                var cur = CurrentRow();
                if (cur == null) { info.Text = "먼저 목록에서 한 줄을 골라 주세요."; return; }
                CopyTo(cur.Value);
            };
            dlg.Controls.Add(btnCopy);
            x += Ist(150) + gap;
            var btnInstall = UiStyle.MakeCardButton("선택 모델 설치",
                new Point(x, a1row), new Size(Ist(150), a1), UiStyle.Accent);
            // A hidden install button does not advance x. For example, at 96 DPI, edit then starts
            // at 320 instead of 480, taking the install button's slot.
            btnInstall.Visible = install != null;   // 설치를 부를 곳이 없으면 숨긴다.
            btnInstall.Click += async (_, _) => await OpenCardAsync();
            dlg.Controls.Add(btnInstall);
            x = (install != null ? x + Ist(150) + gap : x);

            var btnEdit = UiStyle.MakeSoftButton("수 정",
                new Point(x, a1row), new Size(rw, a1));
            btnEdit.Click += async (_, _) =>
            {
                var cur = CurrentRow();
                if (cur == null) { info.Text = "먼저 목록에서 고칠 줄을 골라 주세요."; return; }
                await EditAsync(cur.Value);
            };
            dlg.Controls.Add(btnEdit);
            var btnDelete = UiStyle.MakeSoftButton("삭 제",
                new Point(x + rw + gap, a1row), new Size(rw, a1));
            btnDelete.Click += async (_, _) =>
            {
                var cur = CurrentRow();
                if (cur == null) { info.Text = "먼저 목록에서 지울 줄을 골라 주세요."; return; }
                await DeleteAsync(cur.Value);
            };
            dlg.Controls.Add(btnDelete);

            int cw = Ist(150);
            var btnClose = UiStyle.MakeCardButton("닫 기", new Point(dlg.ClientSize.Width - cw - m, a1row),
                new Size(cw, a1), UiStyle.Accent);
            btnClose.Click += (_, _) => dlg.Close();
            dlg.Controls.Add(btnClose);
            // Esc triggers the close button.
            dlg.CancelButton = btnClose;

            // Each keystroke refilters the already-loaded _all in memory without going back to the
            // server.
            find.TextChanged += (_, _) => Fill(grid, info, shopName, find.Text);
            // Loading starts after the dialog is visible, so the "불러오는 중" text shows while the
            // server call runs.
            dlg.Shown += async (_, _) => await LoadAsync(dlg, grid, info, shopName, find, log);

            ButtonTelemetry.HookAll(dlg, "내3D목록");

            dlg.ShowDialog(owner);

            // 지금 골라 둔 줄 — 없으면 null
            Inavi3dOwned? CurrentRow()
            {
                // Each row holds its entry in Tag, so a sorted grid still gives the row's own
                // entry.
                return grid.CurrentRow?.Tag is Inavi3dOwned t ? t : null;
            }

            // Leaves a status message when the row has no serial. A clipboard failure is
            // swallowed, and the status text then stays unchanged.
            void CopyTo(Inavi3dOwned r)
            {
                if (r.Serial.Length == 0)
                {
                    info.Text = "그 줄에는 인증번호가 적혀 있지 않습니다.";
                    return;
                }
                try
                {
                    Clipboard.SetText(r.Serial);
                    info.Text = "복사했습니다 — " + r.Serial;
                }
                catch { }
            }

            // ---- 카드 ----
            // 고른 줄의 모델명·인증번호를 적은 설치 확인 카드를 연다.
            async Task OpenCardAsync()
            {
                // cardOpen stays true through the awaited install, edit or delete, so a second row
                // click or install press during those awaits opens no second card.
                if (cardOpen) return;
                var cur = CurrentRow();
                if (cur == null) { info.Text = "먼저 목록에서 기기를 골라 주세요."; return; }
                log?.Invoke($"[내 3D 목록] 기기 카드 - {ShortName(cur.Value.Model)}");
                cardOpen = true;
                try
                {
                    var picked = ShowPickCard(dlg, cur.Value, install != null);
                    switch (picked)
                    {
                        case PickAction.Install:
                            // The list closes only when the install callback reports true and the
                            // dialog still exists. On false, the list stays open.
                            if (install != null && await install(cur.Value) && !dlg.IsDisposed)
                                dlg.Close();   // 설치가 이어지면 목록 창을 닫는다
                            return;
                        case PickAction.Copy:
                            CopyTo(cur.Value);
                            return;
                        case PickAction.Edit:
                            await EditAsync(cur.Value);
                            return;
                        case PickAction.Delete:
                            await DeleteAsync(cur.Value);
                            return;
                        default:
                            return;
                    }
                }
                finally { cardOpen = false; }
            }

            // 수정/삭제 줄을 잡는다
            async Task EditAsync(Inavi3dOwned r)
            {
                // The edit form returns false on cancel. The update is keyed by MemoryVer and
                // shopName, and n is the count the service reports, treated as success when above
                // zero.
                if (!Inavi3dEditForm.ShowFor(dlg, ShortName(r.Model), r.MemoryVer, r.Serial, r.RegId,
                        out var offer, out var oaId, out var pw))
                    return;
                int n = await new DatabaseService()
                    .UpdateInavi3dDeviceAsync(r.MemoryVer, shopName, offer, oaId, pw, log);
                info.Text = n > 0 ? $"고쳤습니다 — {ShortName(r.Model)}"
                                  : "고치지 못했습니다. 본사로 연락해 주세요.";
                // An empty pw means the password was left unchanged, so the log detail mentions a
                // password change only when one was entered.
                Nta(r.MemoryVer, "수정" + (pw.Length > 0 ? " · 비밀번호 바꿈" : ""), n > 0);
                if (n > 0) await LoadAsync(dlg, grid, info, shopName, find, log);
            }

            async Task DeleteAsync(Inavi3dOwned r)
            {
                string name = ShortName(r.Model);
                string nl = Environment.NewLine;
                // Nothing is deleted unless the user confirms. Choosing '그만두기' or closing the
                // confirm box returns false.
                if (!UiStyle.ShowConfirm(dlg, "⚠  ralderex 서버에서 지웁니다", UiStyle.Warning,
                        name + nl + r.MemoryVer + nl + nl +
                        "이 기기를 ralderex 서버에서 지웁니다." + nl +
                        "아이나비 쪽 등록은 그대로 있습니다 — 지우는 것은 ralderex 목록뿐입니다." + nl + nl +
                        "지우면 그 카드는 다시 '등록 안 된 기기' 로 잡히고," + nl +
                        "그 자리에서 다시 등록하실 수 있습니다.",
                        "지웁니다", UiStyle.Danger, "그만두기"))
                    return;
                // Like the edit, the delete is keyed by MemoryVer and shopName, and only a
                // positive count reloads the list.
                int n = await new DatabaseService()
                    .DeleteInavi3dDeviceAsync(r.MemoryVer, shopName, log, true, "");
                info.Text = n > 0 ? $"지웠습니다 — {name}" : "지우지 못했습니다. 본사로 연락해 주세요.";
                Nta(r.MemoryVer, "삭제", n > 0);
                if (n > 0) await LoadAsync(dlg, grid, info, shopName, find, log);
            }
        }

        // ---- 설치 확인 카드 ----
        // 흰 바탕 카드에 설치 · 복사 · 수정 · 삭제 · 취소 칸을 단다.
        private enum PickAction { None, Install, Copy, Edit, Delete }

        /// <summary>
        /// Each button carries its PickAction as an int, and the dialog's Result is cast back.
        /// Cancel maps to None (0), so every non-action outcome goes to the default branch in
        /// OpenCardAsync.
        /// </summary>
        private static PickAction ShowPickCard(Form owner, Inavi3dOwned r, bool canInstall)
        {
            // If the owner is already gone, no card is shown and None is returned.
            if (UiStyle.OwnerGone(owner)) return PickAction.None;

            using var dlg = new ModernDialog("🚀  설치 확인",
                $"[아이나비3D] {ShortName(r.Model)}\n" +
                $"인증번호  {(r.Serial.Length > 0 ? r.Serial : "(없음)")}     계정  {r.RegId}\n\n" +
                "이 기기로 설치할까요?", UiStyle.Accent, false);
            if (canInstall) dlg.AddButton("설치 시작", ModernDialog.Kind.Primary,
                (int)PickAction.Install);
            dlg.AddButton("인증번호 복사", ModernDialog.Kind.Ghost, (int)PickAction.Copy);
            dlg.AddButton("수 정", ModernDialog.Kind.Ghost, (int)PickAction.Edit);
            dlg.AddButton("삭 제", ModernDialog.Kind.Danger, (int)PickAction.Delete);
            dlg.AddButton("취  소", ModernDialog.Kind.Ghost, (int)PickAction.None);
            // With no install button, Enter is bound to None, so pressing it does nothing instead
            // of triggering an action.
            if (!canInstall) dlg.EnterResult = (int)PickAction.None;   // 설치 칸이 없으면 Enter는 아무것도 하지 않는다
            dlg.ShowDialog(owner);
            return (PickAction)dlg.Result;
        }

        // ---- 설치 확인 카드 — 패널로 그린 판 ----
        private static PickAction ShowPickCardClassic(Form owner, Inavi3dOwned r, bool canInstall)
        {
            // 폭은 owner 화면의 DPI를 따른다.
            int dpi = owner.CurrentDpi;
            int Ist(int v) => (int)(v * dpi / 96f);

            using var dlg = UiStyle.MakeCardDialog(new Size(Ist(700), Ist(260)));
            PickAction result = PickAction.None;

            var hd = new Label
            {
                Text = "🚀  설치 확인", Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy, Location = new Point(Ist(28), Ist(22)),
                AutoSize = true, BackColor = Color.White
            };
            var info = new Label
            {
                Text = $"[아이나비3D] {ShortName(r.Model)}\n" +
                       $"인증번호  {(r.Serial.Length > 0 ? r.Serial : "(없음)")}     계정  {r.RegId}\n\n" +
                       "이 기기로 설치할까요?",
                Font = new Font("맑은 고딕", 10.5f), ForeColor = Color.FromArgb(50, 55, 65),
                Location = new Point(Ist(30), Ist(60)), AutoSize = true, BackColor = Color.White
            };
            dlg.Controls.Add(hd);
            dlg.Controls.Add(info);

            // 칸들은 한 줄에 놓는다. 설치 칸은 짙은 파랑,
            // 복사 · 수정 · 삭제는 보조 칸.
            int w1 = Ist(160), w2 = Ist(112), h = Ist(48), gap = Ist(8), side = Ist(30);
            // The card is the widest of 700 units, the message width plus margins, or the button
            // row. At 96 DPI the row is 30*2 + 160 + 112*4 + 8*4 = 700, exactly the minimum.
            int cardW = Math.Max(Ist(700), Math.Max(info.PreferredWidth + Ist(64), side * 2 + w1 + w2 * 4 + gap * 4));
            // The height grows with the message, and the button row sits Ist(62) above the bottom
            // edge.
            int cardH = Ist(60) + info.PreferredHeight + Ist(78);
            dlg.ClientSize = new Size(cardW, cardH);

            int x = side, rowY = cardH - Ist(62);
            var btnI = UiStyle.MakeCardButton("✔  예, 설치 시작", new Point(x, rowY), new Size(w1, h), UiStyle.Accent);
            // When installing is unavailable, the install button is disabled here rather than
            // hidden, so the other buttons keep their positions.
            btnI.Enabled = canInstall;              // 설치를 부를 곳이 없으면 칸을 누를 수 없다
            btnI.Click += (_, _) => { result = PickAction.Install; dlg.Close(); };
            dlg.Controls.Add(btnI);
            x += w1 + gap;
            var btnC = UiStyle.MakeSoftButton("인증번호 복사", new Point(x, rowY), new Size(w2, h));
            btnC.Click += (_, _) => { result = PickAction.Copy; dlg.Close(); };
            dlg.Controls.Add(btnC);
            x += w2 + gap;
            var btnE = UiStyle.MakeSoftButton("수 정", new Point(x, rowY), new Size(w2, h));
            btnE.Click += (_, _) => { result = PickAction.Edit; dlg.Close(); };
            dlg.Controls.Add(btnE);
            x += w2 + gap;
            var btnD = UiStyle.MakeSoftButton("삭 제", new Point(x, rowY), new Size(w2, h));
            btnD.ForeColor = UiStyle.Danger; btnD.Click += (_, _) => { result = PickAction.Delete; dlg.Close(); };
            dlg.Controls.Add(btnD);
            var btnNo = UiStyle.MakeCardButton("취  소", new Point(cardW - w2 - side, rowY),
                new Size(w2, h), UiStyle.CancelGray);
            btnNo.Click += (_, _) => { result = PickAction.None; dlg.Close(); };
            dlg.Controls.Add(btnNo);
            dlg.CancelButton = btnNo;

            // Closing the card by the window frame leaves result at None.
            dlg.ShowDialog(owner);
            return result;
        }

        private static async Task LoadAsync(Form dlg, DataGridView grid, Label info,
            string shopName, TextBox find, Action<string> log)
        {
            try
            {
                // On failure, _all and the grid keep their previous contents, and only the status
                // text changes.
                _all = await new DatabaseService().GetMyInavi3dDevicesAsync(shopName, log);
            }
            catch (Exception ex)
            {
                if (!dlg.IsDisposed) info.Text = $"목록을 불러오지 못했습니다: {ex.Message}";
                return;
            }
            // The user may close the dialog while the server call is pending, so nothing is filled
            // into disposed controls.
            if (dlg.IsDisposed) return;
            // Refills with the current filter text, so an active filter survives a reload.
            Fill(grid, info, shopName, find.Text);
        }

        private static void Fill(DataGridView grid, Label info, string shopName, string query)
        {
            // 공백·기호·전각을 걷어 낸 꼴로 견준다.
            string q = Flatten(query);
            // An empty query shows a copy of _all. Otherwise a row matches when any of the four
            // fields, flattened the same way, contains the flattened query.
            _shown = q.Length == 0
                ? new List<Inavi3dOwned>(_all)
                : _all.FindAll(r => Flatten(r.Model).Contains(q)
                    || Flatten(r.MemoryVer).Contains(q)
                    || Flatten(r.Serial).Contains(q)
                    || Flatten(r.RegId).Contains(q));

            grid.SuspendLayout();
            grid.Rows.Clear();
            // Each row stores its entry in Tag, which is what CurrentRow reads back.
            foreach (var r in _shown)
                grid.Rows[grid.Rows.Add(ShortName(r.Model), r.MemoryVer, r.Serial, r.RegId,
                    r.When?.ToString("yyyy-MM-dd") ?? "")].Tag = r;
            grid.ResumeLayout();
            // The first row is selected after every rebuild. When the filter matches nothing, no
            // row is selected.
            if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;

            // The status distinguishes three cases: no devices at all, an unfiltered count, or the
            // filtered count over the total. Counts use N0, so 1234 shows as 1,234.
            if (_all.Count == 0)
                info.Text = $"[{shopName}] 이름으로 등록된 아이나비3D 기기가 없습니다.";
            else if (q.Length == 0)
                info.Text = $"[{shopName}] 이름으로 등록된 기기 {_all.Count:N0}대입니다.";
            else
                info.Text = $"'{query.Trim()}' 로 {_shown.Count:N0}대  /  전체 {_all.Count:N0}대";
        }

        // 마지막 괄호 안은 식별용 꼬리라 빼고 보여 준다.
        // "[아이나비3D]" 머리도 어느 기기든 같은 말이라 함께 걷어 낸다.
        private static string ShortName(string model)
        {
            // Null becomes "". For example, "[아이나비3D] ABC - [x1]" loses its prefix, is cut at the
            // last '[' to " ABC - ", and ends as "ABC".
            var n = (model ?? "").Trim();
            const string box = "[아이나비3D]";
            if (n.StartsWith(box, StringComparison.Ordinal))
                n = n[box.Length..];
            // The cut needs i > 0, so a name whose only '[' is its very first character is kept
            // whole.
            int i = n.LastIndexOf('[');
            if (i > 0) n = n[..i];
            var s = n.Trim();
            // 괄호를 뗀 뒤 끝에 '-'가 남을 수 있다.
            return s.TrimEnd('-').Trim();
        }

        // 필터용 꼴 — 전각→반각, 전각 공백 포함 공백과 '-', '_', '.'을 빼고 대문자로.
        private static string Flatten(string s)
        {
            // Null and empty input both give "", which Contains always matches.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var raw in s)
            {
                char c = raw;
                // Fullwidth U+FF01–U+FF5E shifted down by 0xFEE0 lands on ASCII 0x21–0x7E. For
                // example, 'Ａ' (U+FF21) becomes 'A', and a fullwidth hyphen becomes '-' and is
                // then dropped.
                if (c >= '！' && c <= '～') c = (char)(c - 0xFEE0);   // 전각 → 반각
                if (c == '\u3000') c = ' ';                           // 전각 공백
                // For example, "ab-12 .c" flattens to "AB12C". Because both sides are upper-cased,
                // matching ignores case.
                if (char.IsWhiteSpace(c) || c == '-' || c == '_' || c == '.') continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
