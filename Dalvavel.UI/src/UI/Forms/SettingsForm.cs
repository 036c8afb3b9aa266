using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// ⚙ 환경설정 창 — 안내 문구들이 가리키는 것만 둔다: 사용자정보수정·이메일 등록·지점변경신청, 다운로드 경로,
/// 업데이트 뒤 지도 프로그램 두기, 음성 안내, 최근 작업 표시. 값은 AppSettingsService(settings.json)에 저장한다.
/// 알림 카드와 "최근 작업 표시" 바뀜 알림은 여러 창이 나눠 쓴다.
/// </summary>
public class SettingsForm : Form
{
    /// <summary>최근 작업 표시 설정이 바뀌면 울린다. 듣는 쪽은 창이 닫힐 때 떼어 낸다(정적 이벤트).</summary>
    public static event Action? RecentWorkChanged;

    /// <summary>
    /// 알림 카드(모달). title 앞의 그림 글자("✅  ", "⚠  ")는 띠의 그림으로, 나머지는 제목으로 쓴다.
    /// accent 는 띠 색. owner 가 없거나 닫혔으면 화면 가운데 맨 위에 띄운다.
    /// </summary>
    public static void ShowInfoCard(IWin32Window? owner, string title, string message, Color accent)
    {
        var (icon, text) = UiStyle.SplitTitleIcon(title);
        UiStyle.ShowNotice(owner, icon, text, message ?? "", accent);
    }

    int S(int v) => (int)(v * this.CurrentDpi / 96f);

    readonly AppSettingsService _store = new();
    readonly TextBox _path;
    readonly CheckBox _keepVendor, _voice, _recent;

    /// <summary>openUserInfo: 사용자정보수정 창을 여는 일(메인 창의 ShowBranchInfoWindow).</summary>
    public SettingsForm(string branchId, string branchName, FormMailService mail, DatabaseService db, Action openUserInfo)
    {
        Text = "환경설정";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        Font = UiStyle.BaseFont;
        ClientSize = new Size(S(520), S(400));
        int y = UiStyle.AddCardBand(this, "⚙", "환경설정", UiStyle.Accent) + S(18);

        // 계정 — 사용자정보수정 · 이메일 등록 · 지점변경신청
        void Account(string text, int x, Action open)
        {
            var b = UiStyle.MakeCardButton(text, new Point(S(x), y), new Size(S(150), S(38)), UiStyle.Accent);
            b.Click += (_, _) => open();
            Controls.Add(b);
        }
        Account("사용자정보수정", 24, openUserInfo);
        Account("이메일 등록", 185, () => EmailSetupDialog.Ask(this, mail, db, branchId, branchName));
        Account("지점변경신청", 346, () => new OwnershipChangeForm(branchId).Show(Owner));
        y += S(60);

        DalvavelSettings s = _store.Load();
        Controls.Add(UiStyle.MakeFieldLabel("다운로드 경로", new Point(S(24), y + S(4))));
        _path = UiStyle.MakeField(new Point(S(140), y), S(356));
        _path.Text = s.DownloadPath;
        Controls.Add(_path);
        y += S(46);

        CheckBox Check(string text, bool on)
        {
            var c = new CheckBox { Text = text, Checked = on, AutoSize = true, Location = new Point(S(24), y), BackColor = Color.White };
            Controls.Add(c);
            y += S(32);
            return c;
        }
        _keepVendor = Check("업데이트를 마친 뒤에도 지도 프로그램을 닫지 않고 그대로 둡니다", s.KeepVendorAfterDone);
        _voice = Check("음성 안내 (로그인 인사말·업그레이드·종료 안내)", s.GreetingVoice);
        _recent = Check("최근 작업 표시", s.RecentWork);
        y += S(14);

        var save = UiStyle.MakeCardButton("저  장", new Point(S(110), y), new Size(S(140), S(42)), UiStyle.Accent);
        save.Click += (_, _) => Save();
        Controls.Add(save);
        var close = UiStyle.MakeCardButton("닫  기", new Point(S(270), y), new Size(S(140), S(42)), UiStyle.CancelGray);
        close.Click += (_, _) => Close();
        Controls.Add(close);
        ClientSize = new Size(S(520), y + S(64));
        UiStyle.RoundifyFields(this, UiStyle.FieldFill);
    }

    // 한 번에 저장하고 닫는다. 최근 작업 표시가 바뀌었으면 그림 칸들에 알린다.
    void Save()
    {
        DalvavelSettings s = _store.Load();
        bool recentChanged = s.RecentWork != _recent.Checked;
        s.DownloadPath = _path.Text.Trim();
        s.KeepVendorAfterDone = _keepVendor.Checked;
        s.GreetingVoice = _voice.Checked;
        s.RecentWork = _recent.Checked;
        if (!_store.Save(s))
        {
            UiStyle.ShowNotice(this, "❗", "환경설정", "저장하지 못했습니다. 잠시 후 다시 해보세요.", UiStyle.Danger);
            return;
        }
        if (recentChanged) RecentWorkChanged?.Invoke();
        Close();
    }
}
