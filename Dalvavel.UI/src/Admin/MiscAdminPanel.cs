/*
 * Builds an admin hub: a scrollable left menu of grouped buttons, and a host area on the right
 * that shows the page for the chosen key. Each page is created on first use and then kept, with
 * only one visible at a time. The constructor filters menu items by scope and visibility checks.
 * BuildMenu sizes and places the buttons and fills the paired _tabs/_keys lists. Show swaps pages
 * and MarkTabs recolours the buttons from _current. A second class shows a modal dialog for
 * editing a per-branch notice, where a checkbox stands for a "[안내]" prefix, and returns the chosen
 * text through a task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin
{
    /// <summary>잡다한 설정 — 설정 도구들을 한 탭에 모은 허브</summary>
    public sealed class MiscAdminPanel : Panel
    {
        /// <summary>
        /// Scales a 96-DPI design value to the panel's current DPI, truncating; at 144 DPI, S(182)
        /// = 273.
        /// </summary>
        private int S(int v) { return (int)(v * this.CurrentDpi / 96f); }

        readonly AdminMiscService _svc;
        readonly Panel _menu, _host;
        readonly List<Button> _tabs = new List<Button>();
        /// <summary>
        /// _keys[i] is the page key of _tabs[i]; BuildMenu adds to both lists together, and
        /// MarkTabs relies on that index pairing.
        /// </summary>
        readonly List<string> _keys = new List<string>();
        /// <summary>
        /// Built pages stay in _host and are only hidden, so a page keeps its state when the user
        /// switches away and back.
        /// </summary>
        readonly Dictionary<string, Control> _pages = new Dictionary<string, Control>();
        /// <summary>
        /// Starts empty, so it matches no menu key and the first Show always builds a page.
        /// </summary>
        string _current = "";
        int _menuWidth;
        readonly string _myId;

        /// <summary>본사 관리자 프로그램이 채워 넣는 화면들</summary>
        public static Func<string, AdminMiscService, string, Control> HeadOfficePanelFactory;

        /// <summary>
        /// Until BuildMenu measures the labels, _menuWidth is 0 and the width falls back to S(182).
        /// </summary>
        int MenuWidth { get { return _menuWidth <= 0 ? S(182) : _menuWidth; } }

        public MiscAdminPanel(string scopeAd = "", string myId = "")
        {
            _menu = new Panel { AutoScroll = true };
            _host = new Panel();
            _svc = new AdminMiscService(scopeAd);
            _myId = myId;
            BackColor = Color.White;

            var groups = new List<(string Title, List<(string key, string label)> items)>();
            // 이 묶음들은 스콥 없는(본사·개발자) 관리자가 전체에 대해 쓰는 것 — 스콥 있는 관리자에게는 숨긴다
            bool head = !_svc.IsScoped;
            G("설정",
              ("config",   "⚙️  DALVAVEL 설정", head),
              ("sms",      "📱  문자 발송 설정", head),
              ("art",      "🎨  화면 그림", head),
              ("alias",    "🔗  모델 검색어 잇기", head),
              ("tmapauto", "🗺  T맵 오토 지도", head));
            G("배포·전환",
              ("rollout",  "🔄  구버전 전환", head),
              ("rollback", "↩️  배포 되돌리기", head),
              ("cmds",     "📮  걸린 명령", head));
            G("현황",
              ("loginhelp",   "🩺  로그인 막힘", _svc.CanSee(AdminMiscService.Logs.First(l => l.Key == "loginfail"))),
              ("emailstatus", "📧  이메일 전환", head),
              ("morning",     "🌅  아침 점검", head),
              ("pcslot",   "🖥️  PC 등록부", head),
              ("events",   "📈  매장 활동", head),
              ("cardlearn","🎓  카드 학습", head),
              ("tmapuse",  "🚗  T맵 오토 사용", head),
              ("eolmap",   "☁  종료모델 지도", head),
              ("ginibin",  "🧩  지니 실행파일", head),
              ("vendoracc", "🔑  제조사 계정", head),
              ("library",  "📂  자료실 관리", head),
              ("webhard",  "🤝  웹하드 관리", head),
              ("bbreport", "📹  블랙박스 제보함", head));
            var logs = new List<(string key, string label, bool show)>();
            // Every log except "request" becomes a menu item, each shown only if CanSee allows it.
            foreach (var l in AdminMiscService.Logs)
            {
                if (l.Key == "request") continue; // 신청함은 메뉴에서 뺀다
                // "reset" gets a fixed label, the others use the spec's icon and title.
                string label = l.Key == "reset" ? "♻️  초기화 기록" : l.Icon + "  " + l.Title;
                logs.Add((l.Key, label, _svc.CanSee(l)));
            }
            G("기록", logs.ToArray());
            // The OTP item is always shown, MAC blocking depends on CanSeeCut, and IP blocking
            // needs an unscoped admin.
            G("보안·차단",
              ("otp",       "🔐  내 보안(OTP)", true),
              ("macblock",  "⛔  MAC 차단", _svc.CanSeeCut),
              ("ipblock",   "🚫  서버 IP 차단", head));

            BuildMenu(groups);
            _host.BackColor = Color.White;
            Controls.Add(_host);
            // Relays out the menu and host on every resize, since their sizes come from
            // ClientSize.
            Resize += (s, e) => LayoutHost();
            LayoutHost();
            // The first page is opened only once the handle exists. If every group was filtered
            // out, _keys is empty and nothing is shown.
            HandleCreated += (s, e) => { if (_keys.Count > 0) Show(_keys[0]); };

            // Keeps only items whose show flag is true and drops a group whose items are all
            // hidden, so no title appears without buttons.
            void G(string title, params (string key, string label, bool show)[] items)
            {
                var visible = items.Where(i => i.show).Select(i => (i.key, i.label)).ToList();
                if (visible.Count > 0) groups.Add((title, visible));
            }
        }

        void BuildMenu(List<(string Title, List<(string key, string label)> items)> groups)
        {
            _menu.BackColor = Color.FromArgb(248, 250, 253);
            Controls.Add(_menu);
            // 메뉴 폭 — 가장 긴 항목에 맞추되 좁고 넓은 범위로 잡는다(긴 이름도 버튼 밖으로 튀지 않도록)
            using (var f = new Font("맑은 고딕", 10f, FontStyle.Bold))
            {
                int widest = 0;
                foreach (var g in groups)
                    foreach (var it in g.items)
                    {
                        string text = it.label;
                        widest = Math.Max(widest, TextRenderer.MeasureText(text, f).Width);
                    }
                // Clamps the width to S(182)..S(300). At 96 DPI, a widest label of 200 gives
                // max(182, 244) = 244; a widest label of 300 gives 344, capped to 300.
                _menuWidth = Math.Min(S(300), Math.Max(S(182), widest + S(44)));
            }

            // Vertical layout: a group title takes S(26), each button S(38) (34 high plus 4 gap),
            // and S(8) separates groups.
            int y = S(6);
            foreach (var g in groups)
            {
                var title = new Label
                {
                    Text = g.Title,
                    Location = new Point(S(10), y + S(6)),
                    AutoSize = true,
                    Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(130, 140, 155)
                };
                _menu.Controls.Add(title);
                y += S(26);
                foreach (var it in g.items)
                {
                    // Copied into locals so each Click handler captures its own key.
                    string key = it.key;
                    string label = it.label;
                    // Buttons start at S(8) and are S(20) narrower than the menu, leaving S(12) on
                    // the right.
                    var btn = UiStyle.MakeSoftButton(label, new Point(S(8), y), new Size(MenuWidth - S(20), S(34)));
                    btn.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
                    btn.TextAlign = ContentAlignment.MiddleLeft;
                    btn.Padding = new Padding(S(8), 0, 0, 0);
                    btn.Click += (s, e) => Show(key);
                    _menu.Controls.Add(btn);
                    _tabs.Add(btn);
                    _keys.Add(key);
                    y += S(38);
                }
                y += S(8);
            }
        }

        void LayoutHost()
        {
            // Skips layout while the client area has no width. Otherwise heights and widths are
            // floored so the host never shrinks below S(200).
            if (ClientSize.Width <= 0) return;
            _menu.Location = new Point(0, 0);
            _menu.Size = new Size(MenuWidth, Math.Max(S(100), ClientSize.Height));
            int x = MenuWidth + S(8);
            _host.Location = new Point(x, 0);
            _host.Size = new Size(Math.Max(S(200), ClientSize.Width - x), Math.Max(S(200), ClientSize.Height));
        }

        void Show(string key)
        {
            // Returns early only when the key is already current and its page exists.
            if (_current == key && _pages.ContainsKey(key)) return;
            if (!_pages.TryGetValue(key, out var page))
            {
                page = Build(key);
                page.Dock = DockStyle.Fill;
                _host.Controls.Add(page);
                _pages[key] = page;
            }
            // Hides every other built page, so exactly one page in _host is visible.
            foreach (var kv in _pages) kv.Value.Visible = kv.Key == key;
            _current = key;
            MarkTabs();
        }

        Control Build(string key)
        {
            // Order matters: three built-in panels first, then the static factory, then a log
            // list. A factory that returns null falls through.
            if (key == "loginhelp") return new LoginHelpPanel(_svc, _myId);
            if (key == "otp") return new OtpSetupPanel(_myId, "admin");
            if (key == "macblock") return new MacBlockPanel(_svc);
            var headview = HeadOfficePanelFactory?.Invoke(key, _svc, _myId);
            if (headview != null) return headview;

            var spec = AdminMiscService.Logs.FirstOrDefault(l => l.Key == key);
            // A Key of null means FirstOrDefault found no spec and returned the default value.
            if (spec.Key != null) return new LogListPanel(_svc, spec);
            // Placeholder for keys nothing above handles, for example head-office keys when no
            // factory is set.
            return new Label { Text = "이 화면은 본사 관리자 프로그램에서만 열 수 있습니다.", Font = new Font("맑은 고딕", 10.5f), ForeColor = Color.FromArgb(120, 130, 145), AutoSize = true, Location = new Point(20, 20) };
        }

        void MarkTabs()
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                // Highlights the tab whose key equals _current and resets all others.
                bool on = _keys[i] == _current;
                _tabs[i].BackColor = on ? UiStyle.Accent : Color.FromArgb(240, 244, 250);
                _tabs[i].ForeColor = on ? Color.White : UiStyle.TitleNavy;
                _tabs[i].Invalidate();
            }
        }
    }

    // 개별 공지 편집 — 문구·표시 타입을 관리자가 고른다.
    internal static class NoticeEditDialog
    {
        /// <summary>
        /// The task yields null when closed without save or clear, an empty string for clear, or
        /// the text, prefixed with "[안내] " when the checkbox is on. A lastAck adds one S(22) row,
        /// which shifts the height and every later y.
        /// </summary>
        public static Task<string> AskAsync(Form owner, string branchName, string current, (DateTime At, string By)? lastAck = null)
        {
            int S(int v) { return (int)(v * owner.CurrentDpi / 96f); }
            var dlg = UiStyle.MakeCardDialog(new Size(S(600), S(512) + (lastAck.HasValue ? S(22) : 0)));
            int y = UiStyle.AddCardBand(dlg, "📢", "개별 공지", UiStyle.Warning);
            dlg.Controls.Add(new Label { Text = branchName, Location = new Point(S(26), y + S(14)), AutoSize = true, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White });
            dlg.Controls.Add(new Label { Text = "이 지점이 로그인할 때 아래 문구가 뜹니다. (사용은 계속 됩니다)", Location = new Point(S(26), y + S(40)), AutoSize = true, Font = new Font("맑은 고딕", 9.0f), ForeColor = Color.FromArgb(110, 120, 135), BackColor = Color.White });
            if (lastAck.HasValue)
            {
                var a = lastAck.Value;
                dlg.Controls.Add(new Label { Text = "✅  매장이 확인함 — " + a.At.ToString("M월 d일 HH:mm") + (a.By.Trim().Length > 0 ? "  ·  " + Shorten(a.By, 34) : ""), Location = new Point(S(26), y + S(58)), AutoSize = true, Font = new Font("맑은 고딕", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(46, 125, 50), BackColor = Color.White });
            }
            dlg.Controls.Add(new Label { Text = "자주 쓰는 문구", Location = new Point(S(26), y + S(70) + (lastAck.HasValue ? S(22) : 0)), AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.White });
            // A current value of "0" is treated as no notice and opens an empty box.
            var box = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("맑은 고딕", 10f), Text = current.Trim() == "0" ? string.Empty : current.Trim() };
            int px = S(26), py = y + S(96) + (lastAck.HasValue ? S(22) : 0);
            // Chips flow left to right in S(110) steps and wrap once px passes S(480). At 96 DPI
            // they sit at 26, 136, 246, 356 and 466, so five fit per row.
            foreach (var (label, text) in Dalvavel.Core.Services.AdminBranchService.NoticePresets)
            {
                var chip = UiStyle.MakeSoftButton(label, new Point(px, py), new Size(S(104), S(32)));
                chip.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
                var t = text;
                // This handler sets the raw preset; the one added further down runs after it and
                // replaces the text with the unmarked form and sets the checkbox.
                chip.Click += (s, e) => box.Text = t;
                dlg.Controls.Add(chip);
                px += S(110);
                if (px > S(480)) { px = S(26); py += S(38); }
            }
            // 편집창의 [안내] 표식(키는 그대로, 한 번만 보여 주기)을 체크로 분리 → 박스에는 문장만 (저장 때 다시 붙인다)
            bool onceOften = Dalvavel.Core.Services.AdminBranchService.IsOncePerDayNotice(box.Text);
            box.Text = ForBox(box.Text);
            // If the last chip row holds chips (px > S(26)), the box goes S(46) below it; after an
            // exact wrap that row is empty and only S(8) is added.
            int by = py + (px > S(26) ? S(46) : S(8));
            dlg.Controls.Add(UiStyle.RoundCard(SetBounds(box, S(26), by, S(548), S(110)), 8, 3));
            var chkOnce = new CheckBox { Text = "안내성 공지 — 하루에 한 번만 보여 준다", Location = new Point(S(28), by + S(118)), AutoSize = true, Checked = onceOften, BackColor = Color.White, Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(70, 80, 95) };
            dlg.Controls.Add(chkOnce);
            dlg.Controls.Add(new Label { Text = "끄면 로그인할 때마다 뜹니다 (미납 독촉은 끈 채로 두세요)", Location = new Point(S(48), by + S(140)), AutoSize = true, Font = new Font("맑은 고딕", 9f), ForeColor = Color.FromArgb(130, 140, 155), BackColor = Color.White });
            // 표시 타입 프리셋이 고른 문구를 보고 알아서 체크(직접 친 문구는 손대지 않는다)
            foreach (Control c in dlg.Controls)
                if (c is Button pb && Dalvavel.Core.Services.AdminBranchService.NoticePresets.Any(p => p.Label == pb.Text))
                {
                    var t = Dalvavel.Core.Services.AdminBranchService.NoticePresets.First(p => p.Label == pb.Text).Text;
                    pb.Click += (s, e) =>
                    {
                        chkOnce.Checked = Dalvavel.Core.Services.AdminBranchService.IsOncePerDayNotice(t);
                        box.Text = ForBox(t);
                    };
                }

            string result = null;
            int bty = by + S(170);
            var save = UiStyle.MakeCardButton("공지 걸기", new Point(S(26), bty), new Size(S(180), S(46)), UiStyle.Warning);
            save.Click += (s, e) =>
            {
                // An empty box is rejected; removing a notice goes through the separate clear
                // button.
                if (box.Text.Trim().Length == 0)
                {
                    UiStyle.ShowNotice(dlg, "⚠️", "개별 공지", "공지 문구를 입력하세요.\n내리려면 [공지 내리기]를 누르세요.", UiStyle.Warning);
                    return;
                }
                // Strips any mark the user typed, so the prefix is not doubled when the checkbox
                // adds it back.
                string body = Dalvavel.Core.Services.AdminBranchService.StripNoticeMark(box.Text);
                result = chkOnce.Checked ? "[안내] " + body : body;
                dlg.Close();
            };
            dlg.Controls.Add(save);
            var clear = UiStyle.MakeSoftButton("공지 내리기", new Point(S(214), bty), new Size(S(160), S(46)));
            // An empty string means "take the notice down", distinct from null for cancel.
            clear.Click += (s, e) => { result = string.Empty; dlg.Close(); };
            dlg.Controls.Add(clear);
            var cancel = UiStyle.MakeSoftButton("취  소", new Point(S(382), bty), new Size(S(140), S(46)));
            cancel.Click += (s, e) => dlg.Close();
            dlg.Controls.Add(cancel);
            return UiStyle.ShowAsync(dlg, () => result, owner);
        }

        /// <summary>
        /// Turns line breaks into spaces and cuts longer text to n characters plus "…". A
        /// 40-character name with n = 34 keeps 34 characters; null becomes empty.
        /// </summary>
        static string Shorten(string s, int n)
        {
            s = (s ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= n ? s : s.Substring(0, n) + "…";
        }

        /// <summary>박스에 보여 줄 문구 — 줄바꿈은 텍스트 상자에 맞게 CRLF로 맞춘다</summary>
        static string ForBox(string s)
        {
            // 안내성 표식([안내])은 서버가 알아보는 키 — 박스에서는 체크 상자로 따로 보여 주고 저장 때 다시 붙인다
            string body = Dalvavel.Core.Services.AdminBranchService.StripNoticeMark(s);
            // Normalising to LF first keeps existing CRLF pairs from becoming "\r\r\n".
            return body.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Returns the same control so it can be positioned and passed inline to RoundCard.
        /// </summary>
        static Control SetBounds(Control c, int x, int y, int w, int h)
        {
            c.SetBounds(x, y, w, h);
            return c;
        }
    }
}
