/*
 * Decodes base64url text, rejecting empty input or characters outside A–Z, a–z, 0–9, '-' and '_',
 * and returning false instead of throwing.
 */
namespace RalvoLin.Activation;

public static class Base64Url
{
    public static bool TryDecode(string text, out byte[] data)
    {
        data = [];
        if (string.IsNullOrEmpty(text))
            return false;
        foreach (char value in text)
        {
            if (value is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_'))
                return false;
        }
        string base64 = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: length 6 gets two '=' to reach 8, and length 8 gets none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        try
        {
            data = Convert.FromBase64String(base64);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
