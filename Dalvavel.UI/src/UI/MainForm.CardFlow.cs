using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

/// <summary>
/// 카드 꽂힘 흐름의 분기부.
/// </summary>
public partial class MainForm
{
    /// <summary>꽂힘 동기화 문구 창에서 [취소].</summary>
    private void AbortInaviCheckOnCancelClick()
    {
        AbortInaviCheck();
        if (this.InvokeRequired) this.BeginInvoke(new Action(RestoreReadyLeftPanel));
        else RestoreReadyLeftPanel();
    }

    /// <summary>취소 뒤 평소 알림 화면으로 돌아간다.</summary>
    private void RestoreReadyLeftPanel()
    {
        try
        {
            _panelSwitcher?.Show("ready");
            AppendReadySyncLog("꽂힘 동기화 문구를 취소해 멈췄습니다.");
        }
        catch { }
    }

    #region Cancellable OperationToken + CancellableOperationScope

    private volatile CancellationTokenSource? _inaviCheckCts;
    private readonly object _opTokenLock = new();

    private volatile bool _kociNoRetryChosen;
    private volatile bool _kociInaviLogPaused;

    /// <summary>[취소]/창 닫기 시 호출.</summary>
    private void AbortInaviCheck()
    {
        _kociNoRetryChosen = true;
        _kociInaviLogPaused = true;
        try { _smartQuietAbort?.RequestAbort(); } catch { }
        try { _updateCheckCts?.Cancel(); } catch { }
        try { _inaviCheckCts?.Cancel(); } catch { }
        try { _automationService.OnSyncFail(); } catch { }
    }

    private void BeginInaviCheck(int chain = 0)
    {
        if (_shutdownCanceled)
        {
            return;
        }
        _kociNoRetryChosen = false;
        _kociInaviLogPaused = false;
        CancellationTokenSource cts;
        lock (_opTokenLock)
        {
            _inaviCheckCts?.Cancel();
            _inaviCheckCts?.Dispose();
            cts = _inaviCheckCts = new CancellationTokenSource();
        }
        var ctClick = cts;
        if (_mediaStatusPanel == null)
        {
            try { EnsureMediaStatusPanel(); } catch { }
        }
        if (_mediaStatusPanel != null)
        {
            var lastState = (MediaStatusPanelState?)null;
            void UpdateStatus(MediaStatusPanelState state)
            {
                if (_shutdownCanceled || ctClick.IsCancellationRequested) return;
                if (lastState == state) return;
                lastState = state;
                RefreshMediaStatusPanel(state);
            }

            UpdateStatus(MediaStatusPanelState.WaitingResult("아이나비 동기화 결과 확인 중"));
            _automationService.OnStatus = s =>
            {
                var next = MediaStatusPanelLogic.FromProgressMessage(s);
                if (next is { } state) UpdateStatus(state);
            };
        }
        _automationService.BeginSyncSuccessWatcher(ctClick, ct => StartChain(ct, chain + 1));
        _ = EnsureDirectIfaceCapability(ctClick);
        ManualCommandService.Instance.OnBecameEmpty = kind =>
        {
            if (kind == "O-5" || kind == "O-2")
                _ = EnsureDirectIfaceCapability(CancellationToken.None);
        };
    }

    private sealed class CancellableOperationScope : IDisposable
    {
        private readonly MainForm _owner;
        private readonly CancellationTokenSource _cts;
        private readonly bool _ref;
        private readonly bool? _prevBusyChecks;

        public CancellableOperationScope(MainForm owner, CancellationTokenSource cts, bool reflect, bool? prevBusyChecks)
        {
            _owner = owner;
            _cts = cts;
            _ref = reflect;
            _prevBusyChecks = prevBusyChecks;
        }

        public void Dispose()
        {
            lock (_owner._opTokenLock)
            {
                if (ReferenceEquals(_owner._inaviCheckCts, _cts))
                {
                    _owner._inaviCheckCts = null;
                }
            }
            if (_ref) _owner.ReflectVendorManagerSetting(false, _prevBusyChecks);
            _cts.Dispose();
        }

        public static async Task<CancellableOperationScope?> AcquireAsync(MainForm owner, bool reflect = false)
        {
            CancellationTokenSource cts;
            bool? prev;
            lock (owner._opTokenLock)
            {
                owner._inaviCheckCts?.Cancel();
                owner._inaviCheckCts?.Dispose();
                cts = owner._inaviCheckCts = new CancellationTokenSource();
            }
            if (owner._shutdownCanceled || owner.IsDisposed) { cts.Cancel(); return null; }
            prev = null;
            if (reflect) owner.ReflectVendorManagerSetting(true, out prev);
            return new CancellableOperationScope(owner, cts, reflect, prev);
        }
    }

    #endregion

    #region 이 드라이브 연결 (취소 가능)

    private bool IsVendorCheckInProgressAny()
    {
        return _stage == Stage.Checking;
    }

    /// <summary>동기화가 확인되면 같은 확인을 다음 고리(chain)로 이어 간다.</summary>
    private void StartChain(CancellationToken ct, int chain)
    {
        if (ct.IsCancellationRequested || _shutdownCanceled) return;
        AppendIaviLinkLog($"[동기화] 확인됨 - {chain}번째 고리를 이어 봅니다.");
        UiPost(() => BeginInaviCheck(chain));
    }

    private void MaybeCheckInaviSync() => MaybeCheckInaviSync(true);
    private void MaybeCheckInaviSync(bool startStorageCard) => MaybeCheckInaviSync(startStorageCard, false);

    private async Task MaybeCheckInaviSyncAfterDeviceSettleAsync()
    {
        if (!IsCardStartStage(_stage))
        {
            DrainIaviBootRetryLogWhenQuiet();
            return;
        }

        if (_kociNoRetryChosen)
        {
            AppendIaviLinkLog("[조기시도정지] 이전 제어원이 이 드라이브 연결/점적 행동을 골라 체제 반사 실행.");
            ResetSyncFlowToInitialAfterFullReset();
            return;
        }

        if ((_panelSwitcher?.IsInSubProcess ?? false) || _keyWindowCount > 0)
        {
            DrainIaviBootRetryLogWhenQuiet();
            return;
        }
        await WaitForSmartQuietAsync();
        if (!IsCardStartStage(_stage)) return;
        
        MaybeCheckInaviSync();
    }

    /// <summary>
    /// 카드 꽂음 뒤 아이나비 동기화 판단.
    /// allowAutoDrive = 사용자가 직접 꽂을 때만 true.
    /// </summary>
    private void MaybeCheckInaviSync(bool allowAutoDrive, bool storageCheck)
    {
        if (_kociNoRetryChosen)
        {
            AppendIaviLinkLog("[조기강점에코] 이전 제어원이 이 드라이브 연결/점적 행동을 골라 체제 조각.");
            ResetSyncFlowToInitialAfterFullReset();
            return;
        }

        if (_stage == Stage.Error)
        {
            try { RestoreMediaStatusPanelToInitialState(); } catch { }
        }
        var autoDriveSyncDone = allowAutoDrive && ApplyCardInsertWorkflow(_lastSeenRemovableDrive);
        var hasSyncSidecar = !string.IsNullOrWhiteSpace(_lastDrivePolicyData);
        var sidecarTriggered = isCardLike(_lastSeenRemovableDrive)
                               && (autoDriveSyncDone || ShouldTreatCardChangeAsOneClick(_lastSeenRemovableDrive));
        if (IsPreUpdateWindowActive())
        {
            if (!hasSyncSidecar && !sidecarTriggered)
            {
                AppendIaviLinkLog("[아이나비 판단 중지] 4초 메모리 꽂힘 이후 650ms 사이 — 이전 체림 끌힘");
                return;
            }
            else
            {
                AppendIaviLinkLog($"[아이나비 판단 봉기] 4초 메모바 이후 650ms 사이나({(hasSyncSidecar?"에이터협 낼설별 결심봉기貯낌끓은 강令":"공조회원 만사 변경 체전도 소건이기 강령강동(" + _lastSeenRemovableDrive + ") ")}) 판단 가의");
            }
        }

        if (!allowAutoDrive && IsCardAutoSyncStart)
        {
            try
            {
                if (_settings?.FullAutoMode != true
                    && ManualCommandService.Instance.GetAddedBcmd("O-1").IsActive
                    && !IsPreUpdateWindowActive())
                {
                    AppendIaviLinkLog("[알림 기능 판단 강목] 의존 동기 던진 힘힐 삽방적기 총강점 설정기. 구제체운기능 창체風메트기 팽설정기 확인득 네독체별 네평각대신 도치 연속체승력도움이.");
                    ResetSyncFlowToInitialAfterFullReset();
                }
            }
            catch { }
        }
        else
        {
        var src = OemSiteCacheService.AppDir;
        AppendIaviLinkLog($"[아이나비 판단 높이] 이트시 체림(go_syf_iypt) — 종초 꽂음 90원초에리모예기 연속기강점기리 체림차우(625580c 42성기결동식기카드리력카드기)/본시도판단기 체림평각대신강발라라");
        var t = Task.Run(async () => await MainForm.ReadSyncTotalAsync(src));
        Task<(bool Valid, string SyncTotal)> syncProbe = t;

        var cardCheckTask = CheckCardPresenceForIfChip(900);

        var processLight = ProcessAlive("MtMMClientUI");
        if (!processLight)
        {
            ShowStaleCloseIfIfChipLattice();
        }
        else if (cardCheckTask.IsCompleted)
        {
            var cardReady = cardCheckTask.Result;
            if (!cardReady)
            {
                HideOrphanedCloseChip();
                AppendIaviLinkLog("[아이나비 판단] 카드 없음 — 메모리-any 꽂받용 아이나비 버팬 체림 돌찾.");
                if (allowAutoDrive && storageCheck)
                    _ = CheckKociInsertImmediately();
            }
            else
            {
                AppendIaviLinkLog("[아이나비 판단 판단] 카드 판단관(<900/654ms 있음 밖한내 kociDirectInaviLinkThenDecideCard 실체시도)");
                _ = cardCheckTask.ContinueWith(async cardTask => {
                    bool present;
                    try { present = await cardTask; } catch { present = false; }
                    if (!present)
                    {
                        HideOrphanedCloseChip();
                        AppendIaviLinkLog("[아이나비 판단] 카드 없음 — 메모리-any 꽂받용 걸 주디기 돌찾.");
                        if (allowAutoDrive && storageCheck)
                            _ = CheckKociInsertImmediately();
                    }
                    else
                    {
                        await kociDirectInaviLinkThenDecideCard();
                    }
                });
                return;
            }
        }
        else
        {
            _ = cardCheckTask.ContinueWith(async cardTask =>
            {
                bool present;
                try { present = await cardTask; } catch { present = false; }
                if (!present)
                {
                    HideOrphanedCloseChip();
                    AppendIaviLinkLog("[아이나비 판단 판단관] 카드 일행불견 - 강행기카드임 — 카드 꽂받용 아이나비 버팬 체림+teple 대상");
                    if (allowAutoDrive && storageCheck)
                        _ = CheckKociInsertImmediately();
                    return;
                }
            });
        }

        System.Collections.Generic.Dictionary<string,(bool?, long)>? syncResult = null;
        _ = Task.Run(async () => {
            var probeTime = 900;
            var raceTask = await Task.WhenAny(syncProbe, Task.Delay(probeTime));
            if (raceTask == syncProbe)
            {
                var res = syncProbe.Result;
                if (res.Valid) syncResult = ParseSyncResultList(res.SyncTotal);
            }
            bool card = false;
            try { card = await cardCheckTask; } catch { }
            if (card)
            {
                await kociDirectInaviLinkThenDecideCard();
            }
            else
            {
                HideOrphanedCloseChip();
                if (storageCheck)
                {
                    AppendIaviLinkLog("[아이나비 판단] 카드 없음 — 카드 꽂받용 아이나비 버팬 체림+teple 대상");
                    await CheckKociInsertImmediately();
                }
            }
        });
        }
    }
    #endregion
}
