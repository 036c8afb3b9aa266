/*
 * Builds and shows a card dialog where head office picks which stores get a new app version:
 * channel checkboxes, typed store ids, and an optional rule to update only stores below a given
 * version. Before any control is built, it loads the current rollout setting and the per-channel
 * store counts from UpdateRolloutService. The stored comma list is split back into checked
 * channels and free ids. On save, the two are joined again and written together with the version
 * threshold through SetOnlyListAsync. A warning label is kept in step with the threshold box and
 * the server's live version, and scoped sessions are turned away before any data is read.
 */
using System.Linq;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

internal static class RolloutTargetDialog
{
    /// <summary>
    /// Stored entries are matched to these ids without regard to case, and any entry that is not
    /// one of them is treated as an individual store id.
    /// </summary>
    static readonly (string Id, string Name)[] Channels = new[]
    {
        ("navi", "navi (본사 직영)"),
        ("naviro", "naviro (네비로)"),
        ("speedup", "speedup (스피드업)"),
        ("dain", "dain (다인)"),
    };

    public static async System.Threading.Tasks.Task ShowAsync(
        System.Windows.Forms.Form owner, string myId, AdminBranchService svc)
    {
        // Scales a layout value drawn at 96 DPI to the owner's current DPI; at 144 DPI, S(620)
        // gives 930.
        int S(int value) => (int)(value * owner.CurrentDpi / 96f);

        // Returns before any rollout call, so a scoped admin neither reads nor writes the target.
        if (svc.IsScoped) { UiStyle.ShowNotice(owner, "🔒", "본사에서만 쓸 수 있습니다", "업데이트 대상은 전 매장에 걸리는 설정이라 본사에서만 바꿉니다.", UiStyle.Warning); return; }

        var rollout = new UpdateRolloutService();
        var cur = await rollout.GetDetailAsync();
        // The stored target is one comma list that mixes channel ids and store ids; for example,
        // "NAVI, A12, ,b7" gives pickedChannels {NAVI}, and the empty entry is dropped.
        var pickedChannels = (cur.only ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                             .Where(p => Channels.Any(c => c.Id.Equals(p, System.StringComparison.OrdinalIgnoreCase)))
                             .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        // Whatever is not a known channel ends up here, so "NAVI, A12, ,b7" gives [A12, b7], which
        // is shown in the id box and kept on the next save.
        var pickedIds = (cur.only ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
                        .Where(p => !pickedChannels.Contains(p)).ToList();
        var counts = await rollout.CountByChannelAsync();

        var dlg = UiStyle.MakeCardDialog(new System.Drawing.Size(S(620), S(686)));
        int by = UiStyle.AddCardBand(dlg, "🎯", "업데이트 대상", UiStyle.Accent);

        dlg.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "여기서 고른 곳만 새 버전을 받습니다. 아무것도 안 고르면 전체입니다.",
            Location = new System.Drawing.Point(S(26), by + S(14)), AutoSize = true,
            Font = new System.Drawing.Font("맑은 고딕", 9.5f), ForeColor = System.Drawing.Color.FromArgb(110, 120, 135), BackColor = System.Drawing.Color.White
        });
        // by is the bottom of the header band, and every later control is stacked downward from y,
        // which grows after each row.
        int y = by + S(44);

        var boxes = new System.Collections.Generic.List<(System.Windows.Forms.CheckBox box, string id)>();
        foreach (var ch in Channels)
        {
            string cid = ch.Id, cname = ch.Name;
            // A channel missing from the count result is shown with 0 stores rather than failing.
            int cnt = counts.TryGetValue(cid, out var v) ? v : 0;
            var cb = new System.Windows.Forms.CheckBox
            {
                Text = $"{cname}   —  {cnt:N0}곳",
                Location = new System.Drawing.Point(S(30), y), AutoSize = true,
                Checked = pickedChannels.Contains(cid),
                Font = new System.Drawing.Font("맑은 고딕", 10.5f), BackColor = System.Drawing.Color.White
            };
            // Each box is paired with its id so that saving reads ids, not the decorated label
            // text.
            dlg.Controls.Add(cb); boxes.Add((cb, cid));
            y += S(30);
        }

        y += S(8);
        dlg.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "콕 집어 보낼 지점 아이디 (쉼표로 나눠 적습니다)",
            Location = new System.Drawing.Point(S(28), y), AutoSize = true,
            Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(70, 80, 95), BackColor = System.Drawing.Color.White
        });
        y += S(24);
        var txtIds = new System.Windows.Forms.TextBox { Multiline = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, Font = new System.Drawing.Font("맑은 고딕", 10f), Text = string.Join(", ", pickedIds) };
        txtIds.SetBounds(S(28), y, S(560), S(70));
        dlg.Controls.Add(UiStyle.RoundCard(txtIds, 8, 3));
        y += S(84);

        var liveRaw = await AppUpdateService.ReadLiveVersionAsync(forceFresh: false);
        // A null live version leaves liveVer empty, which blanks the hint label and keeps Stale
        // from ever showing a warning.
        string liveVer = liveRaw?.ToString() ?? "";
        var chkBelow = new System.Windows.Forms.CheckBox
        {
            Text = "지금 잘 쓰고 있는 최신 매장은 놔두기  —  이 버전보다 낮은 곳만 받는다",
            Location = new System.Drawing.Point(S(30), y), AutoSize = true,
            Checked = cur.below.Length > 0,
            Font = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = System.Drawing.Color.White
        };
        dlg.Controls.Add(chkBelow);
        y += S(28);
        // Shows the stored threshold if there is one; otherwise it is prefilled with the live
        // server version as a starting suggestion.
        var txtBelow = new System.Windows.Forms.TextBox { Text = cur.below.Length > 0 ? cur.below : liveVer, Font = new System.Drawing.Font("맑은 고딕", 10.5f), TextAlign = System.Windows.Forms.HorizontalAlignment.Center };
        dlg.Controls.Add(UiStyle.RoundField(txtBelow, new System.Drawing.Point(S(48), y), new System.Drawing.Size(S(160), S(36)), padY: 9));
        dlg.Controls.Add(new System.Windows.Forms.Label
        {
            Text = liveVer.Length > 0 ? $"(지금 서버 버전 {liveVer} — 이 버전인 곳은 안 받습니다)" : "",
            Location = new System.Drawing.Point(S(218), y + S(9)), AutoSize = true,
            Font = new System.Drawing.Font("맑은 고딕", 9f), ForeColor = System.Drawing.Color.FromArgb(120, 130, 150), BackColor = System.Drawing.Color.White
        });
        y += S(48);
        var lblStale = new System.Windows.Forms.Label
        {
            Location = new System.Drawing.Point(S(28), y), AutoSize = false, Size = new System.Drawing.Size(S(560), S(38)),
            Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = UiStyle.Danger, BackColor = System.Drawing.Color.White,
            Visible = false
        };
        dlg.Controls.Add(lblStale);

        // Shows the warning only when the threshold is on, the live version is known, both parse
        // after leading 'v's are stripped, and the threshold is lower; a threshold of 1.2 against
        // a live 1.3 warns that stores already on 1.2 or higher stay where they are.
        void Stale()
        {
            lblStale.Visible = false;
            if (!chkBelow.Checked || liveVer.Length == 0) return;
            if (!System.Version.TryParse(txtBelow.Text.Trim().TrimStart('v', 'V'), out var want)) return;
            if (!System.Version.TryParse(liveVer.TrimStart('v', 'V'), out var live)) return;
            if (want >= live) return;
            lblStale.Text = $"⚠  낡은 조건입니다. 서버는 지금 v{live} 인데 조건은 v{want} 기준이라,\n"
                          + $"    v{want} 이상인 매장은 새 버전을 받지 못합니다. 체크를 풀거나 v{live} 로 고치세요.";
            lblStale.Visible = true;
        }

        chkBelow.CheckedChanged += (_, _) => Stale();
        txtBelow.TextChanged += (_, _) => Stale();
        // Runs once so the label matches the initial values before the user edits anything.
        Stale();
        y += S(42);
        // Built from the values loaded at open time and not refreshed by edits in the dialog.
        dlg.Controls.Add(new System.Windows.Forms.Label
        {
            Location = new System.Drawing.Point(S(28), y), AutoSize = false, Size = new System.Drawing.Size(S(560), S(56)),
            Font = new System.Drawing.Font("맑은 고딕", 9.5f), ForeColor = System.Drawing.Color.FromArgb(120, 130, 150), BackColor = System.Drawing.Color.White,
            Text = cur.only.Length == 0 && cur.below.Length == 0 ? "지금: 전체에 내보냅니다." : $"지금: {(cur.only.Length > 0 ? cur.only : "전체")}{(cur.below.Length > 0 ? $" · v{cur.below} 보다 낮은 곳만" : "")}\n({cur.updatedAt} · {cur.changedBy})"
        });
        y += S(64);

        var ok = UiStyle.MakeCardButton("이 대상으로 저장", new System.Drawing.Point(S(28), y), new System.Drawing.Size(S(250), S(50)), UiStyle.Accent);
        ok.Font = new System.Drawing.Font("맑은 고딕", 11f, System.Drawing.FontStyle.Bold);
        ok.Click += async (_, _) =>
        {
            // Checked channel ids come first, then the typed ids; Distinct with an ignore-case
            // comparer keeps the first spelling of each duplicate.
            var parts = boxes.Where(b => b.box.Checked).Select(b => b.id).ToList();
            parts.AddRange(txtIds.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            string only = string.Join(",", parts.Distinct(System.StringComparer.OrdinalIgnoreCase));
            string below = chkBelow.Checked ? txtBelow.Text.Trim() : "";
            // Unlike Stale, the raw text is parsed here without stripping a leading 'v', so "v1.2"
            // is refused and the dialog stays open.
            if (below.Length > 0 && !System.Version.TryParse(below, out _))
            { UiStyle.ShowNotice(dlg, "⚠️", "버전 형식이 아닙니다", $"\"{below}\" 는 버전으로 읽을 수 없습니다.\n2026.8.11.11 처럼 적어 주세요.", UiStyle.Warning); return; }
            // An empty list with no threshold means every store, so the save asks for confirmation
            // first; cancelling returns with the inputs kept.
            if (only.Length == 0 && below.Length == 0 && !UiStyle.ShowConfirm(dlg, "🎯  전체에 내보내기", UiStyle.Warning,
                    "아무것도 고르지 않으셨습니다.\n\n이대로 저장하면 **모든 매장**이 새 버전을 받습니다.\n(1,300곳이 55MB 를 받고 한 번씩 재시작합니다)",
                    "전체로 두기", UiStyle.Warning, "취  소")) return;
            // Saves the id list and the threshold together; on failure, the dialog stays open with
            // the inputs kept so the user can try again.
            if (await rollout.SetOnlyListAsync(only, "관리자 화면에서 지정", myId, below))
            {
                var msg = only.Length == 0 && below.Length == 0
                    ? "이제 전체가 새 버전을 받습니다."
                    : "이제 이렇게 나갑니다.\n\n" + (only.Length > 0 ? $"  · 대상 : {only}\n" : "  · 대상 : 전체\n")
                      + (below.Length > 0 ? $"  · v{below} 보다 낮은 곳만 (그 버전인 곳은 그대로 둡니다)\n" : "")
                      + "\n설치본을 다시 올릴 필요는 없습니다 — 매장이 다음 확인 때 바로 따릅니다.";
                UiStyle.ShowNotice(dlg, "✅", "저장했습니다", msg, UiStyle.Success);
                dlg.Close();
            }
            else UiStyle.ShowNotice(dlg, "❗", "저장 실패", "대상을 저장하지 못했습니다.\ndeploy\\sql\\04_update_rollout.sql 을 DB 에 적용했는지 확인하세요.", UiStyle.Danger);
        };
        dlg.Controls.Add(ok);

        var clear = UiStyle.MakeSoftButton("전체로 되돌리기", new System.Drawing.Point(S(290), y), new System.Drawing.Size(S(160), S(50)));
        // Resets only the controls; nothing is written until the save button is clicked.
        clear.Click += (_, _) => { foreach (var b in boxes) b.box.Checked = false; txtIds.Clear(); chkBelow.Checked = false; };
        dlg.Controls.Add(clear);

        var cancel = UiStyle.MakeSoftButton("취  소", new System.Drawing.Point(S(462), y), new System.Drawing.Size(S(126), S(50)));
        cancel.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(cancel);

        // The method's task completes only when UiStyle.ShowAsync does.
        await UiStyle.ShowAsync(dlg, () => true, owner);
    }
}
