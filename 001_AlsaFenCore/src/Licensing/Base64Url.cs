/*
 * Converts bytes to and from unpadded URL-safe Base64: encoding swaps '+' and '/' for '-' and '_'
 * and drops '='; decoding reverses this and restores the padding.
 */
namespace AlsaFen.Core.Licensing;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes, Base64FormattingOptions.None)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] Decode(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
