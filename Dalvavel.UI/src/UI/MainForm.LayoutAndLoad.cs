using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        // 실시간 날씨 (사이드 날씨판·인사말에 쓴다)
        private WeatherInfo? _weather;

        // ═══════════════════════════════════════════════════════════════
        //  본체 바닥 버튼 줄 - 한 줄에 5개가 늘 딱 맞게 탭 폭을 고른다
        // ═══════════════════════════════════════════════════════════════
        private void MoveButtonsIntoProgress()
        {
            try
            {
                // The flag is set before any work, so the Resize and VisibleChanged handlers below
                // are attached only once. A later call returns at once, even if an earlier call
                // threw partway and the catch swallowed it.
                if (_bodyLayoutReady) return;
                _bodyLayoutReady = true;

                // 버튼 줄은 본체(pnlMainBody)의 바닥 끝에 놓는다 - 바닥 안내 줄에 매달려 있던 것을 그 줄과 갈라서,
                // 전면 안내 때 바닥 안내 줄만 상단 안내판 자리로 올리고 이 줄은 그대로 둔다(겹쳐지던 것 해소).
                pnlBottomBar.Dock = DockStyle.Bottom;
                if (pnlBottomBar.Parent != pnlMainBody)
                {
                    pnlBottomBar.Parent?.Controls.Remove(pnlBottomBar);
                    pnlMainBody.Controls.Add(pnlBottomBar);
                }
                _bannerPanel?.SendToBack();            // 상단 안내판이 하단 바에 가리지 않도록

                // 본체 좌우 여백 유지 + 위아래 여백
                pnlMainBody.Padding = new Padding(
                    pnlMainBody.Padding.Left,                    // 진입 시 본체 박스폭과 맞춤
                    Px(6),
                    pnlMainBody.Padding.Right,                   // 진입 시 본체 박스폭과 맞춤
                    Px(6));
                // Dock must be None because FitMainBody places these groups with SetBounds. A Fill
                // dock would override those bounds on the next layout pass.
                grpSearchResults.Dock = DockStyle.None;        // Fill 해제 — 위치/크기 수동 관리
                grpProgress.Dock = DockStyle.None;
                grpProgress.Padding = new Padding(
                    grpProgress.Padding.Left, grpProgress.Padding.Top, grpProgress.Padding.Right,
                    Px(10)); // 4 → 10 : 안내창을 바 위쪽에 남기고 분리(안내창이 바에 겹쳐지던 것)
                // 로그창은 바닥에 붙이지 않고 위아래 여백을 둔다 - 로그창이 바 위에 매달려 있으면 본체 안쪽 끝이
                // 판이랑 붙었다 (창이 작아지면 바닥에 붙어 눌리는 일은 FitMainBody가 따로 막는다)
                txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

                grpProgress.Resize += (_, _) => bpi();

                // Run once now, since Resize fires only when the size actually changes.
                bpi();
                pnlMainBody.Resize += (_, _) => FitMainBody();
                // Refit when the body becomes visible, because sizes read while hidden can fall
                // under FitMainBody's minimums and make it skip.
                pnlMainBody.VisibleChanged += (_, _) => { if (pnlMainBody.Visible) FitMainBody(); };
                // 하단 버튼은 창폭에 맞춰 늘 딱 맞게 다시 나눈다
                pnlBottomBar.Resize += (_, _) => LayoutBottomBar();
                // This may return early while the bar is still narrow. The Resize handler above
                // redoes it once the width is real.
                LayoutBottomBar();

                prgBar.Visible = false;
                lblStatus.Top = prgBar.Top + Px(2);                    // 중앙에 맞춤
                lblStatus.Font = new Font("맑은 고딕", 10f);
                lblStatus.ForeColor = Color.FromArgb(52, 68, 92);
            }
            catch (Exception) { }
        }

        // 본체 하단 5개 버튼 - 창폭을 5칸으로 나눠 딱 맞게
        private void LayoutBottomBar()
        {
            var btns = new[] { btnHdkia, btnMyInavi3d, btnFormatDrive, btnRefreshDrives, btnStartUpdate };
            if (Array.Exists(btns, b => b == null)) return;          // 버튼이 아직 없으면 손대지 않는다

            int barW = pnlBottomBar.ClientSize.Width;
            if (barW < Px(400)) return;                              // Dock 잡히기 전 초기 0은 건드리지 않는다

            // Without a Right anchor, a wider bar does not stretch the buttons on its own. The
            // Resize handler lays them out again.
            foreach (var b in btns) b.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // Clamped at 0 so the left margin is never negative.
            int x0 = (grpDriveInfo is { IsDisposed: false } g)
                ? Math.Max(0, g.Left - pnlBottomBar.Left)   // 드라이브 구간과 같은 왼쪽 금
                : Px(6);       // 본체 안쪽 여유
            int gap = Px(10);                                        // 버튼 사이 틈
            // Width left for the five buttons after both side margins and four gaps. With barW
            // 1000, x0 6 and gap 10, that is 1000 - 12 - 40 = 948, so slot = 189.
            int width = barW - x0 * 2 - gap * (btns.Length - 1);
            if (width < Px(200)) return;                             // 너무 눌린 상태면 손대지 않는다

            int slot = width / btns.Length;                          // 한 줄에 늘 5개가 딱 맞는 폭
            int x = x0;
            for (int i = 0; i < btns.Length; i++)
            {
                btns[i].Left = x;
                // The last button takes barW - x0 - x instead of slot, so its right edge sits
                // exactly x0 from the bar edge and absorbs the pixels lost to integer division.
                // With barW 1000, x0 6 and gap 10, the last x is 6 + 4*199 = 802, so its width is
                // 1000 - 6 - 802 = 192, which is 189 plus 3.
                btns[i].Width = i == btns.Length - 1 ? barW - x0 - x : slot;  // 마지막은 여유까지 채움
                x += slot + gap;
            }
        }

        // ═══════════════════════════════════════════════════════════════
        //  중앙 피팅바디(2단 스플리트) 실제 크기 잡기 — 창을 키우면 빈 곳 없이 채운다
        //  위쪽: 검색 결과(표가 보이는 만큼), 아래: 진행 안내+로그(진행 안내를 바 위에 남기고 로그를 바까지 채운다).
        // ═══════════════════════════════════════════════════════════════
        private void FitMainBody()
        {
            try
            {
                if (pnlMainBody == null || pnlMainBody.IsDisposed ||
                    grpSearchResults == null || grpSearchResults.IsDisposed ||
                    grpProgress == null || grpProgress.IsDisposed) return;

                int innerW = pnlMainBody.ClientSize.Width;
                int innerH = pnlMainBody.ClientSize.Height;
                // 창이 막 열리는 찰나 안쪽 크기가 0에 가깝게 오면 한 번 건너뛴다 — 뒤에 제 크기로 다시 잡힌다
                if (innerH < Px(200) || innerW < Px(400)) return;

                if (_resultsBaseHeight <= 0) _resultsBaseHeight = grpSearchResults.Height;   // 결과창 기본 높이

                int panelLeft = grpDriveInfo.Left;          // 결과창 왼쪽 금 = 드라이브 줄 왼쪽
                int gap = Px(6);
                int fillW = innerW - panelLeft;

                int topA = grpDriveInfo.Bottom + gap;       // 결과창 시작(드라이브 구간 바로 아래)
                // 본체 바닥 경계 = 바닥에 붙은 버튼 줄 윗줄 - 거기서 gap 비운다
                int mainBottom = innerH;
                // The bottom boundary is the highest top of any bottom-docked child, normally the
                // button bar. With none docked it stays at innerH.
                foreach (Control c in pnlMainBody.Controls)
                    if (c.Dock == DockStyle.Bottom)
                        mainBottom = Math.Min(mainBottom, c.Top);
                int bodyBottom = mainBottom - gap;
                // When the space is too small, the previous bounds are left untouched.
                if (bodyBottom - topA < Px(160)) return;    // 화면이 눌린 상태 (금 잡히기 전 안전장치)

                // 사이드 자리(날씨판) — 사이드 폭 + 사이 틈
                int sideW = _sideArt is { IsDisposed: false } ? _sideArtWidth : 0;
                int contentW = Math.Max(Px(320), fillW - panelLeft - (sideW > 0 ? sideW + gap : 0));

                // The height reserved for the progress area runs down to the status label plus a
                // margin. The fallback applies when the label is missing or has no height.
                int progH = lblStatus is { IsDisposed: false } && lblStatus.Height > 0
                    ? lblStatus.Bottom + Px(14)
                    : txtLog.Top + Px(24) + Px(10);

                int availableH = bodyBottom - topA - gap - progH;
                // The results box gets at least Px(150) even when space is short. grpProgress then
                // still gets at least progH.
                int topH = Math.Max(Px(150), availableH);

                // 결과 표는 보이는 줄만큼만 - 남는 높이는 로그 창이 가져간다
                if (_resultsChrome <= 0)
                    _resultsChrome = Math.Max(0, grpSearchResults.Height - dgvModels.Height);   // 테두리+제목 높이
                int rowH = dgvModels.Rows.Count > 0 ? dgvModels.Rows[0].Height
                    : dgvModels.RowTemplate.Height > 0 ? dgvModels.RowTemplate.Height : Px(28);
                int headerH = dgvModels.ColumnHeadersVisible ? dgvModels.ColumnHeadersHeight : 0;
                // At least 3 rows are counted, and Math.Max(1, rowH) guards the division. With
                // topH 400, chrome 40, header 30 and rowH 28, this gives (400 - 70) / 28 = 11
                // rows, so topH becomes 40 + 30 + 308 + 2 = 380 and the other 20 px go to
                // grpProgress below.
                int rowsVisible = Math.Max(3, (topH - _resultsChrome - headerH) / Math.Max(1, rowH));
                // Math.Min only ever shrinks topH to whole rows. When the 3-row minimum needs more
                // than topH, topH is kept as it is.
                topH = Math.Min(topH, _resultsChrome + headerH + rowsVisible * rowH + 2);

                grpSearchResults.SetBounds(panelLeft, topA, contentW, topH);
                grpProgress.SetBounds(panelLeft, grpSearchResults.Bottom + gap,
                    contentW, Math.Max(progH, bodyBottom - grpSearchResults.Bottom - gap));

                // 날씨판 — 결과·안내창 오른쪽
                if (sideW > 0)
                {
                    int artTop = topA + Px(8);
                    int artBottom = grpProgress.Bottom - Px(2);
                    _sideArt.SetBounds(panelLeft + contentW + gap, artTop, sideW,
                        Math.Max(Px(80), artBottom - artTop));
                }

                ApplyIdleBoardSpan();   // 결과표 위 보드도 새 크기로 다시 끼운다
            }
            catch (Exception) { }
        }

        private void BuildTopNav()
        {
            // 디자이너에 넣어둔 메뉴 버튼을 같은 너비로 한 줄에 정렬만 한다
            var btns = pnlTopNav.Controls.OfType<Button>().OrderBy(b => b.Left).ToList();
            // A second call does nothing: after the first run the buttons live inside the table,
            // so pnlTopNav holds no Button directly and the count is 0.
            if (btns.Count == 0) return;

            // 각 버튼을 같은 너비 칸 표(DockStyle.Fill)에 담아, 여유 픽셀도 정확히 나눠진다
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = btns.Count,
                RowCount = 1,
                BackColor = pnlTopNav.BackColor,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Equal percent columns let TableLayoutPanel spread the leftover pixels.
            float colPct = 100f / btns.Count;
            for (int i = 0; i < btns.Count; i++)
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, colPct));

            for (int i = 0; i < btns.Count; i++)
            {
                var btn = btns[i];
                pnlTopNav.Controls.Remove(btn);                    // 코드 지정 위치 해제
                btn.Dock = DockStyle.Fill;
                btn.Margin = new Padding(i == 0 ? 0 : 1, 0, 0, 0);  // 칸 사이 옅은 구분선
                btn.AutoSize = false;                               // 칸을 다 채워야 정렬이 맞음
                table.Controls.Add(btn, i, 0);
            }
            pnlTopNav.Controls.Add(table);   // Dock=Top -> 메뉴줄 그대로 유지

            // 하단 바 · 드라이브 구간 · 검색 줄 배경 통일 + 메뉴 버튼 스킨 입히기
            BarSkin.Apply(pnlBottomBar, grpDriveInfo, pnlSearchArea, pnlServiceStrip);   // pnlServiceStrip=로그인 줄 배경(하단 바 색과 통일)
            NavSkin.Apply(btns, pnlTopNav.BackColor);
            HookTopMenuTelemetry(btns);
        }

        // 지도종류 줄: 제목·종류·입력·찾기 높이를 맞춘 뒤 한 줄로 금 긋기
        private void AlignSearchArea()
        {
            Control gubun = LayoutOf(cmbSearchGubun);
            Control model = LayoutOf(txtSearchModel);
            var rows = new Control[] { lblSearchTitle, gubun, model, btnSearchModel };
            foreach (var c in rows)
                c.Top = (pnlSearchArea.ClientSize.Height - c.Height) / 2;            // 세로 한 줄 맞춤

            // 판은 창 판에 발 맞추되, 입력줄은 읽을 만한 폭을 지킨다 - 입력 뒤의 '찾기'는 눈에 띄는 자리에 둔다
            int left = grpDriveInfo is { IsDisposed: false }
                ? grpDriveInfo.Left + Px(12)                                          // 결과·소개글 판의 발
                : Px(22);
            lblSearchTitle.Visible = false;                       // §3: 지도종류 제목 가리기(원하면 다시 표시)
            lblSearchTitle.Left = left;
            gubun.Left = left;
            model.Left = gubun.Right + Px(10);

            // The drive group's right edge is converted through screen coordinates, so this works
            // even though the group has a different parent from pnlSearchArea.
            int usable = (grpDriveInfo is { IsDisposed: false } g2 && g2.Width > 0
                ? pnlSearchArea.PointToClient(g2.PointToScreen(new Point(g2.Width, 0))).X
                : pnlSearchArea.ClientSize.Width - Px(10)) - Px(12);                  // 드라이브 판 오른쪽 발
            // The input width is clamped to Px(120)..Px(300). With usable 900, model.Left 200 and
            // a button 80 wide, 900 - 200 - 80 - 20 = 600 becomes 300.
            int inputW = Math.Max(Px(120), Math.Min(Px(300), usable - model.Left - btnSearchModel.Width - Px(20)));
            model.Width = inputW;
            // When LayoutOf returns a different control, the text box is placed inside it. It sits
            // at an inner offset and is narrowed by that offset on both sides. With a font height
            // of 17, inner is 8, and a 300 px holder gives a 284 px box.
            if (txtSearchModel != model)
            {
                int inner = Math.Max(6, txtSearchModel.Font.Height / 2);   // 테두리 형태에 맞춘 입력줄 안쪽 여백
                txtSearchModel.Left = inner;
                txtSearchModel.Width = Math.Max(Px(60), model.Width - inner * 2);
            }
            btnSearchModel.Left = model.Right + Px(10);
            int stepsL = btnSearchModel.Right + Px(14);
            // The steps area is at least Px(40) wide.
            PlaceProgressSteps(new Rectangle(stepsL, 0, Math.Max(Px(40), usable - stepsL),
                pnlSearchArea.ClientSize.Height));   // 진행 단계 칸(같은 줄 오른쪽에 나눠 둔다)
        }


        // 드라이브 줄: [드라이브 새로고침]과 오른쪽 단추들을 한 줄에 배치
        private void AlignDriveRow()
        {
            try
            {
                // Calls from other threads are reposted to the UI thread and this call returns.
                if (InvokeRequired) { UiPost(AlignDriveRow); return; }   // 다른 스레드에서 와도 안전

                Control combo = LayoutOf(cmbDrives);
                // This layout runs only when LayoutOf returns a holder separate from cmbDrives.
                // cmbDrives itself is then placed inside that holder further down.
                if (ReferenceEquals(combo, cmbDrives) || combo is null) return;

                int panelLeft = (dgvModels != null && dgvModels.Left > 0)
                    ? dgvModels.Left
                    : Px(12);
                int innerGap = Px(8);
                int innerWidth = grpDriveInfo != null ? grpDriveInfo.ClientSize.Width : 800;
                // The results width is trusted only between Px(300) and the drive group's inner
                // width. Otherwise Px(320) is kept free on the right.
                int rightMax = (grpSearchResults != null
                    && grpSearchResults.Width > Px(300) && grpSearchResults.Width < innerWidth)
                    ? grpSearchResults.Width - Px(6)
                    : innerWidth - Px(320);

                // 한 줄에 [콤보] [드라이브 새로고침] [오른쪽 단추]
                combo.Top = Px(24);
                if (btnRefreshDrives2 != null)
                {
                    btnRefreshDrives2.Height = combo.Height;
                    btnRefreshDrives2.Top = combo.Top;
                }
                combo.Left = panelLeft;
                int blackboxDrawW = panelLeft + Px(400);
                if (btnRefreshDrives2 != null)
                {
                    combo.Width = Math.Min(Px(400), rightMax - btnRefreshDrives2.Width - innerGap - panelLeft);
                    btnRefreshDrives2.Left = combo.Right + innerGap;
                    blackboxDrawW = btnRefreshDrives2.Right;

                    if (_btnBlackbox != null && !_btnBlackbox.IsDisposed
                        && _btnBlackbox.Parent != null && grpDriveInfo != null)
                    {
                        int bbH = Math.Max(Px(34), combo.Height);
                        int bbX = btnRefreshDrives2.Right + innerGap;
                        int bbY = combo.Top + (combo.Height - bbH) / 2;
                        // The blackbox position is worked out in grpDriveInfo coordinates and then
                        // moved into the button's own parent through screen coordinates.
                        Point p = _btnBlackbox.Parent.PointToClient(
                            grpDriveInfo.PointToScreen(new Point(bbX, bbY)));
                        // 안전운행 버튼이 있으면 왼쪽에 나눠 두고, 없으면 블랙박스 버튼이 남은 폭을 다 쓴다
                        int rightEdge = _btnBlackbox.Parent.PointToClient(
                            grpDriveInfo.PointToScreen(new Point(grpDriveInfo.ClientSize.Width - Px(12), 0))).X;
                        int bbW = Math.Max(Px(160), rightEdge - p.X);
                        if (_btnSafeRoad != null && !_btnSafeRoad.IsDisposed && _btnSafeRoad.Parent != null)
                        {
                            // The safe-road button takes 54% of the shared width, at least
                            // Px(150), and blackbox gets the rest after the gap, at least Px(140).
                            // With bbW 500 and gap 8, that is 270 and 222.
                            int sw = Math.Max(Px(150), (int)(bbW * 0.54));
                            _btnSafeRoad.SetBounds(p.X, p.Y, sw, bbH);
                            _btnBlackbox.SetBounds(p.X + sw + innerGap, p.Y, Math.Max(Px(140), bbW - sw - innerGap), bbH);
                            _btnSafeRoad.BringToFront();
                        }
                        else _btnBlackbox.SetBounds(p.X, p.Y, bbW, bbH);
                        _btnBlackbox.BringToFront();
                        blackboxDrawW = bbX + bbW;
                    }
                }

                if (cmbDrives != null)
                {
                    cmbDrives.Left = Px(3);
                    cmbDrives.Width = Math.Max(Px(50), combo.Width - Px(3) * 2);
                }

                // 같은 줄 오른쪽 남는 자리
                int lblX = blackboxDrawW + innerGap;
                int lblW = innerWidth - Px(12) - lblX;
                Rectangle lblBounds = new Rectangle(lblX, combo.Top, Math.Max(1, lblW), combo.Height);

                // ※ lblStatus는 10pt 단일 줄 — 고정 Height로 세로 스트레치하면 글씨가 제일 아래로 붙어 보인다.
                //   그래서 lblStatus 배치는 건드리지 않는다(자리는 FitMainBody가 잡는다).
                // txtLog는 숨김 처리 - 이전 배치로 남은 화면이 겹쳐 그렸다
                if (txtLog != null) txtLog.Visible = false;
            }
            catch { }
        }


        private async Task OnFormLoadAsync()
        {
            LoadAutoLoginSetting();   // 자동 로그인 저장값 복원 (WinForms Designer 의존 없음)
            txtLoginId.Focus();       // 로그인 창은 아이디부터 바로 입력
            NoteApplyOutcome();       // 멈춘 이전 작업이 있으면 알림
            InaviProductImageService.Log = msg => UiPost(() => AppendLog(msg));
            ExternalUpdaterService.LogLine = s => UiPost(() => AppendLog(s));   // 조용한 재시작을 돌릴 때의 기록

            // 제품사진 선행 캐시 — 첫 로그인 전에도 로컬 캐시부터 채운다
            _ = Task.Run(async () =>
            {
                await Task.Delay(20000);
                try { await InaviProductImageService.EnsureCacheAsync(); }
                catch { }
            });

            // 자동 업데이트 점검과 따로: 파일묶음 새 버전 자동 반영 — 작업 중엔 기다렸다 돈다
            _ = Task.Run(async () =>
            {
                await Task.Delay(90000);
                // This waits for an idle moment at most 60 times, one minute apart. After the 60th
                // check EnsureFullSetAsync runs even if work is still busy.
                for (int i = 0; i < 60; i++)                 // 작업이 도는 사이엔 돌지 않는다 — 확인창이 겹치지 않게
                {
                    if (!_installFlowBusy && !_cardDetectBusy && !IsBusyForReal) break;
                    await Task.Delay(60000);
                }
                try
                {
                    await InaviBootstrapService.EnsureFullSetAsync(s => UiPost(() => AppendLog(s)));
                }
                catch { }
            });

            // 최초 로그인 전에도 자동 업데이트 확인 — 약간 지연 후
            _ = Task.Run(async () =>
            {
                await Task.Delay(1000);
                try
                {
                    if (!this.IsDisposed && this.IsHandleCreated)
                        UiPost(async () => await CheckForAppUpdateAsync(userInitiated: false, allowSkippedRetry: false));
                }
                catch { }
            });

            StartIdleUpdateWatch();
            StartResumeWatch();
            _ = Task.Run(() => StrayAppRescue.CatchAtLaunch(AppendLog));   // 딴 자리 옛 판이 막 떴으면 닫고 맞춘다

            // 종료(EOL) 모델 - 본사 보관 목록 선행 캐시 (다 받으면 종료 모델에도 약식 버튼이 붙는다)
            GiniEolMapService.WarmUp(() => { try { if (!IsDisposed && IsHandleCreated) UiPost(() => { int n = GiniEolMapService.CachedCount; AppendLog(n > 0 ? $"[종료모델] 본사 보관 목록 {n}종을 읽었습니다." : "[종료모델] 본사 보관 목록을 읽지 못했습니다 - 종료 모델은 예전처럼 안내만 합니다."); dgvModels_SelectionChanged(this, EventArgs.Empty); }); } catch { } });   // 목록이 다 받히면 선택된 모델 상태도 다시 잡는다

            // PC에 (재)시작 작업을 심는다 - 이름이 같아 한 벌만 심긴다
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var settings = new Dalvavel.Core.Services.AppSettingsService();
                    string? p = AutoStartTask.Sync(settings.GetAutoStartOnLogon(), settings.GetAutoStartExe(), s => AppendLog(s));
                    // The path is saved only when Sync returns one that differs from the stored
                    // value.
                    if (p != null && p != settings.GetAutoStartExe()) settings.SetAutoStartExe(p);
                }
                catch (Exception) { }   // 심기 실패는 평소 쓰기에 아무 영향 없으니 조용히 둔다
            });


            // 자동 로그인이 켜져 있으면 폼이 보이는 즉시 로그인 시도
            if (chkAutoLogin.Checked &&
                txtLoginId.Text.Trim().Length > 0 &&
                txtLoginPw.Text.Length > 0)
            {
                // Login is posted instead of awaited, so OnFormLoadAsync finishes first and the
                // login then runs from the UI queue.
                UiPost(async () =>
                {
                    AppendLog("[자동로그인] 저장된 계정으로 자동 로그인합니다.");
                    await TryLoginAsync();
                });
            }

            // Everything above is fire-and-forget or posted; this only completes the async method.
            await System.Threading.Tasks.Task.CompletedTask;
        }

        // ═══════════════════════════════════════════════════════════════
        //  로그인 인사말(목소리) — 실패·빈 텍스트여도 로그인 흐름을 막지 않는다
        // ═══════════════════════════════════════════════════════════════
        private async Task SpeakGreetingAsync(string president)
        {
            try
            {
                var settings = new AppSettingsService().Load();
                if (!settings.GreetingVoice) return;

                if (TakeQuietRestartFlag())
                {
                    UiPost(() => AppendLog("[안내] 조용히 업데이트한 뒤라 인사말은 건너뜁니다."));
                    return;
                }

                string text = await _greetingService.BuildAsync(president, _loginAccount?.BranchName, _weather);
                // An empty greeting is neither logged nor spoken.
                if (string.IsNullOrWhiteSpace(text)) return;

                UiPost(() => AppendLog("[인사] " + text));

                // One voice service is created on first use and reused afterwards.
                _voice ??= new VoiceService();
                await _voice.SpeakBestAsync(
                    text,
                    settings.RemoteSupportHost,
                    settings.RemoteSupportPort + 1);
            }
            catch (Exception) { }   // 목소리 준비는 필수가 아니니 조용히 끝낸다
        }

        // ═══════════════════════════════════════════════════════════════
        //  로그인 이후
        // ═══════════════════════════════════════════════════════════════
        private async Task OnAfterLoginAsync()
        {
            RefreshSafeRoadButtonAsync();   // 안전운행 버튼 상태 갱신
            try
            {
                cmbSearchGubun.Items.Clear();
                // Items are cleared first so a repeated login does not duplicate them. Index 0 is
                // selected before the search.
                cmbSearchGubun.Items.AddRange(new object[]
                {
                    "전체", "지니", "아틀란", "파인드라이브", "아이나비",
                    "현대자동차순정", "제네시스순정", "기아자동차순정", "삼성자동차순정",
                    "쌍용자동차순정", "폭스바겐순정", "기타"
                });
                cmbSearchGubun.SelectedIndex = 0;
                RefreshDrives();
                // The search is awaited, so focus, weather and drive detection follow the loaded
                // results.
                await PerformSearchAsync(showStatus: false);

                // 로그인 직후 지도종류 입력칸에 조작 초점을 둬서 바로 타자할 수 있게 (§11 조작 초점)
                try { if (!txtSearchModel.IsDisposed) txtSearchModel.Focus(); } catch { }

                // 실시간 날씨 — 뒤에서 받아와 사이드 날씨판에 건다
                _ = StartWeatherAsync();
                StartMarketWatch();
                _ = Task.Run(() => {
                    var (fixResult, fixMsg) = InaviAuthProtocolFix.EnsureRegistered(AppendLogSafe);
                    // The event is logged only for these three outcomes. The last argument is
                    // false only for AlreadyTrusted.
                    if (fixResult is InaviAuthProtocolFix.Result.Ok or InaviAuthProtocolFix.Result.AlreadyOk or InaviAuthProtocolFix.Result.AlreadyTrusted)
                        new BranchEventService().LogAsync("inavi3d_reg", _loginAccount?.Id ?? "(로그인전)",
                            "twauthmanager", "로그인 표 받는 자리 " + (fixResult == InaviAuthProtocolFix.Result.AlreadyTrusted ? "못 심음 · " : "심음 · ") + fixMsg,
                            fixResult != InaviAuthProtocolFix.Result.AlreadyTrusted);   // 심었나 일은 했나
                });

                if (_quietRestartCardSkip)
                {
                    // The skip happens only within 10 minutes of process start and only when a
                    // removable drive is present. Clearing the flag makes it a one-time skip.
                    // Otherwise the drive is re-detected as usual and the flag stays set.
                    if ((DateTime.Now - Program.StartedAt).TotalMinutes < 10 && _driveService.GetRemovableDrives().Count > 0)
                    {
                        _quietRestartCardSkip = false;
                        AppendLog("[메모리 인식] 조용히 업데이트한 뒤라 꽂혀 있던 메모리는 한 번 건너뜁니다 - 빼었다 꽂거나 [드라이브 새로고침]을 누르면 평소대로 잡습니다.");
                        _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", "(꽂혀 있던 메모리)", "조용한 업데이트 재시작 뒤 첫 인식 한 번 건너뜀", true);
                    }
                    else RedetectCurrentDrive();
                }
                else RedetectCurrentDrive();   // 로그인 직후 드라이브 다시 잡기

                // 답변 도착 안내 — 로그인 완료 후 건다
                _ = ShowQnaAnswerNoticeAsync();
            }
            catch (Exception ex)
            {
                // Any exception skips every remaining step; only the message is logged.
                AppendLog("[초기화 오류] " + ex.Message);
            }
        }

        // 해당 지점 기준 미읽은 답변이 있으면 알리고, 원하면 문의 창으로 부른다
        private async Task ShowQnaAnswerNoticeAsync()
        {
            try
            {
                // _qnaNoticeOpen keeps two notices from stacking, and _qnaNoticeSnoozed stops
                // further asking.
                if (_loginAccount == null || _qnaNoticeOpen || _qnaNoticeSnoozed) return;
                if (!CanInterruptNow(out _)) return;   // 쓰는 중에는 묻지 않는다(돌리던 것 끊음 사고 방지 원칙)
                int n = await _dbService.CountUnreadAnswersAsync(_loginAccount.Id, _loginAccount.BranchName ?? "");
                if (n <= 0) return;
                if (IsDisposed || !IsHandleCreated) return;
                // This is checked again after the await, because work may have started or another
                // notice opened during the query.
                if (!CanInterruptNow(out _) || _qnaNoticeOpen) return;   // 조회하는 사이 작업이 시작됐으면 이번 턴은 거둔다

                AppendLog($"[1:1 문의] 읽지 않은 답변 {n}건이 있습니다.");
                _qnaNoticeOpen = true;
                bool go;
                try
                {
                    go = UiStyle.ShowConfirm(this, "💬  문의 답변 도착", UiStyle.Accent,
                        $"보내주신 1:1 문의에 답변이 {n}건 등록되었습니다.\n\n지금 확인하시겠습니까?",
                        "확인하기", UiStyle.Accent, "나중에");
                }
                finally { _qnaNoticeOpen = false; }
                if (go)
                {
                    Refresh();                      // 클릭한 버튼이 눌린 모양에서 풀린 뒤 창을 띄운다
                    // A short pause after Refresh before the window opens.
                    await Task.Delay(60);
                    await ShowQnaWindowAsync();
                    // The "mine" view opens only when the qna tab holds a QnaForm.
                    if (_menuTabs.TryGetValue("qna", out Form? qnaForm) && qnaForm is QnaForm qf)
                        await qf.OpenMineAsync();    // 창 내부의 '내 문의 내역' 화면으로
                }
            }
            catch (Exception) { }
        }

        // ═══════════════════════════════════════════════════════════════
        //  드라이브 감지 / 선택
        // ═══════════════════════════════════════════════════════════════
        private void RefreshDrives()
        {
            try
            {
                cmbDrives.Items.Clear();
                cmbDrives.DisplayMember = "DisplayName";

                var drives = _driveService.GetRemovableDrives();
                foreach (var d in drives) cmbDrives.Items.Add(d);
                // The download-to-disk entry is always added last, so the list is never empty and
                // index 0 is always valid. It selects the first drive or, with no drives, this
                // entry.
                cmbDrives.Items.Add("💽 하드디스크로 다운로드");   // 다운로드 전용 모드 - 맨 끝에 둔다

                cmbDrives.SelectedIndex = 0;

                if (drives.Count > 0)
                {
                    var first = cmbDrives.SelectedItem as DriveInfoModel;
                    lblStatus.Text   = "SD/USB 드라이브 감지 완료: " + first?.DisplayName;
                    AppendLog("[드라이브 감지] " + first?.DisplayName);
                }
                else if (DriveService.AnyReadingNow)
                {
                    lblStatus.Text = "드라이브를 읽는 중입니다… (리더기가 느리면 몇 초 걸립니다 - 다 읽히면 저절로 뜹니다)";
                }
                else
                {
                    lblStatus.Text = "⚠️ 인식된 이동식 드라이브가 없습니다. SD 카드를 연결해주세요.";
                }
            }
            catch (Exception ex)
            {
                AppendLog("[드라이브 감지 오류] " + ex.Message);
            }
            // This runs even when detection threw, because it sits outside the try.
            UpdateIdleBoard();   // 드라이브가 들거나 빠진 순간 결과표 위 보드도 같이 잡는다
        }

        /// <summary>
        /// 읽기가 늦던 리더기가 나중에 읽혔을 때 콤보에 넣는다 - 새로고침 없이 뜨게.
        /// </summary>
        private void InsertLateDrive(DriveInfoModel m)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated || m == null) return;

                foreach (object item in cmbDrives.Items)
                {
                    // Duplicates are matched by drive letter, ignoring case. A drive already
                    // listed is left as it is.
                    if (item is DriveInfoModel existing &&
                        string.Equals(existing.DriveLetter, m.DriveLetter, StringComparison.OrdinalIgnoreCase))
                        return;   // 이미 목록에 있다
                }

                try { SlowMediaGuard.Clear(m.DriveLetter[0]); } catch { }

                // A late drive is selected only when no real drive is selected, for example when
                // the download-to-disk entry is chosen.
                bool selectNew = !(cmbDrives.SelectedItem is DriveInfoModel);   // 고른 드라이브가 없을 때만 새 것을 고른다
                // Inserting at 0 keeps the download-to-disk entry last, and the current
                // SelectedItem stays selected.
                cmbDrives.Items.Insert(0, m);
                if (selectNew) cmbDrives.SelectedIndex = 0;

                AppendLog("[드라이브 감지] " + m.DisplayName + " - 읽기가 늦어 빠졌던 것을 목록에 넣었습니다 (리더기나 허브가 느린 자리입니다).");
                lblStatus.Text = "SD/USB 드라이브 감지 완료: " + m.DisplayName;
                UpdateIdleBoard();
                _ = new BranchEventService().LogAsync("card_detect", _loginAccount?.Id ?? "(로그인전)", m.DriveLetter, "늦게 읽혀 목록에 넣음 - 새로고침 없이 떴습니다", true);
            }
            catch (Exception) { }
        }
    }
}
