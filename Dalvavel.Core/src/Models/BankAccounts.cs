using System;

namespace Dalvavel.Core.Models
{
    /// <summary>지점 입금 계좌 번호(지점 계정 account): "은행명 계좌번호" 한 줄.</summary>
    public static class BankAccounts
    {
        /// <summary>은행 이름 — 앞에서부터 접두어로 맞춘다.</summary>
        public static readonly string[] Names =
        {
            "국민은행", "신한은행", "우리은행", "하나은행", "농협은행", "기업은행",
            "SC제일은행", "씨티은행", "산업은행", "수협은행", "우체국",
            "카카오뱅크", "케이뱅크", "토스뱅크", "iM뱅크(대구)", "부산은행", "경남은행",
            "광주은행", "전북은행", "제주은행", "새마을금고", "신협", "저축은행"
        };

        /// <summary>회원 콤보에 뜨는 이름 목록 (저축은행 제외).</summary>
        public static readonly string[] Choices = Array.FindAll(Names, n => n != "저축은행");

        /// <summary>
        /// Null parts count as empty, and an empty bank leaves only the number, with no leading
        /// space.
        /// </summary>
        public static string Join(string bank, string number)
            => ((bank ?? "").Trim() + " " + (number ?? "").Trim()).Trim();

        /// <summary>
        /// Reverses Join. The first entry of Names that starts the trimmed text, ignoring case,
        /// becomes Bank and the rest is Number. With no match, Bank is empty and Number is the
        /// whole text.
        /// </summary>
        public static (string Bank, string Number) Split(string? value)
        {
            string v = (value ?? "").Trim();
            foreach (var n in Names)
                if (v.StartsWith(n, StringComparison.OrdinalIgnoreCase))
                    return (n, v[n.Length..].Trim());
            return ("", v);
        }
    }
}
