using System.Text;

namespace Dalvavel.UI;

/// <summary>
/// 한/영 키를 잘못 놓고 친 글자 되돌리기 — 두벌식 자판 기준.
/// 예: "tlsxmfp" → "신트레", "ㄴㅡ3" → "sm3".
/// </summary>
public static class KeyboardHangul
{
    // 영문 자판 글자 → 두벌식 자모 (Shift 는 된소리·ㅒ·ㅖ만 다르다)
    const string Keys = "qwertyuiopasdfghjklzxcvbnmQWERTOP";
    const string Jamo = "ㅂㅈㄷㄱㅅㅛㅕㅑㅐㅔㅁㄴㅇㄹㅎㅗㅓㅏㅣㅋㅌㅊㅍㅠㅜㅡㅃㅉㄸㄲㅆㅒㅖ";

    const string Cho = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";
    const string Jung = "ㅏㅐㅑㅒㅓㅔㅕㅖㅗㅘㅙㅚㅛㅜㅝㅞㅟㅠㅡㅢㅣ";
    const string Jong = " ㄱㄲㄳㄴㄵㄶㄷㄹㄺㄻㄼㄽㄾㄿㅀㅁㅂㅄㅅㅆㅇㅈㅊㅋㅌㅍㅎ";

    // 겹모음·겹받침: 앞 + 뒤 → 합친 것
    static readonly string[] Vowel2 = { "ㅗㅏㅘ", "ㅗㅐㅙ", "ㅗㅣㅚ", "ㅜㅓㅝ", "ㅜㅔㅞ", "ㅜㅣㅟ", "ㅡㅣㅢ" };
    static readonly string[] Final2 = { "ㄱㅅㄳ", "ㄴㅈㄵ", "ㄴㅎㄶ", "ㄹㄱㄺ", "ㄹㅁㄻ", "ㄹㅂㄼ", "ㄹㅅㄽ", "ㄹㅌㄾ", "ㄹㅍㄿ", "ㄹㅎㅀ", "ㅂㅅㅄ" };

    static char Join(string[] table, char a, char b)
    {
        foreach (var t in table) if (t[0] == a && t[1] == b) return t[2];
        return '\0';
    }

    static bool IsVowel(char j) => Jung.IndexOf(j) >= 0;

    /// <summary>영문으로 친 글자를 한글로 모아 쓴다. 영문 글자가 없으면 null.</summary>
    public static string? ToHangul(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.Any(c => c < 128 && char.IsLetter(c))) return null;
        var sb = new StringBuilder();
        char cho = '\0', jung = '\0', jong = '\0';

        void Flush()
        {
            if (cho != '\0' && jung != '\0')
                sb.Append((char)(0xAC00 + (Cho.IndexOf(cho) * 21 + Jung.IndexOf(jung)) * 28 + Jong.IndexOf(jong == '\0' ? ' ' : jong)));
            else if (cho != '\0') sb.Append(cho);
            else if (jung != '\0') sb.Append(jung);
            cho = jung = jong = '\0';
        }

        foreach (char ch in text)
        {
            int k = Keys.IndexOf(ch);
            if (k < 0) k = Keys.IndexOf(char.ToLowerInvariant(ch));
            if (k < 0) { Flush(); sb.Append(ch); continue; }
            char j = Jamo[k];
            if (!IsVowel(j))
            {
                char both;
                if (cho != '\0' && jung != '\0' && jong == '\0' && Jong.IndexOf(j) > 0) jong = j;
                else if (jong != '\0' && (both = Join(Final2, jong, j)) != '\0') jong = both;
                else { Flush(); cho = j; }
            }
            else
            {
                char both;
                if (cho != '\0' && jung == '\0') jung = j;
                else if (jung != '\0' && jong == '\0' && (both = Join(Vowel2, jung, j)) != '\0') jung = both;
                else if (jong != '\0')
                {
                    // 받침이 다음 글자의 첫소리로 넘어간다(겹받침이면 뒤쪽만)
                    char move = jong, keep = '\0';
                    foreach (var t in Final2) if (t[2] == jong) { keep = t[0]; move = t[1]; }
                    jong = keep;
                    Flush();
                    cho = move; jung = j;
                }
                else { Flush(); jung = j; }
            }
        }
        Flush();
        return sb.ToString();
    }

    /// <summary>한글로 친 글자를 영문 자판 글자로 되돌린다. 한글이 없으면 null.</summary>
    public static string? ToLatin(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var sb = new StringBuilder();
        bool any = false;

        void Key(char jamo)
        {
            int k = Jamo.IndexOf(jamo);
            if (k >= 0) { sb.Append(Keys[k]); return; }
            // 겹모음·겹받침은 두 글자로 친다
            foreach (var t in Vowel2) if (t[2] == jamo) { Key(t[0]); Key(t[1]); return; }
            foreach (var t in Final2) if (t[2] == jamo) { Key(t[0]); Key(t[1]); return; }
        }

        foreach (char ch in text)
        {
            if (ch >= 0xAC00 && ch <= 0xD7A3)
            {
                int n = ch - 0xAC00;
                Key(Cho[n / (21 * 28)]);
                Key(Jung[n / 28 % 21]);
                if (n % 28 > 0) Key(Jong[n % 28]);
                any = true;
            }
            else if (ch >= 0x3131 && ch <= 0x3163) { Key(ch); any = true; }
            else sb.Append(ch);
        }
        return any ? sb.ToString() : null;
    }
}
