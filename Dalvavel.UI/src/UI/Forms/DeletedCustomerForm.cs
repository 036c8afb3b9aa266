/*
 * Lists customers deleted within the last 90 days for one agency scope, with restored entries
 * optionally included, and restores the selected one. LoadAsync fetches the list from
 * CustomerCrmService and fills the grid, storing each entry in its row's Tag. Selection changes go
 * through Current into UpdateButton, which enables restore only for a row that is not yet
 * restored. RestoreAsync asks for confirmation, calls the service with the actor and scope, logs
 * and shows the outcome, and reloads on success. Loading happens once on Shown and again whenever
 * the checkbox toggles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms
{
    /// <summary>
    /// 지운 고객 — 복원용 보관함.
    /// </summary>
    public class DeletedCustomerForm : Form
    {
        /// <summary>
        /// Scales a 96-DPI length to the current DPI, truncating.
        /// </summary>
        private int S(int v) => (int)(v * this.CurrentDpi / 96f);

        private readonly CustomerCrmService _svc;
        private readonly Action<string> _log;
        /// <summary>
        /// Passed to both the list and restore calls; a null scope shows a fallback label in the
        /// header.
        /// </summary>
        private readonly string _scopeAgency;
        /// <summary>
        /// Passed to the service as the one performing the restore.
        /// </summary>
        private readonly string _actor;
        private readonly DataGridView _grid;
        private readonly Label _lblStatus;
        private readonly Button _btnRestore;
        private readonly CheckBox _chkAll;
        /// <summary>
        /// The last loaded list, replaced by each successful LoadAsync.
        /// </summary>
        private List<CustomerCrmService.DeletedCustomer> _rows = new();

        public DeletedCustomerForm(CustomerCrmService svc, Action<string> log,
            string scopeAgency, string actor)
        {
            _svc = svc;
            _log = log;
            _scopeAgency = scopeAgency;
            _actor = actor;

            Text = "🗂  지운 고객 (보관함)";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            BackColor = Color.FromArgb(244, 247, 251);
            ClientSize = new Size(S(980), S(560));

            // 보는 범위와 안내 문구
            var lblScope = new Label
            {
                Dock = DockStyle.Top,
                Height = S(52),
                Text = $"{_scopeAgency ?? "전체(본사)"}  ·  지운 고객은 여기에 남습니다. 되살릴 수 있습니다.",
                Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
                ForeColor = UiStyle.TitleNavy,
                Padding = new Padding(S(14), S(16), 0, 0),
            };

            var pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = S(58), BackColor = Color.FromArgb(244, 247, 251) };

            _btnRestore = UiStyle.MakeCardButton("↩  되살리기", new Point(S(14), S(9)),
                new Size(S(150), S(40)), UiStyle.Success);
            _btnRestore.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
            // Starts disabled; only UpdateButton turns it on, for a selected row that is not yet
            // restored.
            _btnRestore.Enabled = false;
            _btnRestore.Click += async (s, e) => await RestoreAsync();
            pnlBottom.Controls.Add(_btnRestore);

            _chkAll = new CheckBox
            {
                Text = "되살린 것도 보기",
                Location = new Point(S(182), S(19)),
                AutoSize = true,
                Font = new Font("맑은 고딕", 9.5f),
                ForeColor = Color.FromArgb(88, 100, 118),
            };
            // Toggling reloads the list, with the checkbox state passed as the include-restored
            // flag.
            _chkAll.CheckedChanged += async (s, e) => await LoadAsync();
            pnlBottom.Controls.Add(_chkAll);

            _lblStatus = new Label { Location = new Point(S(340), S(20)), AutoSize = true,
                Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(120, 132, 150) };
            pnlBottom.Controls.Add(_lblStatus);

            var btnClose = UiStyle.MakeSoftButton("닫기", new Point(S(860), S(9)), new Size(S(100), S(40)));
            btnClose.Click += (s, e) => Close();
            pnlBottom.Controls.Add(btnClose);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("맑은 고딕", 9.5f),
            };
            UiStyle.StyleGrid(_grid, S(30));
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);

            _grid.Columns.Add("del_at", "지운 때");
            _grid.Columns.Add("name", "고객명");
            _grid.Columns.Add("phone", "전화");
            _grid.Columns.Add("car", "차종");
            _grid.Columns.Add("memo", "설치내역");
            _grid.Columns.Add("price", "판매가");
            _grid.Columns.Add("by", "지운 이");
            _grid.Columns.Add("state", "상태");
            // A fill weight of 180 against the default 100 makes the memo column about 1.8 times
            // as wide as the others.
            _grid.Columns["memo"].FillWeight = 180;

            _grid.SelectionChanged += (s, e) => UpdateButton();

            var pnlGrid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(12), 0, S(12), 0) };
            pnlGrid.Controls.Add(_grid);
            // The Fill panel is added before the Top and Bottom docked controls, so those claim
            // their edges and the grid takes the space that remains.
            Controls.Add(pnlGrid);
            Controls.Add(pnlBottom);
            Controls.Add(lblScope);

            // Loading starts after the dialog is visible, so the loading text is seen during the
            // fetch.
            Shown += async (s, e) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            _lblStatus.Text = "불러오는 중...";
            // The grid is cleared before the fetch, so after a failure it stays empty.
            _grid.Rows.Clear();
            try
            {
                // Asks for the last 90 days; the third argument includes restored entries when the
                // box is ticked.
                _rows = await _svc.ListDeletedAsync(_scopeAgency, 90, _chkAll.Checked);
                foreach (var d in _rows)
                {
                    // Each grid row keeps its list entry in Tag, so the mapping survives column
                    // sorting. Current() depends on this.
                    int ri = _grid.Rows.Add(
                        d.DelAt.ToString("MM-dd HH:mm"),
                        d.CuName,
                        d.CuPhone,
                        d.CarKind,
                        d.Memo.Length > 40 ? d.Memo.Substring(0, 40) + "..." : d.Memo,
                        d.Price > 0 ? d.Price.ToString("N0") : "",
                        d.DelBy,
                        d.IsRestored ? "되살림" : "지워짐");
                    // Storing the entry in Tag lets Current read the entry straight from the row.
                    _grid.Rows[ri].Tag = d;
                    // Restored rows are drawn in grey so they stand apart from rows still deleted.
                    if (d.IsRestored)
                        _grid.Rows[ri].DefaultCellStyle.ForeColor = Color.FromArgb(150, 158, 170);
                }
                _lblStatus.Text = _rows.Count == 0
                    ? "지운 고객이 없습니다 (최근 90일)"
                    : $"최근 90일  {_rows.Count} 건";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "불러오지 못했습니다";
                SettingsForm.ShowInfoCard(this, "⚠  오류", ex.Message, UiStyle.Danger);
            }
            // Runs after both success and failure; with an empty grid the restore button ends up
            // disabled.
            UpdateButton();
        }

        private CustomerCrmService.DeletedCustomer Current()
        {
            if (_grid.CurrentRow == null) return null;
            // A current row that has no list entry in its Tag gives null.
            return _grid.CurrentRow.Tag as CustomerCrmService.DeletedCustomer;
        }

        private void UpdateButton()
        {
            var d = Current();
            // Restored entries cannot be restored a second time.
            _btnRestore.Enabled = d != null && !d.IsRestored;
        }

        private async Task RestoreAsync()
        {
            var d = Current();
            // Checks the same condition as UpdateButton again at the moment of the call.
            if (d == null || d.IsRestored) return;

            // A blank name is replaced by a placeholder in both the confirmation text and the log
            // line.
            string who = string.IsNullOrWhiteSpace(d.CuName) ? "(이름없음)" : d.CuName;
            if (!UiStyle.ShowConfirm(this, "↩  되살리기", UiStyle.Success,
                $"'{who} {d.CuPhone}' 을(를) 고객 목록으로 되돌릴까요?",
                "되살림", UiStyle.Success, "취  소"))
                return;

            // The service returns a success flag and a message; the message is shown in either
            // case.
            var (ok, msg) = await _svc.RestoreDeletedAsync(d.DelIdx, _actor, _scopeAgency);
            _log?.Invoke($"[고객관리] 되살리기({who}): {(ok ? "성공" : "실패")}");
            SettingsForm.ShowInfoCard(this, ok ? "✅  되살렸습니다" : "⚠  실패", msg,
                ok ? UiStyle.Success : UiStyle.Danger);
            // Reloads only on success, so the list shows the new state; after a failure the list
            // is left unchanged.
            if (ok) await LoadAsync();
        }
    }
}
