/*
 * Builds and shows a DPI-scaled modal card for adding a MAC block, and returns the entered name,
 * id, chosen MACs, IP and note, or null when the card closes without saving. Typing a branch id
 * and pressing the load button or Enter asks the service for that branch's MACs and fills a
 * checked list. Only MACs that are neither already blocked nor shared with other branches start
 * checked. The list items, macValues and sharedMacs are rebuilt together on each load and read
 * back by index on save. Saving merges the checked MACs with one typed MAC, asks for confirmation
 * on shared ones, and stores the tuple before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 차단 추가 — MAC 차단용.
/// 아이디를 넣으면 그 지점이 쓰는 MAC 을 전부 찾아와서 목록에 올리고, 체크된 것만 넣는다.
/// 직접 찾을 필요가 없다.
/// </summary>
internal static class MacBlockAddDialog
{
    public static Task<(string name, string userId, List<string> macs, string ip, string etc)?> AskAsync(Form owner, AdminMiscService svc)
    {
        // Scales a 96-DPI design value to the owner's current DPI; at 144 DPI, S(560) gives 840,
        // and the int cast truncates any fraction toward zero.
        int S(int v) => (int)(v * owner.CurrentDpi / 96f);
        var dlg = UiStyle.MakeCardDialog(new Size(S(560), S(640)));
        // The header band returns the y position just below it, and every later row is laid out
        // from that value.
        int y = UiStyle.AddCardBand(dlg, "⛔", "차단 추가", UiStyle.Danger);

        dlg.Controls.Add(new Label
        {
            Text = "아이디를 넣고 [지점 MAC 불러오기] 를 누르면 그 지점이 쓰는 MAC 을 전부 찾아옵니다.\n" +
                   "MAC 은 랜선·WiFi 에 따라 바뀌므로 찾은 것을 다 넣어야 실제로 막힙니다.",
            Location = new Point(S(24), y + S(12)), AutoSize = true, Font = new Font("맑은 고딕", 9f),
            ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White,
        });

        const int labW = 80;
        // fx is the x where fields start, just right of the label column; row is the running top
        // of the next field and grows by rowH for each field row.
        int labW2 = S(labW); int fx = S(24) + labW2; int width = S(400); int row = y + S(62); int rowH = S(50);

        // Builds a right-aligned label for the row at ly, nudged down by S(8) so its text sits
        // near the middle of an S(34)-high field.
        Label Lab(string text, int ly) => new()
        {
            Text = text, Location = new Point(S(24), ly + S(8)), Size = new Size(labW2, S(24)),
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
            BackColor = Color.White, TextAlign = ContentAlignment.MiddleRight,
        };

        // 이름
        var txtName = new TextBox { Font = new Font("맑은 고딕", 10f) };
        dlg.Controls.Add(Lab("", row));
        dlg.Controls.Add(UiStyle.RoundField(txtName, new Point(fx, row), new Size(width, S(34))));
        row += rowH;

        // 아이디 + 불러오기
        var txtId = new TextBox { Font = new Font("맑은 고딕", 10f), PlaceholderText = "지점 아이디" };
        dlg.Controls.Add(Lab("", row));
        dlg.Controls.Add(UiStyle.RoundField(txtId, new Point(fx, row), new Size(S(180), S(34))));

        var btnLoad = UiStyle.MakeSoftButton("🔎  지점 MAC 불러오기", new Point(fx + S(188), row), new Size(S(212), S(34)));
        dlg.Controls.Add(btnLoad);
        row += rowH;

        // 찾은 MAC — 체크한 것만 차단한다. 넣자마자 들어가면 뺄 기회가 없다.
        dlg.Controls.Add(Lab("", row));
        var listMac = new CheckedListBox
        {
            Location = new Point(fx, row), Size = new Size(width, S(132)),
            Font = new Font("맑은 고딕", 9.5f), CheckOnClick = true, BackColor = Color.White,
            IntegralHeight = false, HorizontalScrollbar = true,
        };
        // macValues[i] is the bare MAC behind display line i of listMac, so the save handler can
        // read values by checked index instead of parsing the display text.
        var macValues = new List<string>();            // 목록 순서대로. 표시 줄과 같은 자리.
        // SharedWith > 1 인 것의 표시 줄 → 몇 곳이 쓰는지.
        var sharedMacs = new Dictionary<int, int>();
        dlg.Controls.Add(UiStyle.RoundCard(listMac));
        row += S(132) + S(10);

        var lblFound = new Label
        {
            Text = "아이디를 넣고 불러오면 여기에 나옵니다.",
            Location = new Point(fx, row), AutoSize = true, Font = new Font("맑은 고딕", 9f),
            ForeColor = Color.FromArgb(120, 130, 145), BackColor = Color.White,
        };
        dlg.Controls.Add(lblFound);
        row += S(26);

        // 직접 넣기
        var txtMac = new TextBox { Font = new Font("맑은 고딕", 10f), PlaceholderText = "48-21-0B-33-72-6E (직접 넣을 때만)" };
        dlg.Controls.Add(Lab("", row));
        dlg.Controls.Add(UiStyle.RoundField(txtMac, new Point(fx, row), new Size(width, S(34))));
        row += rowH;

        var txtIp = new TextBox { Font = new Font("맑은 고딕", 10f) };
        foreach (var t in new[] { txtId, txtMac, txtIp }) InputHygiene.Digits(t);
        dlg.Controls.Add(Lab("", row));
        dlg.Controls.Add(UiStyle.RoundField(txtIp, new Point(fx, row), new Size(width, S(34))));
        row += rowH;

        var txtEtc = new TextBox { Font = new Font("맑은 고딕", 10f) };
        dlg.Controls.Add(Lab("", row));
        dlg.Controls.Add(UiStyle.RoundField(txtEtc, new Point(fx, row), new Size(width, S(34))));
        row += rowH;

        (string name, string userId, List<string> macs, string ip, string etc)? result = null;

        // ── MAC 불러오기 ───────────────────────────────
        // 목록을 보여 주고 체크한 것만 넘긴다.
        bool loading = false;
        // Runs on the UI thread from either the button or Enter in the id box; the loading flag is
        // set before the first await, so a second trigger during the lookup returns at once.
        async Task LoadMacsAsync()
        {
            string uid = txtId.Text.Trim();
            if (uid.Length == 0) { UiStyle.ShowNotice(dlg, "⚠️", "지점 MAC 불러오기", "지점 아이디를 먼저 넣으세요.",
                UiStyle.Warning); return; }
            if (loading) return;                           // 조회 실행 중 중복 클릭 방지
            loading = true; btnLoad.Enabled = false;
            lblFound.Text = "찾는 중..."; lblFound.ForeColor = Color.FromArgb(120, 130, 145);
            try
            {
                // The three collections are cleared only after the lookup succeeds, so a failed
                // lookup leaves the previous list and its index map intact.
                var (branchName, list) = await svc.LookupBranchMacsAsync(uid);
                listMac.Items.Clear(); macValues.Clear(); sharedMacs.Clear();
                foreach (var m in list)
                {
                    if (m.SharedWith > 1) sharedMacs[macValues.Count] = m.SharedWith;   // 들어갈 자리 = 추가될 자리
                    macValues.Add(m.Mac);
                    // The note shows the number of other branches, so SharedWith 3 reads as 2
                    // others; an already-blocked MAC gets only the blocked note, and it starts
                    // unchecked, as does any shared one.
                    string note = m.AlreadyBlocked ? "   [이미 차단됨]"
                                : m.SharedWith > 1 ? $"   ⚠ 다른 지점 {m.SharedWith - 1:N0}곳도 씀" : "";
                    listMac.Items.Add($"{m.Mac}    ·  {m.Source}{note}",
                        isChecked: !m.AlreadyBlocked && m.SharedWith <= 1);
                }
                // The branch name fills the name box only while that box is empty, so a name typed
                // by hand is kept.
                if (branchName.Length > 0 && txtName.Text.Trim().Length == 0) txtName.Text = branchName;

                // An empty list with a branch name means the id exists but has no MACs; with no
                // name, the id is reported as unknown.
                if (list.Count == 0)
                {
                    lblFound.Text = branchName.Length > 0
                        ? $"'{branchName}' 에 등록된 MAC 이 없습니다 — 아래 [직접 입력] 을 쓰세요."
                        : "그런 아이디가 없습니다. 아이디를 확인하세요.";
                    lblFound.ForeColor = UiStyle.Warning;
                }
                else
                {
                    int blocked = list.Count(m => m.AlreadyBlocked);
                    // Already-blocked MACs are left out of the shared count; for example, 5 found
                    // with 1 blocked and 2 shared but unblocked gives the red message naming 2.
                    int shared = list.Count(m => !m.AlreadyBlocked && m.SharedWith > 1);
                    if (shared > 0)
                    {
                        // 다른 지점도 쓰는 것은 자동으로 꺼 뒀다.
                        lblFound.Text = $"{list.Count:N0}개 중 {shared:N0}개는 다른 지점도 쓰는 MAC 이라 꺼 뒀습니다 (켜면 그 매장도 막힙니다).";
                        lblFound.ForeColor = UiStyle.Danger;
                    }
                    else
                    {
                        lblFound.Text = $"{list.Count:N0}개를 찾았습니다" +
                            (blocked > 0 ? $" (그 중 {blocked:N0}개는 이미 차단됨)" : "") + " — 뺄 것이 있으면 체크를 끄세요.";
                        lblFound.ForeColor = UiStyle.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from the lookup is shown in the status label rather than in a
                // dialog, and the finally block re-enables loading either way.
                lblFound.Text = "불러오지 못했습니다: " + ex.Message;
                lblFound.ForeColor = UiStyle.Danger;
            }
            finally { loading = false; btnLoad.Enabled = true; }
        }
        btnLoad.Click += async (_, _) => await LoadMacsAsync();
        txtId.KeyDown += async (_, e) =>
        {
            // SuppressKeyPress keeps Enter from reaching the text box as a key press.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await LoadMacsAsync(); }
        };

        int by = row + S(10);
        var btnSave = UiStyle.MakeCardButton("차단하기", new Point(S(24), by), new Size(S(180), S(46)), UiStyle.Danger);
        btnSave.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        btnSave.Click += (_, _) =>
        {
            var checkedMacs = new List<string>();
            var sharedChecked = new List<string>();
            // Walks by index over macValues; this relies on listMac having one item per entry in
            // the same order, which the load loop keeps.
            for (int i = 0; i < macValues.Count; i++)
                if (listMac.GetItemChecked(i))
                {
                    checkedMacs.Add(macValues[i]);
                    if (sharedMacs.TryGetValue(i, out int n)) sharedChecked.Add($"{macValues[i]}  ({n:N0}곳)");
                }

            // Declining the confirmation returns without closing, so the checks stay as they are
            // and can be adjusted.
            if (sharedChecked.Count > 0 && !UiStyle.ShowConfirm(dlg,
                "⚠️  다른 지점도 쓰는 MAC", UiStyle.Danger,
                "아래 MAC 은 이 지점 말고 다른 지점에서도 쓰고 있습니다.\n\n" +
                string.Join("\n", sharedChecked.Select(m => "   " + m)) + "\n\n" +
                "차단은 아이디를 가리지 않으므로, 넣으면 그 매장들도 로그인하지 못합니다.\n" +
                "본사 PC 로 매장 계정에 들어가 본 적이 있으면 본사 PC 가 막힐 수도 있습니다.\n\n" +
                "그래도 넣을까요?", "그래도 넣기", UiStyle.Danger, "취  소"))
                return;

            // 칸에 적혀 있는 MAC 도 보낸다. 목록에서 고른 것과 합쳐 중복은 뺀다.
            string raw = txtMac.Text.Trim();
            if (raw.Length > 0)
            {
                // An empty normalized string means the typed text could not be read as a MAC, and
                // saving stops there. Contains is an exact string match, so a typed MAC is merged
                // away only when its text equals a listed one.
                string one = AdminMiscService.NormalizeMac(raw);
                if (one.Length == 0)
                {
                    UiStyle.ShowNotice(dlg, "⚠️", "MAC 형식",
                        $"'{raw}' 는 MAC 으로 읽을 수 없습니다.\n48-21-0B-33-72-6E 처럼 넣으세요.", UiStyle.Warning);
                    return;
                }
                if (!checkedMacs.Contains(one)) checkedMacs.Add(one);
            }
            // A block needs at least an id or a MAC; the id alone is enough, even when every list
            // entry is unchecked.
            if (txtId.Text.Trim().Length == 0 && checkedMacs.Count == 0)
            {
                UiStyle.ShowNotice(dlg, "⚠️", "차단 추가",
                    "아이디나 MAC 중 하나는 넣어야 합니다.\n둘 다 비우면 아무것도 막지 못합니다.", UiStyle.Warning);
                return;
            }

            // The tuple carries the boxes' text untrimmed; the callback passed to ShowAsync reads
            // this variable, so it must be set before Close.
            result = (txtName.Text, txtId.Text, checkedMacs, txtIp.Text, txtEtc.Text);
            dlg.Close();
        };
        dlg.Controls.Add(btnSave);
        var btnC = UiStyle.MakeSoftButton("취  소", new Point(S(212), by), new Size(S(160), S(46)));
        // Cancel closes without touching result, so the caller gets null.
        btnC.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(btnC);

        // The lambda captures result as a variable, so it yields whatever the save handler last
        // stored, or null.
        return UiStyle.ShowAsync(dlg, () => result, owner);
    }
}
