namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// What Lemon Squeezy will take as an email in checkout prefill.
///
/// The host keeps a client's email, so it pre-fills every order.  Lemon
/// Squeezy refuses a checkout whose email does not look like one, and such
/// an order would leave the client with no way to pay.  So the plugin sends
/// only a plain address with one <c>@</c>, text on both sides of it, no
/// white space or control characters and no more than
/// <see cref="MaxLength" /> characters.  Anything else (and any client who
/// never had an email) gets the empty field.
/// </summary>
internal static class LemonSqueezyPayerEmails
{
    /// <summary>
    /// The longest email the plugin sends to Lemon Squeezy.
    /// </summary>
    public const int MaxLength = 254;

    private const char AtSign = '@';

    /// <summary>
    /// What to send for this email - the trimmed address, or nothing.
    /// </summary>
    /// <param name="payerEmail">The email the host has for this client.</param>
    public static string? Prefill(string? payerEmail)
    {
        // Trimming first keeps surrounding spaces from failing the white-space check below. A null
        // email stays null and yields no prefill.
        var email = payerEmail?.Trim();
        if (string.IsNullOrEmpty(email) || email.Length > MaxLength
            || email.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            return null;
        }

        // The address needs text before the @ (at > 0) and exactly one @, because the first and
        // last match agree. It also needs text after it. "a@b" passes; "@b", "a@" and "a@b@c" do
        // not.
        var at = email.IndexOf(AtSign);
        return at > 0 && at == email.LastIndexOf(AtSign) && at < email.Length - 1
            ? email
            : null;
    }
}
