namespace Dalnodex.Core.Licensing;

public static class AccountEmail
{
    /// <summary>
    /// Trims and lower-cases the address so the same account is always sent in one form; a value
    /// without a local part and a domain around one '@' is refused.
    /// </summary>
    public static string Normalize(string email)
    {
        var normalized = email?.Trim().ToLowerInvariant() ?? string.Empty;
        var at = normalized.IndexOf('@');
        if (at <= 0 || at != normalized.LastIndexOf('@') || at == normalized.Length - 1)
        {
            throw new ArgumentException("Enter the email address used to sign up.", nameof(email));
        }

        return normalized;
    }
}
