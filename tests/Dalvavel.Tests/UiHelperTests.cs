using Dalvavel.UI;

namespace Dalvavel.Tests;

/// <summary>Pure rules of the UI helpers MainForm uses: USB port advice and Hangul/Latin key mix-ups.</summary>
public class UiHelperTests
{
    [Fact]
    public void PortAdviceSpeaksOnlyForSlowLinksAndBlamesTheReaderOnlyWhenKnown()
    {
        var ports = new UsbSpeedProbe.Survey { Known = true, Super = 2, Total = 6 };
        var none = new UsbSpeedProbe.Survey { Known = true, Super = 0, Total = 4 };
        UsbSpeedProbe.Advice For(string link, bool capable = false, bool known = false, bool hub = false, UsbSpeedProbe.Survey? p = null)
            => UsbSpeedProbe.ReaderAdvice(new UsbSpeedProbe.Result { Link = link, SuperCapableButSlow = capable, CapableKnown = known, ThroughSlowHub = hub }, p ?? ports);

        Assert.Equal(UsbSpeedProbe.Advice.None, For("USB 3.0", known: true));
        Assert.Equal(UsbSpeedProbe.Advice.None, For("USB 아님"));
        Assert.Equal(UsbSpeedProbe.Advice.None, UsbSpeedProbe.ReaderAdvice(null, ports));
        Assert.Equal(UsbSpeedProbe.Advice.MoveToFasterPort, For("USB 2.0", capable: true, known: true));
        Assert.Equal(UsbSpeedProbe.Advice.NoFasterPortHere, For("USB 2.0", capable: true, known: true, p: none));
        // Capability unknown or a hub in the way: try another port before blaming the reader.
        Assert.Equal(UsbSpeedProbe.Advice.TryAnotherPort, For("USB 2.0"));
        Assert.Equal(UsbSpeedProbe.Advice.TryAnotherPort, For("USB 2.0", known: true, hub: true));
        Assert.Equal(UsbSpeedProbe.Advice.ReaderSlow, For("USB 2.0", known: true));
        // The shop report counts these words in the logged line.
        var slow = new UsbSpeedProbe.Result { Link = "USB 2.0", SuperCapableButSlow = true, ThroughSlowHub = true, HubDepth = 1, WriteMBps = 3.2 };
        Assert.Equal("USB 2.0 · 쓰기 3.2MB/s · 3.0 리더기가 느린 포트 · 허브 1단", UsbSpeedProbe.Describe(slow));
        Assert.True(UsbSpeedProbe.LooksSlow(slow));
    }

    [Fact]
    public void KeysTypedInTheWrongInputModeAreTurnedBack()
    {
        Assert.Equal("쏘렌토", KeyboardHangul.ToHangul("Thfpsxh"));
        Assert.Equal("닭갈비", KeyboardHangul.ToHangul("ekfrrkfql"));   // 갊 + ㅣ: only the ㅂ of the double final moves on
        Assert.Equal("sm3", KeyboardHangul.ToLatin("ㄴㅡ3"));
        Assert.Equal("dhksfy", KeyboardHangul.ToLatin("완료"));
        // Nothing to turn: null, so the caller tries the other way.
        Assert.Null(KeyboardHangul.ToHangul("쏘렌토 3"));
        Assert.Null(KeyboardHangul.ToLatin("SM3"));
    }
}
