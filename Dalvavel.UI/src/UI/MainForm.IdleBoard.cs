/*
 * Runs the idle board, an overlay on the search result grid that shows the PC state while no task
 * is running: drive card state and write speed, USB port advice, ping history, empty removable
 * slots and local disk usage. InitIdleBoard builds the board once and wires it to the form's
 * controls. UpdateIdleBoard is the single refresh point: it chooses visibility from _idleDismissed
 * and _updaterRunning and resets the board when the set of ready drives changes. A 3-second timer
 * drives IdleTick, which pings on a worker task. Drive-check results flow through
 * NoteIdleCardSpeed into NoteIdlePortHint and ShowPortBubble, while RemeasurePortAsync re-runs the
 * write test against the baseline stored in the _portBase fields.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Builds the board at most once: it returns at once if the board exists or the result
        /// group or grid is missing or disposed, so UpdateIdleBoard can call it on every pass. The
        /// board starts hidden, and UpdateIdleBoard decides when it appears.
        /// </summary>
        private void InitIdleBoard()
        {
            if (_idleBoard != null || grpSearchResults == null || grpSearchResults.IsDisposed || dgvModels == null || dgvModels.IsDisposed) return;
            // 진행상태 카드 자리에 대기판 - 검색결과 카드가 아래로 늘어나며 아래쪽 여유까지 함께 쓴다
            _idleBoard = new Dalvavel.UI.Forms.IdleBoard { Visible = false };
            // The board is a child of the results group and sits in front of the grid, so with the
            // grid's bounds copied onto it, it covers the result list exactly.
            grpSearchResults.Controls.Add(_idleBoard);
            _idleBoard.BringToFront();
            // Keeps the group's own caption so it can be restored when the board is hidden.
            _idleSearchTitle = grpSearchResults.Text;
            // 3초에 한 번 - 핑·드라이브 수 갱신
            _idleTick = new System.Windows.Forms.Timer();
            // The timer is only created here; UpdateIdleBoard starts and stops it as the board's
            // visibility flips.
            _idleTick.Interval = 3000;
            _idleTick.Tick += (object s, EventArgs e) => IdleTick();
            // Moving or resizing the grid re-runs UpdateIdleBoard, which copies the grid's new
            // bounds onto the board.
            dgvModels.SizeChanged += (object s, EventArgs e) => UpdateIdleBoard();
            dgvModels.LocationChanged += (object s, EventArgs e) => UpdateIdleBoard();
            ApplyBottomAnchorMargin(dgvModels, 30, ref _bottomAnchorMargin); // 대기판 기준으로 다시 잰다(아래가 남지 않게)
            // 다른 작업 시작(검색을 치거나 버튼을 누르거나) = 대기판 숨김
            // ★ 검색창 '입력 순간'이 아니라 '누르는 순간'에만 숨긴다 - 입력 순간에 숨기면 드라이브를 누르는 동안
            //   깜박인다(2026-12-10 대표 확인)
            txtSearchModel.MouseDown += (object s, MouseEventArgs e) => { if (e.Button == MouseButtons.Left) DismissIdleBoard("검색창을 누름"); };
            txtSearchModel.TextChanged += (object s, EventArgs e) => { UpdateIdleBoard(); };
            cmbSearchGubun.DropDown += (object s, EventArgs e) => DismissIdleBoard("검색구분을 누름");
            // While the list is dropped down, selection changes are ignored, because opening it
            // has already dismissed the board.
            cmbSearchGubun.SelectedIndexChanged += (object s, EventArgs e) => { if (cmbSearchGubun.DroppedDown) return; UpdateIdleBoard(); };
            btnSearchModel.Click += (object s, EventArgs e) => DismissIdleBoard("검색을 누름");
            // 대기판 버튼 = 기존 컨트롤 이벤트(같은 코드 경로) 사용
            _idleBoard.SearchClicked += (object s, EventArgs e) => { if (btnSearchModel.Enabled) btnSearchModel_Click(btnSearchModel, EventArgs.Empty); };
            _idleBoard.DiskClicked += (object s, EventArgs e) => { if (btnDriveCheck.Enabled) btnDriveCheck_Click(btnDriveCheck, EventArgs.Empty); };
            // The board's network button passes true, while the automatic measurements in
            // UpdateIdleBoard and IdleTick pass false.
            _idleBoard.NetClicked += (object s, EventArgs e) => MeasureIdleNetAsync(true);
            _idleBoard.PortRemeasureClicked += (object s, EventArgs e) => RemeasurePortAsync();
            _idleBoard.UsageClicked += (object s, bool neverNotify) => ShowDriveUsageHint(neverNotify);
        }

        /// <summary>
        /// Safe to call from any thread and as often as wanted. Any exception is swallowed, which
        /// leaves the board as it was.
        /// </summary>
        private void UpdateIdleBoard()
        {
            try
            {
                if (IsDisposed) return;
                // Re-posts itself to the UI thread and exits, so the rest always runs on the UI
                // thread.
                if (InvokeRequired) { BeginInvoke((Action)UpdateIdleBoard); return; }
                if (_loginAccount == null) return;   // ★ 로그인 전엔 대기판 채비만 - PC 현황(드라이브 카드 등)은 로그인 뒤에 띄운다
                LoadRecentWorkAsync(false);   // 최근작업기록 카드
                InitIdleBoard();
                var b = _idleBoard;
                if (b == null || b.IsDisposed) return;
                // Copied on every pass, so the board follows the grid whenever the grid moves.
                b.Bounds = dgvModels.Bounds;   // 대기판 자리 = 결과표 자리(결과표가 움직이면 따라간다)
                // 드라이브 변경 = 대기화면 재진입 - 드라이브가 바뀌면 대기판을 다시 띄운다
                var drives = cmbDrives.Items.OfType<DriveInfoModel>().Where(d => d.IsReady).ToList();
                // The signature is the ready drive letters joined by commas. Any change (a drive
                // inserted, removed or reordered) clears the dismissal, so the board comes back
                // for the new drive.
                string sig = string.Join(",", drives.Select(d => d.DriveLetter));
                if (sig != _idleDriveSig)
                {
                    _idleDriveSig = sig;
                    _idleDismissed = false;
                    var first = drives.FirstOrDefault();
                    // Normalises the first ready drive's letter: "F:\" loses the backslash, then
                    // the colon, and gets ":" added back, giving "F:". With no ready drive the
                    // letter is empty.
                    b.CardLetter = first == null ? "" : first.DriveLetter.TrimEnd('\\').TrimEnd(':') + ":";
                    b.CardTotal = first?.TotalSizeBytes ?? 0;
                    // Card state is None with no ready drive and Present otherwise. Speed, port
                    // hint and proof are cleared because they described the previous drive.
                    b.Card = first == null ? Forms.IdleBoard.CardState.None : Forms.IdleBoard.CardState.Present;
                    b.CardSpeed = ""; b.CardSpeedMeasuring = false; b.Port = Forms.IdleBoard.PortHint.None; b.PortProof = "";
                    // 옮긴 자리 버블은 그 드라이브의 것 - 드라이브가 바뀌면 버블과 뱃지 표시를 비운다
                    if (_portBubbleFor.Length > 0)
                    {
                        _portBubbleFor = "";
                        ShowInavi3dBubble(null, null, null, true, null, null);
                    }
                    // Start time for the 15-second Reading timeout that IdleTick checks.
                    _idleReadingSince = DateTime.Now;
                }
                // ★ 업데이트 중에는 대기판을 올리지 않는다(운영 2026-12-21: 업데이트 화면을 덮음)
                bool visible = !_idleDismissed && !_updaterRunning;
                // The work below runs only when visibility actually flips, so the caption, timer
                // start and network check are not repeated on every call.
                if (visible != b.Visible)
                {
                    b.Visible = visible;
                    // Hiding because the updater is running also clears a port bubble that is
                    // showing.
                    if (_updaterRunning && _portBubbleFor.Length > 0)
                    {
                        _portBubbleFor = "";
                        ShowInavi3dBubble(null, null, null, true, null, null);
                    }
                    FitMainBody();   // 대기판 켜짐/꺼짐에 따라 검색결과가 한 줄 넓어지는 분을 계기판에도 닿게(빈 행이 남던 부분)
                    if (visible)
                    {
                        b.BringToFront();
                        grpSearchResults.Text = "📊 지금 우리 매장 PC 상태";
                        _idleTicks = 0;
                        _idleTick?.Start();
                        // An immediate tick draws a ping point without waiting 3 s. Resetting
                        // _idleTicks makes the 60-second disk refresh count from the moment the
                        // board appears.
                        IdleTick();
                        RefreshIdleDisksAsync();
                        // The network measurement runs only when the last one is more than two
                        // hours old.
                        if (DateTime.Now - _idleNetAt > TimeSpan.FromHours(2)) MeasureIdleNetAsync(false);
                    }
                    else
                    {
                        // Restores the saved caption, or a default caption if the saved one was
                        // empty.
                        grpSearchResults.Text = _idleSearchTitle.Length > 0 ? _idleSearchTitle : "📋 검색결과목록";
                        _idleTick?.Stop();
                    }
                }
            }
            catch { }
        }

        // 대기화면 = 검색결과 카드가 진행상태 카드 자리까지 내려가고 진행상태는 숨김(키오스크 화면)
        private void ApplyIdleBoardSpan()
        {
            // Does nothing unless both the progress group and the results group exist and are not
            // disposed.
            if (grpProgress == null || grpProgress.IsDisposed || grpSearchResults == null || grpSearchResults.IsDisposed) return;
            var b = _idleBoard;
            if (b != null && !b.IsDisposed && b.Visible)
            {
                // ★ 밑변은 진행상태 밑변으로만 못 박는다
                int bottom = grpProgress.Bottom;
                // _idleHidProgress records that this method hid the progress group, so the else
                // branch shows it again only when this method was the one that hid it.
                if (!_idleHidProgress) { grpProgress.Visible = false; _idleHidProgress = true; }
                // Stretches the results group down to the progress group's bottom only if the new
                // height would exceed Px(100). For example, with a top of 200, a bottom of 250 and
                // Px(100)=100, the check 250 > 300 fails and the height stays as it is.
                if (bottom > grpSearchResults.Top + Px(100)) grpSearchResults.Height = bottom - grpSearchResults.Top;
            }
            else if (_idleHidProgress)
            {
                _idleHidProgress = false;
                grpProgress.Visible = true;
            }
        }

        // 다른 작업이 시작되면 대기판을 내린다(목록이 보이게) - 한 번 내려가면 유지
        // ★ 내림 사유는 로그에 남긴다
        private void DismissIdleBoard(string why)
        {
            // Once dismissed, further calls do nothing until ResetIdleBoard runs or the drive
            // signature changes.
            if (_idleDismissed) return;
            _idleDismissed = true;
            var b = _idleBoard;
            // Logs the reason only when the board was actually on screen.
            if (b != null && b.Visible) AppendLog("[상황판] 목록으로 바꿨습니다 (" + why + ").");
            UpdateIdleBoard();
        }
        private void ResetIdleBoard()
        {
            // Clears the dismissal; UpdateIdleBoard still keeps the board hidden while the updater
            // runs.
            _idleDismissed = false;
            UpdateIdleBoard();
        }

        // 드라이브 체크 결과 → 대기판 읽히는 중 / 카드 확인 / 오류를 대기판에 반영
        private void NoteIdleCardSpeed(string text, Color color)
        {
            var b = _idleBoard;
            if (b == null || b.IsDisposed) return;
            // A status text containing the measuring marker only sets the measuring flag and keeps
            // the previous speed on the board.
            b.CardSpeedMeasuring = text.Contains("재는 중");
            if (b.CardSpeedMeasuring) return;
            string core = text.Replace("💾 ", "");
            int sp = core.IndexOf(' ');
            // Strips the icon, then a drive prefix. For example, "💾 F: 12.3MB/s" becomes "F:
            // 12.3MB/s"; the first word "F:" ends with a colon, so the text becomes "12.3MB/s". A
            // text with no space is kept whole.
            if (sp > 0 && core.Substring(0, sp).EndsWith(":")) core = core.Substring(sp + 1);   // "F: " 머리 제거
            b.CardSpeed = core; b.CardSpeedColor = color;
            // Each new speed also recomputes the port hint from the stored probe results.
            NoteIdlePortHint();
        }

        // 대기판 '메모리·PC 자리' 칸 = 계기판이 가진 판단 그대로
        private void NoteIdlePortHint()
        {
            var b = _idleBoard;
            if (b == null || b.IsDisposed) return;
            try
            {
                char letter = '\0';
                // If the drive lookup fails, the letter stays '\0', which forces the global result
                // below.
                try { letter = SelectedDriveLetter(); } catch { }
                UsbSpeedProbe.Result r;
                // Prefers the probe result stored for the selected letter and falls back to the
                // last global result.
                r = (letter != '\0' && _speedByLetter.TryGetValue(letter, out var byLetter)) ? byLetter : _speedResult;
                // Without a probe result or a port survey no advice can be given, so the hint is
                // None.
                if (r == null || _portSurvey == null) { b.Port = Forms.IdleBoard.PortHint.None; return; }
                // 대기판 - 메모리가 붙은 자리를 숫자로 보여 준다
                b.PortLink = r.Link; b.PortWrite = r.WriteMBps;
                // 대기판 - 판단의 근거(장치 이름)
                b.PortDevice = (r.Device ?? "").Trim();
                // The baseline is taken on the first result for a letter, or when the stored link
                // is empty. Later calls for the same letter keep it, so RemeasurePortAsync can
                // compare against the state before the reader was moved.
                if (_portBaseLetter != letter || _portBaseLink.Length == 0)
                {
                    _portBaseLetter = letter; _portBaseLink = r.Link;
                    _portBaseSlow = r.SuperCapableButSlow || r.ThroughSlowHub; _portBaseWrite = r.WriteMBps;
                }
                // Maps the probe's advice to a board hint; any advice value not listed counts as
                // Good.
                b.Port = UsbSpeedProbe.ReaderAdvice(r, _portSurvey) switch
                {
                    UsbSpeedProbe.Advice.MoveToFasterPort => Forms.IdleBoard.PortHint.MoveToBluePort,
                    UsbSpeedProbe.Advice.NoFasterPortHere => Forms.IdleBoard.PortHint.NoFastPort,
                    UsbSpeedProbe.Advice.TryAnotherPort => Forms.IdleBoard.PortHint.TryAnotherPort,
                    UsbSpeedProbe.Advice.ReaderSlow => Forms.IdleBoard.PortHint.ReaderIsSlow,
                    _ => Forms.IdleBoard.PortHint.Good
                };
            }
            catch { b.Port = Forms.IdleBoard.PortHint.None; }
            // Also reached after a failure sets None, in which case ShowPortBubble returns at
            // once.
            ShowPortBubble();
        }

        // 계기판이 자리를 옮기라고 말할 때 대기판 자리칸 옆에 풍선으로 띄운다(2026-12-20 대표). '그냥 할게요'로 끈다.
        private void ShowPortBubble()
        {
            var b = _idleBoard; if (b == null || b.IsDisposed) return;
            // Only advice hints get a bubble; None and Good never do.
            if (b.Port == Forms.IdleBoard.PortHint.None || b.Port == Forms.IdleBoard.PortHint.Good) return;
            if (IsGlobalBusy) return;   // ★ 설치·검사·감지 중에는 고객에게 자리 조언 말풍선을 띄우지 않는다
            // 풍선은 드라이브+용량이 바뀔 때만 띄운다 - 재는 중 핑·용량 갱신이 반복돼도 끈 것이 무력화되지 않게
            string key = b.CardLetter + "|" + b.CardTotal + "|" + b.Port;
            if (_portBubbleFor == key) return;
            // The persistent off-key identifies the reader by hint plus device name, or by link
            // type when the name is empty. This lets a dismissal survive restarts.
            var offKey = b.Port + "@" + (b.PortDevice.Length > 0 ? b.PortDevice : b.PortLink);  // 자리는 장치 이름(없으면 연결 종류)으로 식별한다
            if (new AppSettingsService().IsPortHintOff(offKey)) return;   // 이 PC의 이 종류는 이미 껐습니다
            // The key is recorded before the bubble is shown, so re-entrant calls see it as
            // already shown.
            _portBubbleFor = key;
            // A negative write speed means no measurement, so only the link type is shown.
            string speedNote = b.PortWrite >= 0 ? $"지금 {b.PortLink} 자리 · 쓰기 {b.PortWrite:0.0}MB/s" : $"지금 {b.PortLink} 자리";
            // Only MoveToBluePort and TryAnotherPort get an action label; the other hints get
            // null, which gives no re-measure button.
            var (tipBody, tipActionLabel) = b.Port switch
            {
                Forms.IdleBoard.PortHint.MoveToBluePort => ("파란 USB 자리로 옮기면 더 빠릅니다\n" + speedNote + "\n파란색 자리로 옮겨 꽂으면 1.35배쯤 빨라집니다.\n★ 끝까지 한 번에 꾹 꽂으세요 - 천천히 꽂으면 2.0 으로 붙습니다.", "옮겼어요 · 다시 재기"),
                Forms.IdleBoard.PortHint.TryAnotherPort => ("USB 2.0 으로 붙어 있습니다\n" + speedNote + "\n다른 USB 자리(되도록 PC 뒷면)에 바꿔 꽂아 보세요.\n자리를 바꿔도 2.0 이면 리더기가 2.0 입니다.", "바꿔 꽂았어요 · 다시 재기"),
                Forms.IdleBoard.PortHint.ReaderIsSlow => ("리더기가 USB 2.0 입니다\n" + speedNote + "\n자리를 옮겨도 그대로입니다 - 리더기가 2.0 이라서요.\nUSB 3.0 리더기로 바꾸면 빨라집니다(평균 10 → 21MB/s).", null),
                _ => ("이 PC 에는 USB 3.0 자리가 없습니다\n" + speedNote + "\n리더기는 3.0 인데 옮길 자리가 없습니다 - PC 쪽 한계입니다.", null)
            };
            // 끄는 법을 말풍선 안에 직접 안내
            tipBody += "\n[그냥 할게요] 를 누르면 이 리더기에서는 다시 띄우지 않습니다.";
            // The action button re-runs the measurement, and the dismiss button stores the
            // off-key.
            ShowInavi3dBubble(tipBody, tipActionLabel,
                tipActionLabel == null ? (EventHandler)null : (s, e) => _ = RemeasurePortAsync(),
                false, "그냥 할게요", (s, e) => DismissPortHint(offKey));
        }

        // 자리 안내 '그냥 할게요' - 이 드라이브에서는 다시 안 띄운다
        private void DismissPortHint(string offKey)
        {
            try
            {
                // Stores the off-key so that IsPortHintOff blocks this bubble afterwards. Any
                // failure in saving, logging or reporting is swallowed.
                new AppSettingsService().SetPortHintOff(offKey);
                AppendLog($"[메모리 속도] 자리 안내를 껐습니다 - {offKey} (이 리더기에서는 다시 안 띄웁니다).");
                new BranchEventService().LogAsync("card_speed", _loginAccount?.Id ?? "(로그인전)", "자리 안내 끔", offKey, true);
            }
            catch { }
        }

        private async Task RemeasurePortAsync()
        {
            var b = _idleBoard; if (b == null || b.IsDisposed) return;
            // The flag blocks overlapping runs and is cleared in finally, even on failure.
            if (b.PortRemeasuring) return;
            char letter = '\0'; try { letter = SelectedDriveLetter(); } catch { }
            if (letter == '\0') { AppendLog($"[메모리 속도] 다시 재기 - 꽂힌 메모리를 못 찾았습니다."); return; }
            if (IsGlobalBusy) { AppendLog($"[메모리 속도] 지금은 설치 중이라 다시 재지 않습니다 - 끝난 뒤에 눌러 주세요."); return; }
            // Baseline values are used only when recorded for the same letter. -1 means there is
            // no "before" figure, and an empty link means no baseline.
            double before = (_portBaseLetter == letter && _portBaseWrite >= 0) ? _portBaseWrite : -1;
            bool baseSlow = _portBaseLetter == letter && _portBaseSlow;
            string baseLink = _portBaseLetter == letter ? _portBaseLink : "";
            b.PortRemeasuring = true; b.PortProof = "";
            try
            {
                var r = await Task.Run(() =>
                {
                    var x = UsbSpeedProbe.LinkFor(letter);
                    // Busy is checked after the link query and before any write, so no test data
                    // is written once an install has started.
                    if (IsGlobalBusy) { x.WriteNote = "설치가 시작돼 건너뜀"; return x; }   // 시작 경계 검사
                    UsbSpeedProbe.MeasureWrite(letter, x, 4, 8);
                    // 의심 재잼 - 느리게 나오면 한 번 더 잰 뒤 큰 값으로 판정한다
                    double first = x.WriteMBps;
                    // A suspiciously slow first result (0 to under 25 MB/s) is measured again
                    // after 1.5 s and the larger value kept. For example, 12.0 then 18.5 keeps
                    // 18.5 and notes both figures. If the second run fails, the first value is
                    // restored. If busy starts during the wait, the first value is returned.
                    if (first >= 0 && first < 25 && !IsGlobalBusy) { Thread.Sleep(1500); if (IsGlobalBusy) return x; UsbSpeedProbe.MeasureWrite(letter, x, 4, 8); if (x.WriteMBps >= 0) { var second = x.WriteMBps; x.WriteMBps = Math.Max(first, second); x.WriteNote = (x.WriteNote.Length > 0 ? x.WriteNote + " · " : "") + $"두 번 잼 {first:0.0}/{second:0.0}"; } else x.WriteMBps = first; }
                    return x;
                });
                // Stored both per letter and globally, and NoteIdlePortHint then reads these
                // values.
                _speedByLetter[letter] = r;
                _speedResult = r;   // 계기판이 다시 읽을 소재
                // The port survey is taken only once, the first time it is missing.
                if (_portSurvey == null) _portSurvey = UsbSpeedProbe.PortSurvey(3);   // 대기화면 판단이 쓸 자리 조사
                b.PortLink = r.Link; b.PortWrite = r.WriteMBps;
                b.PortDevice = (r.Device ?? "").Trim();
                // The baseline is not overwritten here, because it already belongs to this letter
                // unless its link was empty.
                NoteIdlePortHint();   // 새로 잰 값으로 판단을 다시 그린다
                bool movedAndSameSpeed = r.SuperCapableButSlow || r.ThroughSlowHub;
                bool fasterNow = r.Link.StartsWith("USB 3");
                // 협상 속도가 올랐거나 느린 자리에서 벗어났으면 자리가 바뀐 것으로 본다
                bool movedOrFaster = (baseSlow && !movedAndSameSpeed) || (!baseLink.StartsWith("USB 3") && fasterNow);
                string prf;
                // Messages are checked in order: install skip, failed write (the reason is taken
                // from the note), stopped for slowness, moved, and otherwise same place.
                if (r.WriteNote.Contains("설치가 시작돼")) prf = "설치가 시작돼 재지 않았어요 - 끝난 뒤에 눌러 주세요";
                else if (r.WriteMBps < 0) prf = r.WriteNote.Contains("쓰기 금지") ? "메모리가 쓰기 금지예요 (옆면 스위치)"
                    : r.WriteNote.Contains("빈 공간") ? "메모리에 빈 자리가 없어 못 쟀어요"
                    : r.WriteNote.Contains("준비안됨") ? "메모리를 못 읽어요 - 다시 꽂아 주세요"
                    : "메모리에 쓸 수 없어 못 쟀어요";
                else if (r.WriteNote.Contains("넘어 멈춤")) prf = $"메모리가 아주 느려요 ({r.WriteMBps:0.0}MB/s) - 메모리 쪽 문제예요";
                else if (movedOrFaster) prf = "자리가 바뀌었어요 · " + r.Link + (before > 0 ? $" · {r.WriteMBps / before:0.0}배 ({before:0.0} → {r.WriteMBps:0.0}MB/s)" : $" · {r.WriteMBps:0.0}MB/s");
                else prf = "아직 같은 자리예요 (" + r.Link + (movedAndSameSpeed ? " · 느린 자리" : "") + ") · 뺐다가 끝까지 꾹 꽂아 주세요";
                b.PortProof = prf;
                // 풍선으로도 알린다
                bool okRetry = !movedOrFaster && r.WriteMBps >= 0;
                ShowInavi3dBubble(prf + (okRetry ? "\n끝까지 꾹 꽂은 뒤 다시 눌러 보세요." : ""), okRetry ? "다시 재기" : null,
                    okRetry ? (EventHandler)((s, e) => _ = RemeasurePortAsync()) : null, false, okRetry ? "그냥 할게요" : null, null);
                AppendLog($"[메모리 속도] 자리 옮겨 다시 재기 - {prf} · " + UsbSpeedProbe.Describe(r));
                // The reported event's success flag is whether the reader moved.
                new BranchEventService().LogAsync("card_speed", _loginAccount?.Id ?? "(로그인전)", $"{letter}: 자리 옮겨 다시 재기", (before > 0 ? $"전 {before:0.0} → 후 {r.WriteMBps:0.0}MB/s · " : "") + (movedOrFaster ? "자리 바뀜 · " : "같은 자리 · ") + UsbSpeedProbe.Describe(r), movedOrFaster);
            }
            catch (Exception ex) { AppendLog($"[메모리 속도] 다시 재기 실패: " + ex.Message); }
            finally { b.PortRemeasuring = false; }
        }

        /// <summary>
        /// Leaves None untouched because there is no drive. A reason containing the empty-card
        /// marker gives MissingDb6; any other reason gives FailedOther.
        /// </summary>
        private void NoteIdleCardState(string why)
        {
            var b = _idleBoard;
            if (b == null || b.IsDisposed || b.Card == Forms.IdleBoard.CardState.None) return;
            b.Card = why.Contains("빈 카드") ? Forms.IdleBoard.CardState.MissingDb6
                   : Forms.IdleBoard.CardState.FailedOther;
        }

        private void IdleTick()
        {
            var b = _idleBoard;
            // Does nothing while the board is hidden, even if a timer tick arrives late.
            if (b == null || b.IsDisposed || !b.Visible) return;
            // ★ 창이 최소화인 동안은 핑·계기판 재기를 하지 않는다(2026-12-21) - 창 복귀 때 다시 재어도 늦지 않다
            if (WindowState == FormWindowState.Minimized) return;
            _idleTicks++;
            // Reading falls back to Present once 15 s have passed since the drive change recorded
            // _idleReadingSince.
            if (b.Card == Forms.IdleBoard.CardState.Reading && DateTime.Now - _idleReadingSince > TimeSpan.FromSeconds(15))
                b.Card = Forms.IdleBoard.CardState.Present;   // 읽히는 중이 15초 넘게 이어지면 되돌린다
            // 20 ticks × 3 s = 60 s between disk refreshes.
            if (_idleTicks % 20 == 0) RefreshIdleDisksAsync();   // 60초마다 드라이브 용량
            if (DateTime.Now - _idleNetAt > TimeSpan.FromHours(2)) MeasureIdleNetAsync(false);
            ProbeVendorsIfDue();
            // Skips this tick's ping while the previous one is still running. A ping can take
            // about 3 s (1.5 s ICMP plus 1.5 s TCP).
            if (Interlocked.Exchange(ref _idlePingBusy, 1) == 1) return;
            Task.Run(() =>
            {
                try
                {
                    int ms = PingOnce();
                    int slots = 0;
                    // Removable drives that are not ready are counted as empty slots. If
                    // enumeration fails, the count reached so far is kept.
                    try { foreach (var dv in System.IO.DriveInfo.GetDrives()) if (dv.DriveType == System.IO.DriveType.Removable && !dv.IsReady) slots++; } catch { }
                    // Applied on the UI thread. Failed pings (-1) are recorded too, and only the
                    // latest 40 values are kept, with the oldest removed first.
                    BeginInvoke((Action)(() => { if (b.IsDisposed) return; b.Pings.Add(ms); while (b.Pings.Count > 40) b.Pings.RemoveAt(0); b.EmptySlots = slots; }));
                }
                catch { }
                finally { Interlocked.Exchange(ref _idlePingBusy, 0); }
            });
        }

        // 핑 주소(환경설정 PingHost, 기본 1.1.1.1) ICMP는 흔히 막혀 있어 실패하면 TCP 443 연결 시간을 지연 지표로 쓴다
        private static int PingOnce()
        {
            // The host is read from settings on every call, so a change takes effect on the next
            // ping.
            string host = new AppSettingsService().Load().PingHost;
            try
            {
                using (var p = new System.Net.NetworkInformation.Ping())
                {
                    var rep = p.Send(host, 1500);
                    // Only a successful ICMP reply returns its round trip; any other status falls
                    // through to TCP.
                    if (rep.Status == System.Net.NetworkInformation.IPStatus.Success) return (int)rep.RoundtripTime;
                }
            }
            catch { }
            try
            {
                var sw = Stopwatch.StartNew();
                using (var c = new System.Net.Sockets.TcpClient())
                {
                    var t = c.ConnectAsync(host, 443);
                    t.ContinueWith(x => { var e = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);  // 관찰하지 않은 예외가 남지 않게
                    // Returns the TCP connect time if the connection finishes within 1.5 s. A
                    // refused connect makes Wait throw, which the catch turns into -1.
                    if (t.Wait(1500)) return (int)sw.ElapsedMilliseconds;
                }
            }
            catch { }
            // -1 means both methods failed.
            return -1;
        }

        /// <summary>
        /// Drive enumeration runs off the UI thread; when the call starts on the UI thread, the
        /// await resumes there before the rows are assigned. Any failure keeps the previous list.
        /// </summary>
        private async Task RefreshIdleDisksAsync()
        {
            try
            {
                var rows = await Task.Run(() => DriveService.LocalFixedDrives()
                    .Select(d => new Forms.IdleBoard.DiskRow(d.Name.TrimEnd('\\'), d.TotalSize, d.AvailableFreeSpace)).ToList());
                var b = _idleBoard;
                if (b != null && !b.IsDisposed) b.Disks = rows;
            }
            catch { }
        }

        // 아이나비 유료(시간쿠폰 등) 감시 - 꺼진 채 10초가 지나거나 30분이 지나면 끝낸다
        private void StartInaviPaidWatch(NaviModelItem model)
        {
            // The close-hold flag is reset even when a watch is already running.
            _inaviBrowserCloseHeld = false;
            // Only one watcher runs at a time; the flag returns to 0 in finally.
            if (Interlocked.CompareExchange(ref _inaviPaidWatchRunning, 1, 0) != 0) return;  // 이미 감시 중
            _ = Task.Run(async () =>
            {
                try
                {
                    var until = DateTime.Now.AddMinutes(30);
                    await Task.Delay(3000);
                    int goneTicks = 0;
                    while (DateTime.Now < until && !IsDisposed)
                    {
                        if (!InaviRunning())
                        {
                            // goneTicks counts consecutive passes, about 1 s apart, with no
                            // matching process. Ten in a row end the watch, and any running pass
                            // resets the count.
                            if (++goneTicks >= 10) return;   // 꺼진 채 10초 - 감시 종료
                        }
                        else goneTicks = 0;
                        bool popup = WindowAutomationService.FindInaviVoucherUsedUpPopup() != IntPtr.Zero;
                        if (popup)
                        {
                            await Task.Delay(800);   // 팝업이 그대로 있는지 한 번 더 확인
                            // If the popup vanished within 800 ms, the loop continues at once
                            // without the 1-second delay.
                            if (WindowAutomationService.FindInaviVoucherUsedUpPopup() == IntPtr.Zero) continue;
                            var tcs = new TaskCompletionSource<bool>();
                            // The handler runs on the UI thread. The completion source makes the
                            // background loop wait for it, so only one popup is handled per watch.
                            BeginInvoke((Action)(async () =>
                            {
                                try { await HandleInaviPaidAsync(model); }
                                catch (Exception ex) { AppendLog("[아이나비] 유료 모델 안내 처리 중 문제: " + ex.Message); }
                                finally { tcs.TrySetResult(true); }
                            }));
                            await tcs.Task;
                            return;
                        }
                        await Task.Delay(1000);
                    }
                }
                catch { }
                finally { Interlocked.Exchange(ref _inaviPaidWatchRunning, 0); }
            });
        }

        private static bool InaviRunning()
        {
            try
            {
                // Matches process names by prefix, ignoring case. A process whose name cannot be
                // read counts as no match.
                return System.Diagnostics.Process.GetProcesses().Any(p =>
                {
                    try { return p.ProcessName.StartsWith("INAVI", StringComparison.OrdinalIgnoreCase); } catch { return false; }
                });
            }
            catch { return true; }   // 확인 실패는 켜진 것으로 본다(닫힘으로 오판하지 않게)
        }

        private void LogClockShift(string detail, bool ok)
        {
            // Sends a branch event, using the branch id or a pre-login placeholder, and swallows
            // any exception.
            try { new BranchEventService().LogAsync("vendor_browser", BranchEventService.BranchId ?? "(로그인전)", "아이나비|표시계로그인", detail, ok); }
            catch { }
        }
    }
}
