using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 매장에 PC 가 두 대 이상일 때만 뜬다 — 안내 한 줄이 한 매장의 모든 PC 에 가던 것을 PC 하나로 좁힌다.
/// </summary>
internal static class PickPcDialog
{
    /// <summary>고른 PC(PcGuid 가 비면 전체) 또는 취소</summary>
    internal readonly record struct Pick(string PcGuid, string Label, bool Cancelled)
    {
        /// <summary>이 매장의 모든 PC 가 받는다(예전 방식)</summary>
        public bool WholeBranch => !Cancelled && PcGuid.Length == 0;
    }

    /// <summary>
    /// Cancel and Whole both have an empty PcGuid and only Cancelled tells them apart, so check it
    /// (or WholeBranch) first.
    /// </summary>
    internal static readonly Pick Cancel = new("", "", true);
    internal static readonly Pick Whole = new("", "", false);

    internal static Pick Show(System.Windows.Forms.IWin32Window? owner, string branchName,
        List<PresenceService.PcOfBranch> pcs, string what)
    {
        // A null list or a single-PC list returns Whole without showing anything.
        if (pcs == null || pcs.Count <= 1) return Whole;          // 한 대면 물을 것이 없다(취소와 구별)

        var dpi = (owner as System.Windows.Forms.Control)?.CurrentDpi ?? 96;
        // Scales 96-dpi pixels: at 144 dpi, I(52) = 78.
        int I(int v) => (int)(v * dpi / 96f);
        var rowH = I(52);
        // The list shows at most 6 rows, counting the whole-branch row. For example, 3 PCs give 4
        // × 52 + 8 = 216 px at 96 dpi, and more than 5 PCs scroll.
        var listH = Math.Min(pcs.Count + 1, 6) * rowH + I(8);

        var dlg = UiStyle.MakeCardDialog(new Size(I(560), listH + I(210)));
        int y = UiStyle.AddCardBand(dlg, "🖥", "어느 PC 에 보낼까요", UiStyle.Accent);
        int margin = I(30);

        y += I(18);
        dlg.Controls.Add(new Label
        {
            Text = $"[{branchName}] 은 PC 가 {pcs.Count} 대입니다.",
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = UiStyle.TitleNavy,
            Location = new Point(margin, y), AutoSize = true, BackColor = Color.White
        });
        y += I(24);
        dlg.Controls.Add(new Label
        {
            Text = "[전체] 로 보내면 그 매장 PC 가 차례로 모두 " + what + " 합니다." + Environment.NewLine +
                   "한 대만 고르면 그 PC 만 받습니다 (그 PC 가 켜져 있어야 닿습니다).",
            Font = new Font("맑은 고딕", 9f),
            ForeColor = UiStyle.SoftText,
            Location = new Point(margin, y), AutoSize = true, BackColor = Color.White
        });
        y += I(42);

        var list = new ListBox
        {
            Location = new Point(margin, y),
            Size = new Size(dlg.ClientSize.Width - margin * 2, listH),
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = rowH,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("맑은 고딕", 9.5f),
            IntegralHeight = false
        };

        // 첫 줄은 항상 전체 — 예전처럼 매장의 모든 PC 가 받는다
        var items = new List<(string Guid, string Title, string Sub, Color C)>
        {
            ("", "전체 (지금까지와 같음)", $"이 매장 PC {pcs.Count} 대가 모두 받습니다", UiStyle.SoftText)
        };
        // items[i] matches pcs[i - 1] because index 0 is the whole-branch row, and the default
        // pick below relies on that.
        foreach (var pc in pcs)
        {
            var sub = (pc.Live ? "● 켜짐" : "○ 꺼짐 - 켤 때 받습니다") +
                      (pc.Busy ? " · 지금 작업중" : "") +
                      $"   ·   마지막 {pc.LastSeen:MM-dd HH:mm}";
            items.Add((pc.Guid, (pc.Host.Length > 0 ? pc.Host : "(이름 없음)") + "      v" + pc.Ver, sub,
                       pc.Live ? UiStyle.Success : UiStyle.SoftText));
        }
        foreach (var it in items) list.Items.Add(it.Title);

        list.DrawItem += (s, e) =>
        {
            if (e.Index < 0 || e.Index >= items.Count) return;
            var it = items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            e.Graphics.FillRectangle(new SolidBrush(sel ? UiStyle.SoftFill : Color.White), e.Bounds);
            var r = e.Bounds;
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, it.Title,
                new Font("맑은 고딕", 10f, FontStyle.Bold),
                new Rectangle(r.X + I(12), r.Y + I(6), r.Width - I(20), I(20)),
                Color.FromArgb(28, 40, 58), System.Windows.Forms.TextFormatFlags.Left);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, it.Sub,
                new Font("맑은 고딕", 8.5f),
                new Rectangle(r.X + I(12), r.Y + I(26), r.Width - I(20), I(20)),
                it.C, System.Windows.Forms.TextFormatFlags.Left);
        };

        // 켜진 PC 중 버전이 가장 낮은 것을 기본으로 고른다 — 켜진 PC 가 없으면 전체
        var pickIx = 0;
        Version? lowest = null;
        for (int i = 1; i < items.Count; i++)
        {
            var p = pcs[i - 1];
            // Unparsable versions are skipped, and only a strictly lower version replaces the
            // pick, so ties keep the earlier PC.
            if (p.Live && Version.TryParse(p.Ver.TrimStart('v', 'V'), out var v)
                && (lowest == null || v < lowest)) { lowest = v; pickIx = i; }
        }
        list.SelectedIndex = pickIx;
        dlg.Controls.Add(list);

        var btnH = I(40);
        var btnGap = I(10);
        var okW = I(150);
        var noW = I(104);
        var btnY = dlg.ClientSize.Height - btnH - I(22);
        var right = dlg.ClientSize.Width - margin;
        var okX = right - okW;
        var noX = okX - btnGap - noW;
        var no = UiStyle.MakeSoftButton("취소", new Point(noX, btnY), new Size(noW, btnH));

        var pick = Cancel;
        var ok = UiStyle.MakeCardButton("이 PC 로 보내기", new Point(okX, btnY), new Size(okW, btnH), UiStyle.Accent);
        void Commit()
        {
            var ix = list.SelectedIndex;
            // A missing or out-of-range selection falls back to Cancel, not Whole.
            pick = (ix >= 0 && ix < items.Count) ? new Pick(items[ix].Guid, items[ix].Title, false) : Cancel;
            dlg.Close();
        }
        ok.Click += (s, e) => Commit();
        list.DoubleClick += (s, e) => Commit();
        no.Click += (s, e) => { pick = Cancel; dlg.Close(); };
        list.SelectedIndexChanged += (s, e) =>
        {
            ok.Text = list.SelectedIndex == 0 ? "전체에 보내기" : "이 PC 로 보내기";
        };
        // SelectedIndex was set before this handler was attached, so the first label is set here.
        ok.Text = list.SelectedIndex == 0 ? "전체에 보내기" : "이 PC 로 보내기";

        dlg.Controls.Add(no);
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        dlg.CancelButton = no;
        // Closing the dialog any other way leaves pick as Cancel, and the dialog is disposed once
        // ShowDialog returns.
        using (dlg) dlg.ShowDialog(owner);
        return pick;
    }
}
