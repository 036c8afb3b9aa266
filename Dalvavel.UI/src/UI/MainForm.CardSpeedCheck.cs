/*
 * Measures a just-inserted card's USB link and, when asked, its write speed, then shows, logs and
 * records the result. The link is read first. A write test runs only if card detection, the
 * updater and formatting are all idle after a wait of up to ResumeWaitSeconds, and a rate below 5
 * MB/s gets one retry. The result is stored per drive letter, the PC's USB ports are surveyed only
 * while no survey exists, and a branch event is sent for a card-and-link key not yet seen today,
 * or when forced. The finally block resets _speedRunning to 0 so another check can start.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.UI;

public partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// 카드를 꽂으면 잠깐 속도를 잰다.
    /// </summary>
    private async Task CheckCardSpeedAsync(char letter, bool allowWrite = false, bool force = false)
    {
        try
        {
            var r = UsbSpeedProbe.LinkFor(letter);          // 링크만 먼저 - 쓰기는 형편을 본다
            if (allowWrite)
            {
                // The loop checks once per second and ends as soon as nothing is busy; if the
                // flags are still set after ResumeWaitSeconds, the write test is skipped.
                for (int k = 0; k < ResumeWaitSeconds && (_cardDetectBusy || _updaterRunning || DriveService.IsFormatting); k++)
                    await Task.Delay(1000);      // 붙자마자 갉지 않게 잠깐 비켜선다
                bool busyNow = _cardDetectBusy || _updaterRunning || DriveService.IsFormatting;
                if (!busyNow)
                    try { busyNow = (bool)Invoke(() => _cardDetectBusy || _updaterRunning || DriveService.IsFormatting); } catch { busyNow = true; }
                if (busyNow)
                    r.WriteNote = "카드 작업 중이라 쓰기 시험 건너뜀";
                else
                {
                    await Task.Delay(3000);
                    var wt = Task.Run(() => UsbSpeedProbe.MeasureWrite(letter, r, 4, 15));
                    // WhenAny only stops the wait after 25 s; it does not cancel the measuring
                    // task.
                    if (await Task.WhenAny(wt, Task.Delay(25000)) != wt) r.WriteNote = "쓰기 시험 25초 넘음";
                    else if (r.WriteMBps >= 0 && r.WriteMBps < 5 && !_updaterRunning && !_cardDetectBusy)
                    {
                        // A rate in [0, 5) is measured once more 5 s later and the higher rate is
                        // kept, e.g. 3.2 then 6.1 keeps 6.1. If the retry times out or is
                        // negative, the first rate is put back.
                        double first = r.WriteMBps;
                        await Task.Delay(5000);
                        var wt2 = Task.Run(() => UsbSpeedProbe.MeasureWrite(letter, r, 4, 15));
                        if (await Task.WhenAny(wt2, Task.Delay(25000)) == wt2 && r.WriteMBps >= 0)
                        {
                            double second = r.WriteMBps;
                            r.WriteMBps = Math.Max(first, second);
                            // " · " is added only when a note already exists.
                            r.WriteNote += (r.WriteNote.Length > 0 ? " · " : "") + $"두 번 잼 {first:0.0}/{second:0.0}";
                        }
                        else r.WriteMBps = first;
                    }
                }
            }
            var (text, shownText, col, tip) = Judge(letter, r);
            BeginInvoke(() => ShowSpeed(letter, shownText, col, tip));
            AppendLog($"[메모리 속도] {letter}: {UsbSpeedProbe.Describe(r)} → {text}");
            _speedResult = r;
            _speedByLetter[letter] = r;
            if (_portSurvey == null)                  // 이 PC 의 USB 자리는 한 번만 센다
            {
                var ports = UsbSpeedProbe.PortSurvey(3);
                _portSurvey = ports;
                AppendLog($"[메모리 속도] 이 PC 의 USB 자리: 3.0 {(ports.Known ? ports.Super.ToString() : "모름")} / 전부 {(ports.Known ? ports.Total.ToString() : "모름")}");
            }
            string ser = "";
            try { ser = CardBackupService.ReadVolumeSerial($@"{letter}:\"); } catch { }   // 같은 카드·다른 자리 판단의 열쇠
            // The volume serial ties the key to the card, and the link tells its ports apart. If
            // the serial can't be read, the drive letter is used.
            string speedKey = (ser.Length > 0 ? ser : letter.ToString()) + "|" + r.Link;   // 꽂은 메모리+자리 하루 한 줄
            bool freshLog; lock (_speedLoggedToday)
            {
                // A new day empties the set. Add returns false for a key already present, so each
                // key logs once a day.
                if (_speedLoggedDay != DateTime.Today) { _speedLoggedDay = DateTime.Today; _speedLoggedToday.Clear(); }
                freshLog = _speedLoggedToday.Add(speedKey);
            }
            if (text == "느림" && freshLog && r.WriteMBps >= 0)
                AppendLog($"[메모리 속도] 느림 안내 대상(안내는 꺼 둠 - 기록만): {letter}: 초당 {r.WriteMBps:0.0}MB");
            _lastReader = UsbSpeedProbe.ReaderTag(r);
            // `ok` is false when the probe judges the card slow.
            if (freshLog || force)
                await new BranchEventService().LogAsync("card_speed",
                    _loginAccount?.Id ?? "(로그인전)", $"{letter}: · {r.Link} · {text}",
                    UsbSpeedProbe.Describe(r) + (ser.Length > 0 ? " · 카드번호 " + ser : "") + CardShape(letter) + (force ? " · 다시 잼" : ""),
                    ok: !UsbSpeedProbe.LooksSlow(r));
        }
        catch { }
        finally { Interlocked.Exchange(ref _speedRunning, 0); }
    }
}
