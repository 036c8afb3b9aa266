/*
 * Turns USB speed measurements for a card reader into user-facing advice. ReaderTip picks the
 * measurement for the selected drive letter, or falls back to _speedResult. It then asks
 * UsbSpeedProbe.ReaderAdvice to weigh that against the PC's port survey and maps the advice to a
 * toast tip, logging why no tip is attached when it returns null. Judge grades a single
 * measurement into a short label, display text, color and tooltip.
 */
using Dalvavel.Core.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;

namespace Dalvavel.UI
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Returns null when no measurement or port survey exists yet, when the advice is None, or
        /// when anything inside throws, so callers must treat the tip as optional.
        /// </summary>
        private Dalvavel.UI.Forms.InstallDoneToast.Tip? ReaderTip()
        {
            try
            {
                char dlLetter = '\0';
                // If SelectedDriveLetter throws, dlLetter stays '\0'. The per-letter lookup is
                // then skipped and the general _speedResult is used instead.
                try { dlLetter = SelectedDriveLetter(); } catch { }
                UsbSpeedProbe.Result? sp = (dlLetter != '\0' && _speedByLetter.TryGetValue(dlLetter, out UsbSpeedProbe.Result bl))
                    ? bl : _speedResult;
                // Both values are required because ReaderAdvice needs the measurement and the port
                // survey together.
                if (sp == null || _portSurvey == null)
                {
                    AppendLog("[완료 알림] 리더기 안내 없음 - 아직 재지 못했습니다.");
                    return null;
                }
                UsbSpeedProbe.Advice advice = UsbSpeedProbe.ReaderAdvice(sp, _portSurvey);
                if (advice == UsbSpeedProbe.Advice.None)
                {
                    AppendLog($"[완료 알림] 리더기 안내 없음 - 할 말 없음(" +
                              $"{(dlLetter == '\0' ? "글자모름" : $"{dlLetter}:")} {UsbSpeedProbe.Describe(sp)})");
                    return null;
                }
                // A negative WriteMBps means no write speed was measured, so only the link is
                // shown. Otherwise the "0.0" format rounds to one decimal, e.g. 12.34 becomes
                // "12.3MB/s".
                string here = sp.WriteMBps >= 0
                    ? $"지금 {sp.Link} 자리 · 쓰기 {sp.WriteMBps:0.0}MB/s"
                    : "지금 " + sp.Link + " 자리";
                Dalvavel.UI.Forms.InstallDoneToast.Tip? tip;
                switch (advice)
                {
                    case UsbSpeedProbe.Advice.MoveUsb30Port:
                        tip = new Dalvavel.UI.Forms.InstallDoneToast.Tip
                        {
                            Icon = "🔌", Action = true,
                            Title = "USB 자리를 옮기면 더 빨라집니다",
                            Lines = new[]
                            {
                                here,
                                "리더기는 3.0 입니다 - 파란색 USB 자리에 꽂아 보세요.",
                                "★ 끝까지 한 번에 꾹 꽂으세요 - 천천히 꽂으면 2.0 으로 붙습니다."
                            }
                        };
                        break;
                    case UsbSpeedProbe.Advice.NoUsb30Port:
                        tip = new Dalvavel.UI.Forms.InstallDoneToast.Tip
                        {
                            Icon = "💡", Action = false,
                            Title = "이 PC 에는 USB 3.0 자리가 없습니다",
                            Lines = new[]
                            {
                                here,
                                "리더기는 3.0 이지만 옮길 자리가 없습니다 - PC 쪽 한계입니다."
                            }
                        };
                        break;
                    case UsbSpeedProbe.Advice.ReaderIsUsb20:
                        tip = new Dalvavel.UI.Forms.InstallDoneToast.Tip
                        {
                            Icon = "🔌", Action = true,
                            Title = "USB 2.0 으로 붙어 있습니다",
                            Lines = new[]
                            {
                                here + (sp.HubDepth > 1 ? $" · 허브를 {sp.HubDepth}단 거침" : ""),
                                "다른 USB 자리(되도록 PC 뒷면)에 바꿔 꽂아 보세요.",
                                "자리를 바꿔도 2.0 이면 리더기가 2.0 입니다(바꾸면 평균 10 → 21MB/s)."
                            }
                        };
                        break;
                    case UsbSpeedProbe.Advice.ReaderHoldsBack:
                        tip = new Dalvavel.UI.Forms.InstallDoneToast.Tip
                        {
                            Icon = "💡", Action = false,
                            Title = "리더기가 USB 2.0 입니다",
                            Lines = new[]
                            {
                                here,
                                "자리를 옮겨도 그대로입니다 - 리더기가 2.0 이라서요.",
                                "USB 3.0 리더기로 바꾸면 빨라집니다(평균 10 → 21MB/s)."
                            }
                        };
                        break;
                    // Any other advice value produces no tip, which also skips the log line below.
                    default:
                        tip = null;
                        break;
                }
                if (tip != null)
                    AppendLog("[완료 알림] 리더기 안내 붙임 · " + advice + " · "
                              + UsbSpeedProbe.Describe(sp) + " · 이 PC 3.0 자리 " + _portSurvey.Super);
                return tip;
            }
            catch { return null; }
        }
        /// <summary>
        /// The checks run in order slow, middling, unknown, fast, and the first match wins. For
        /// example, a write of 1.5 MB/s is red even when SuperCapableButSlow is set. A write of 3.5
        /// MB/s is amber. A write of 8 MB/s is green.
        /// </summary>
        private static (string ring, string text, Color color, string tip) Judge(char letter, UsbSpeedProbe.Result r)
        {
            Color green = Color.FromArgb(0x2E, 0xA0, 0x5A);
            Color amber = Color.FromArgb(0xE6, 0x96, 0x14);
            Color red = Color.FromArgb(0xD6, 0x3C, 0x32);
            string speed = r.WriteMBps >= 0 ? $" · {r.WriteMBps:0.0}MB/s" : "";
            // The link text is kept only when it starts with "USB" but not "USB 아님". Otherwise the
            // drive label reads "내장 리더기" for a "USB 아님" link and "메모리" for anything else.
            string link = r.Link.StartsWith("USB") && !r.Link.StartsWith("USB 아님") ? r.Link : "";
            string driveTxt = $"💾 {letter}: " + (link.Length > 0 ? link : r.Link.StartsWith("USB 아님") ? "내장 리더기" : "메모리");
            if (r.Link.StartsWith("USB 1") || (r.WriteMBps >= 0 && r.WriteMBps < 2))
                return ("느림", driveTxt + speed + " · 느림", red,
                    "메모리 쪽이 많이 느립니다. 리더기를 PC 뒷면 USB 포트(파란색이면 더 좋습니다)에 다시 꽂아 보시고,\n그래도 느리면 리더기나 메모리를 바꿔 보세요.\n\n"
                    + UsbSpeedProbe.Describe(r) + "\n(누르면 다시 잽니다)");
            // SuperCapableButSlow alone is enough for amber, even with a fast or unmeasured write
            // speed. Its tooltip and text differ from those of the plain under-5 MB/s case.
            if (r.SuperCapableButSlow || (r.WriteMBps >= 0 && r.WriteMBps < 5))
                return ("보통", driveTxt + speed + (r.SuperCapableButSlow ? " · 포트 바꾸면 빨라짐" : " · 보통"), amber,
                    (r.SuperCapableButSlow ? "빠른 리더기(USB 3.0)인데 느린 포트에 꽂혀 있습니다. PC 의 파란색 USB 포트에 다시 꽂으면 빨라집니다.\n\n" : "쓸 만한 속도지만 빠르지는 않습니다. 뒷면 USB 포트에 꽂으면 나아질 수 있습니다.\n\n")
                    + UsbSpeedProbe.Describe(r) + "\n(누르면 다시 잽니다)");
            // Only the exact link "모름" with no write speed counts as unknown. A known non-USB-1
            // link with no write speed falls through to the green result.
            if (r.Link == "모름" && r.WriteMBps < 0)
                return ("모름", driveTxt + " · 속도 모름", Color.FromArgb(0x78, 0x82, 0x91),
                    "속도를 재지 못했습니다.\n\n" + UsbSpeedProbe.Describe(r) + "\n(누르면 다시 잽니다)");
            return ("빠름", driveTxt + speed + " · 빠름", green, "메모리 속도가 좋습니다.\n\n" + UsbSpeedProbe.Describe(r) + "\n(누르면 다시 잽니다)");
        }
    }
}
