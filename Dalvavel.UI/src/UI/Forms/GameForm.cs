/*
 * Hosts the web games from the Games folder in WebView2 and acts as a message bridge between page
 * and services. The page posts JSON strings carrying a "t" field, OnMessage dispatches on it, and
 * every reply goes back through Post as JSON. Score messages are range-checked, saved through
 * GameScoreService and answered with a fresh ranking, while "gs" messages go to HandleGoStopAsync,
 * which echoes "req" and "op" so the page can match replies. The activity time, opened-game list
 * and score count are shared fields that the FormClosed handler sums into one event log. InitAsync
 * runs on Load, and until it succeeds CoreWebView2 is null and Post drops every message.
 */
using System.Text.Json;
using Dalvavel.Core.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 학생 게임방 — Games 폴더의 웹 게임을 WebView2로 띄우고, 게임이 보낸 점수를 기록하고
/// 순위와 고스톱 머니 요청을 서비스와 주고받습니다.
///
/// 설계 메모:
///  - 게임 파일은 실행 폴더의 Games\ 폴더. 가상 호스트(games.dalvavel, 실제 도메인 아님)로
///    매핑해 상대 경로가 그대로 맞게 합니다.
///  - 창이 숨겨지면 게임에 일시정지 메시지를 보냅니다.
/// </summary>
public sealed class GameForm : Form
{
    /// <summary>
    /// Used both for the folder mapping and for the navigate URL, so the two always agree.
    /// </summary>
    private const string Host = "games.dalvavel";
    private readonly WebView2 _web;
    private readonly string _branchId, _branchName;
    private readonly Action<string>? _log;
    private readonly GameScoreService _scores = new();
    private readonly GoStopService _gostop = new();
    private readonly Func<string>? _pendingUpdate;
    /// <summary>
    /// Starts empty, so a tick whose pending version is also empty posts nothing; a banner goes out
    /// only once a non-empty version appears.
    /// </summary>
    private string _updShown = "";
    private System.Windows.Forms.Timer? _updTimer;

    public static string GamesDir =>
        Path.Combine(AppContext.BaseDirectory, "Games");

    /// <summary>실행한 Games 폴더에 게임 본체(index.html)가 있는지.</summary>
    public static bool Installed => File.Exists(Path.Combine(GamesDir, "index.html"));

    /// <summary>WebView2 준비가 끝났는지.</summary>
    public bool Ready { get; private set; }

    /// <summary>최근 2분 안에 게임이 학생 입력으로 돌고 있다고 알렸는지(state 메시지).</summary>
    public bool GameActive => (DateTime.Now - _activeAt).TotalMinutes < 2;

    /// <summary>
    /// Passes a null pendingUpdate, so the timer still ticks but always reads "" and never posts a
    /// banner.
    /// </summary>
    public GameForm(string branchId, string branchName, Action<string>? log)
        : this(branchId, branchName, log, null) { }

    /// <param name="pendingUpdate">내려받았지만 아직 적용되지 않은 갱신의 버전 값(없으면 빈 문자열) — 게임 안 배너로 알립니다.</param>
    public GameForm(string branchId, string branchName, Action<string>? log, Func<string>? pendingUpdate)
    {
        _pendingUpdate = pendingUpdate;
        _branchId = branchId;
        _branchName = branchName;
        _log = log;

        // 창이 숨겨지면 게임에 일시정지 신호를 보냅니다.
        VisibleChanged += (_, _) => { if (!Visible) Post(new { t = "pause" }); };

        // 방에 몇 초 머물렀는지 + 어떤 게임을 열어 봤는지 — 학생 통계(메뉴 열기)
        FormClosed += (_, _) =>
        {
            try
            {
                // Measured from _roomOpenedAt, which is set when the form is constructed; the cast
                // truncates, so 95.7 seconds is logged as 95.
                var sec = (int)(DateTime.Now - _roomOpenedAt).TotalSeconds;
                var names = _gamesOpened.Count > 0 ? string.Join(",", _gamesOpened) : "열어 본 게임 없음";
                // The task is discarded, so this catch only sees exceptions thrown before the
                // first await; the last argument records whether any score was posted during the
                // stay.
                _ = new BranchEventService().LogAsync("menu_open", _branchId, "게임방 머문시간",
                    $"{sec}초 · {names} · 점수 {_scoreCount}번", _scoreCount > 0);
            }
            catch { /* 기록 실패는 닫기를 막지 않음 */ }
        };

        // 15초마다 적용 전 갱신이 있는지 보고, 바뀌었을 때만 게임에 배너로 알림
        _updTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        _updTimer.Tick += (_, _) =>
        {
            try
            {
                var p = _pendingUpdate?.Invoke() ?? "";
                // Example: the previous tick showed "1.2" and the callback still returns "1.2", so
                // nothing is sent.
                if (p == _updShown) return;
                _updShown = p;
                // When a shown version later becomes empty, this sends has=false with to="",
                // letting the page clear the banner.
                Post(new { t = "update", has = p.Length > 0, to = p });
            }
            catch { /* 배너 확인 실패는 게임을 막지 않음 */ }
        };
        _updTimer.Start();
        // Stops the timer with the form so no tick runs against a disposed window.
        Disposed += (_, _) => { try { _updTimer?.Stop(); _updTimer?.Dispose(); } catch { /* ignore */ } };

        Text = "ralderex 게임방";
        BackColor = Color.FromArgb(11, 21, 36);
        ClientSize = new Size(1060, 720);
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(11, 21, 36) };
        Controls.Add(_web);
        // InitAsync catches its own exceptions, so this async lambda does not throw into the Load
        // event.
        Load += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dalvavel", "WebView2");
            // A null browser folder means the installed runtime is used; user data is kept under
            // LocalApplicationData\Dalvavel\WebView2.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            core.SetVirtualHostNameToFolderMapping(Host, GamesDir,
                CoreWebView2HostResourceAccessKind.Allow);
            // Subscribed before Navigate, so the page's first "ready" message cannot arrive
            // unhandled.
            core.WebMessageReceived += OnMessage;
            // Marking the request handled suppresses every popup window the page tries to open.
            core.NewWindowRequested += (_, e) => e.Handled = true;

            // 캐시: 게임 파일이 바뀌면 버전 값(파일 변경 시각)이 달라져 항상 최신을 받습니다.
            long ver = 0;
            try
            {
                var idx = Path.Combine(GamesDir, "index.html");
                // The write time in ticks becomes the v query value, so an edited index.html gets
                // a new URL; if reading fails, v stays 0.
                ver = new FileInfo(idx).LastWriteTimeUtc.Ticks;
            }
            catch { }
            core.Navigate($"https://{Host}/index.html?v={ver}");
            // Set once navigation is issued, not when the page has finished loading.
            Ready = true;
        }
        catch (Exception ex)
        {
            _log?.Invoke("[게임방] WebView2 를 못 띄웠습니다: " + ex.Message);
            // A static hook on WebView2Form; when it is set, it receives the full exception text.
            WebView2Form.OpenFailed?.Invoke(ex.ToString());
            var lbl = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White, Font = new Font("맑은 고딕", 12, FontStyle.Bold),
                Text = "게임방을 띄우지 못했습니다.\n엣지 WebView2 런타임이 필요합니다 - 프로그램을 다시 설치하면 들어옵니다.",
            };
            // The label fills the form and is brought above the empty WebView so the message is
            // what the user sees.
            Controls.Add(lbl);
            lbl.BringToFront();
        }
    }

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        // TryGetWebMessageAsString throws when the page posted a non-string value, so the page
        // must send JSON.stringify output; such messages are dropped.
        try { json = e.TryGetWebMessageAsString(); } catch { return; }
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var t = root.TryGetProperty("t", out var tEl) ? tEl.GetString() ?? "" : "";
            var game = root.TryGetProperty("game", out var gEl) ? gEl.GetString() ?? "" : "";
            // The name is capped at 32 characters before it reaches logs, _gamesOpened or the
            // services.
            if (game.Length > 32) game = game[..32];

            switch (t)
            {
                case "ready":
                    // 게임이 준비됨 → 지점 이름(게임 안에 표시)
                    Post(new { t = "hello", branch = _branchId, name = _branchName });
                    break;

                case "open":
                    _log?.Invoke("[게임방] " + game + " 을 열었습니다.");
                    if (game.Length > 0)
                    {
                        // Keeps each game name once, so the close summary lists distinct games in
                        // the order they were first opened.
                        if (!_gamesOpened.Contains(game)) _gamesOpened.Add(game);
                        _ = new BranchEventService().LogAsync("menu_open", _branchId, "게임방 " + game + " 열기", null, true);
                    }
                    break;

                case "ranking":
                    await SendRankingAsync(game);
                    break;

                case "gs":                                               // 고스톱 머니 — 게임 요청
                    await HandleGoStopAsync(root);
                    break;

                case "state":                                            // 게임이 알린 학생 입력 상태
                    // Only a literal true refreshes the time; false, a missing field or any other
                    // kind resets it to MinValue, so GameActive turns false at once.
                    _activeAt = root.TryGetProperty("active", out var actEl)
                        && actEl.ValueKind == JsonValueKind.True ? DateTime.Now : DateTime.MinValue;
                    break;

                case "score":
                    if (!root.TryGetProperty("score", out var scEl) || !scEl.TryGetInt32(out var sc))
                        sc = 0;
                    if (!root.TryGetProperty("wave", out var wvEl) || !wvEl.TryGetInt32(out var wv))
                        wv = 0;
                    // A missing field reads as 0, so a message without a score is dropped.
                    // Example: 50,000,000 is accepted and 50,000,001 is not; a return here also
                    // skips the count and the ranking reply.
                    if (sc <= 0 || sc > 50_000_000 || wv < 0 || wv > 10_000) return;
                    var saved = await _scores.SaveAsync(game, _branchId, _branchName, sc, wv);
                    _log?.Invoke($"[게임방] {game} {sc:N0}점 (웨이브 {wv}) " +
                        (saved ? "기록했습니다." : GameScoreService.TableMissing
                            ? "- 점수 표가 아직 없어 기록 못 했습니다." : "- 기록 못 했습니다."));
                    // Counted even when the save failed, so the close summary reflects submissions
                    // rather than saved records.
                    _scoreCount++;
                    _ = new BranchEventService().LogAsync("menu_open", _branchId, "게임방 " + game,
                        $"{sc} / w{wv}", saved);
                    // Each accepted score is followed by a fresh ranking, so the page can show the
                    // new standing.
                    await SendRankingAsync(game);
                    break;
            }
        }
        catch (Exception ex) { _log?.Invoke("[게임방] 메시지 처리 실패: " + ex.Message); }
    }

    private int _scoreCount;
    private DateTime _activeAt = DateTime.MinValue;       // 마지막으로 학생 입력이 걸린 때(state 메시지)
    private readonly DateTime _roomOpenedAt = DateTime.Now;
    private readonly List<string> _gamesOpened = new();

    private async Task SendRankingAsync(string game)
    {
        if (string.IsNullOrEmpty(game)) return;
        if (game == "gostop")
        {
            // 고스톱은 머니 순위 — 같은 모양으로 돌려 줍니다(전체·주간·오늘 모두 같은 목록)
            var ranks = await _gostop.RankAsync(50);
            if (IsDisposed) return;
            // Gostop ranks by money: Money fills score and Wins fills wave, with an empty time,
            // and the same list is sent for all three periods.
            var rows = ranks.ConvertAll(x => new { id = x.Id, name = x.Name, score = x.Money, wave = x.Wins, at = "" });
            // Returns -1 when this branch is outside the top 50, which sends me as null. Otherwise
            // index 0 becomes rank 1, and plays is Wins plus Losses, leaving draws out.
            var my = ranks.FindIndex(x => x.Id == _branchId);
            Post(new
            {
                t = "ranking", game,
                all = rows, week = rows, today = rows,
                me = my < 0 ? null : new { best = ranks[my].Money, wave = ranks[my].Wins, rank = my + 1, plays = ranks[my].Wins + ranks[my].Losses },
            });
            return;
        }
        var ranking = await _scores.RankingAsync(game, _branchId, 50);   // 게임별 상위 50
        // The ranking call is awaited, so the form may have closed meanwhile; the result is then
        // discarded.
        if (IsDisposed) return;                                  // 학생이 닫은 뒤 늦은 응답은 버림
        Post(new
        {
            t = "ranking",
            game,
            all = RowsToObj(ranking.All),
            week = RowsToObj(ranking.Week),
            today = RowsToObj(ranking.Today),
            me = ranking.Me is { } m ? new { best = m.Best, wave = m.Wave, rank = m.Rank, plays = m.Plays } : null,
        });
    }

    /// <summary>고스톱 머니 — 게임 요청을 서비스로 처리하고 결과를 돌려줍니다.</summary>
    private async Task HandleGoStopAsync(JsonElement root)
    {
        // Echoed in every reply so the page can pair it with its request; if it is missing, it is
        // 0.
        int req = root.TryGetProperty("req", out var rqEl) && rqEl.TryGetInt32(out var rq) ? rq : 0;
        string op = root.TryGetProperty("op", out var opEl) ? opEl.GetString() ?? "" : "";
        // Any missing or non-integer field reads as 0; for example, "room":"12" sent as a string
        // becomes room 0.
        int I(string k) => root.TryGetProperty(k, out var e) && e.TryGetInt32(out var v) ? v : 0;
        // String values pass through as-is and other kinds pass as raw JSON text, so an action
        // object {"card":3} reaches ActAsync as its JSON text.
        string S(string k) => root.TryGetProperty(k, out var e) ? (e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.GetRawText()) : "";
        object msg;
        switch (op)
        {
            case "wallet":
            {
                var w = await _gostop.WalletAsync(_branchId, _branchName);
                // A null wallet is reported as ok=false with the TableMissing flag; the start, win
                // and loss amounts are sent in both cases.
                msg = w is null
                    ? new { t = "gs", req, op, ok = false, table = GoStopService.TableMissing, start = 5000, winMoney = 100, lossMoney = 50 }
                    : (object)new { t = "gs", req, op, ok = true, money = w.Money, granted = w.Granted, wins = w.Wins, losses = w.Losses, draws = w.Draws,
                        start = 5000, winMoney = 100, lossMoney = 50 };
                // Logged only when this call granted the daily money.
                if (w?.Granted == true) _log?.Invoke($"[게임방] 고스톱 하루 머니 {5000:N0} 지급 (잔액 {w.Money:N0})");
                break;
            }
            case "cpu":
            {
                int money = await _gostop.CpuResultAsync(_branchId, I("outcome"), I("amount"));
                // The outcome sign picks the word: above 0 is a win, below 0 a loss, and 0 a draw.
                _log?.Invoke($"[게임방] 고스톱(컴퓨터) {(I("outcome") > 0 ? "이김" : I("outcome") < 0 ? "짐" : "무승부")} {I("points")}점 {I("amount"):N0}머니 → 잔액 {money:N0}");
                // A negative balance from the service is reported as failure.
                msg = new { t = "gs", req, op, ok = money >= 0, money };
                break;
            }
            case "find":
            {
                var f = await _gostop.FindAsync(_branchId, _branchName);
                msg = f is null
                    ? new { t = "gs", req, op, ok = false, table = GoStopService.TableMissing }
                    : (object)new { t = "gs", req, op, ok = true, room = f.Room, seat = f.Seat, seed = f.Seed, oppId = f.OppId, oppName = f.OppName, waiting = f.Waiting };
                if (f != null) _log?.Invoke(f.Waiting ? $"[게임방] 고스톱 상대를 기다립니다(방 {f.Room})." : $"[게임방] 고스톱 {f.OppName} 과 붙습니다(방 {f.Room}).");
                break;
            }
            case "wait":
            {
                var w = await _gostop.WaitAsync(I("room"), _branchId);
                msg = w is null ? new { t = "gs", req, op, ok = false }
                    : (object)new { t = "gs", req, op, ok = true, status = w.Status, seed = w.Seed, oppId = w.OppId, oppName = w.OppName };
                break;
            }
            case "cancel":
                // The reply says ok whatever the cancel did, since the service call returns no
                // result here.
                await _gostop.CancelAsync(I("room"), _branchId);
                msg = new { t = "gs", req, op, ok = true };
                break;
            case "host"://방 열기(호스트)
            {
                int room = await _gostop.HostAsync(_branchId, _branchName);
                // A room number above 0 counts as success.
                msg = new { t = "gs", req, op, ok = room > 0, room };
                break;
            }
            case "accept"://신청 수락(호스트)
            {
                bool ok = await _gostop.AcceptAsync(I("room"), _branchId);
                _log?.Invoke(ok ? $"[게임방] 고스톱 신청을 받아들였습니다(방 {I("room")})." : $"[게임방] 고스톱 신청 수락 실패(방 {I("room")}) - 상대가 떠났을 수 있습니다.");
                msg = new { t = "gs", req, op, ok };
                break;
            }
            case "gwait"://게스트 상태 확인
            {
                var g = await _gostop.GuestStatusAsync(I("room"), _branchId);
                msg = g is null ? new { t = "gs", req, op, ok = false }
                    : (object)new { t = "gs", req, op, ok = true, status = g.Value.Status, oppName = g.Value.Opp };
                break;
            }
            case "act":
            {
                bool? ok = await _gostop.ActAsync(I("room"), I("seq"), I("seat"), S("action"));
                // The service returns a three-way result: true gives ok, false gives notmyturn,
                // and null sets both flags false.
                msg = new { t = "gs", req, op, ok = ok == true, notmyturn = ok == false };
                break;
            }
            case "poll":
            {
                var p = await _gostop.PollAsync(I("room"), _branchId, I("since"));
                msg = p is null ? new { t = "gs", req, op, ok = false }
                    : new { t = "gs", req, op, ok = true, status = p.Status, oppSeen = p.OppSeenAgo, result = p.Result,
                        acts = p.Actions.ConvertAll(a => new { seq = a.Seq, seat = a.Seat, json = a.Json }) };
                break;
            }
            case "settle":
            {
                // done tells whether this call performed the settlement, while ok is always true.
                var (done, money) = await _gostop.SettleAsync(I("room"), _branchId, I("winner"), I("points"), I("amount"), S("reason"));
                _log?.Invoke($"[게임방] 고스톱 방 {I("room")} 정산 {(done ? "완료" : "이미 됨/실패")} - {I("points")}점 {I("amount"):N0}머니, 내 잔액 {money:N0}");
                msg = new { t = "gs", req, op, ok = true, done, money };
                break;
            }
            default:
                // An unknown or missing op still gets a reply with the same req, so the page is
                // not left waiting.
                msg = new { t = "gs", req, op, ok = false, error = "모르는 op" };
                break;
        }
        // Every branch assigns msg, so each request gets exactly one reply.
        Post(msg);
    }

    /// <summary>게임(JS)에 응답을 보냅니다 — 웹뷰 스레드에서 보내야 하므로 다른 스레드면 넘깁니다.</summary>
    private void Post(object o)
    {
        try
        {
            // Messages sent before InitAsync has finished, or after disposal, are silently
            // dropped.
            if (IsDisposed || _web.CoreWebView2 is null) return;
            var json = System.Text.Json.JsonSerializer.Serialize(o);
            // BeginInvoke moves the send onto the UI thread; the inner null check covers the view
            // going away before that runs.
            if (InvokeRequired) BeginInvoke(() => { try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch { } });
            else _web.CoreWebView2.PostWebMessageAsJson(json);
        }
        catch { }
    }

    /// <summary>
    /// The time keeps only month, day, hour and minute with no year; boxing each row keeps the
    /// anonymous objects serializing with their fields.
    /// </summary>
    private static object RowsToObj(List<GameScoreService.Row> rows) =>
        rows.ConvertAll(r => (object)new { id = r.Id, name = r.Name, score = r.Score, wave = r.Wave, at = r.At.ToString("MM-dd HH:mm") });
}
