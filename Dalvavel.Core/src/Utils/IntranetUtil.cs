using System.Text;

namespace Dalvavel.Core.Utils;

/// <summary>사내 입력 검사 도우미 — 호환형 문자 정규화와 사업자번호 검사.</summary>
public static class IntranetUtil
{
    /// <summary>호환형 문자(전각 영숫자, 반각 가타카나 같은 것)를 보통 문자로 바꾼다(NFKC). 앞뒤 공백은 그대로 둔다.</summary>
    public static string NormalizeCompat(string text) => (text ?? "").Normalize(NormalizationForm.FormKC);

    /// <summary>사업자등록번호(10자리, '-'는 있어도 됨)의 검증번호가 맞는지.</summary>
    public static bool IsBizNo(string bizNo)
    {
        var digits = NormalizeCompat(bizNo).Replace("-", "").Trim();
        if (digits.Length != 10 || !digits.All(char.IsDigit)) return false;
        int[] w = { 1, 3, 7, 1, 3, 7, 1, 3, 5 };
        int sum = 0;
        for (int i = 0; i < 9; i++) sum += (digits[i] - '0') * w[i];
        sum += (digits[8] - '0') * 5 / 10;
        return (10 - sum % 10) % 10 == digits[9] - '0';
    }
}
