/*
 * Turns free-form phone input into a display string or an E.164 string. Format strips non-digits,
 * FormatDigits rewrites a leading 8 to 7 and prefixes 7 to bare ten-digit numbers starting with 9,
 * and FormatRussian groups numbers starting with 7. E164 applies the same rewrites, adds length
 * checks and returns empty on failure.
 */
using System.Text;

namespace CalviNix.Core;

/// <summary>Форматирование и нормализация телефонных номеров.</summary>
public static class PhoneFormatter
{
    public static string DigitsOnly(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsDigit(c)) b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>Сырой ввод → отображаемый E.164-like (+7 (900) 123-45-67).</summary>
    public static string Format(string raw)
    {
        return FormatDigits(DigitsOnly(raw));
    }

    public static string FormatDigits(string digits)
    {
        // 8XXXXXXXXXX → 7XXXXXXXXXX
        if (digits.Length > 0 && digits[0] == '8')
        {
            // The 8 rewrite runs first, so 8900123456 becomes 7900123456 and the ten-digit rule
            // below no longer pads it.
            digits = "7" + digits[1..];
        }

        // 9XXXXXXXXX (10 цифр, без кода страны) → 7 + цифры
        if (digits.Length == 10 && digits[0] == '9')
        {
            digits = "7" + digits;
        }

        // The branch below reads digits[0], so empty input must return before it.
        if (digits.Length == 0) return "";

        // Российский формат
        if (digits[0] == '7')
        {
            // Digits past eleven are dropped, so FormatRussian never gets more than 11.
            if (digits.Length > 11) digits = digits[..11];
            return FormatRussian(digits);
        }
        else
        {
            // Not Russian — show as is with + prefix
            return "+" + (digits.Length > 15 ? digits[..15] : digits);
        }
    }

    private static string FormatRussian(string digits)
    {
        // digits: 7XXXXXXXXXX (11 chars)
        var d = digits;

        var sb = new StringBuilder("+7");

        // +7 (900) 123-45-67

        if (d.Length > 1)
        {
            // area code after '7'
            var area = d.Substring(1, Math.Min(4, d.Length) - 1);
            sb.Append(" (").Append(area);
            // Partial input is grouped only as far as it goes: 790 gives "+7 (90" with no closing
            // bracket.
            if (d.Length >= 4)
            {
                sb.Append(')');
            }
        }
        // next 3 digits
        if (d.Length > 4)
        {
            sb.Append(' ');
            // For 79001234567 the slices are 900, 123, 45 and 67, giving "+7 (900) 123-45-67".
            sb.Append(d.Substring(4, Math.Min(7, d.Length) - 4));
        }
        // one more segment
        if (d.Length > 7)
        {
            sb.Append('-');
            sb.Append(d.Substring(7, Math.Min(9, d.Length) - 7));
        }
        // last segment
        if (d.Length > 9)
        {
            sb.Append('-');
            sb.Append(d.Substring(9, Math.Min(11, d.Length) - 9));
        }

        return sb.ToString();
    }

    /// <summary>Возвращает E.164 (+7XXXXXXXXXX) или пустую строку, если невалидно.</summary>
    public static string E164(string s)
    {
        var digits = DigitsOnly(s);
        if (digits.Length == 0) return "";
        if (digits[0] == '8') digits = "7" + digits[1..];
        if (digits.Length == 10 && digits[0] == '9') digits = "7" + digits;
        if (digits.Length < 8 || digits.Length > 15) return "";
        // Numbers starting with 7 must have exactly 11 digits, so 790012345 is rejected.
        if (digits[0] == '7' && digits.Length != 11) return "";

        return "+" + digits;
    }

    /// <summary>
    /// E164 returns either empty or "+" with at least eight digits, so this is true exactly when
    /// E164 is non-empty.
    /// </summary>
    public static bool IsValidE164(string s) => E164(s).Length >= 9;
}
