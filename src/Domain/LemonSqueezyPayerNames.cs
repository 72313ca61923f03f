namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// What Lemon Squeezy will take as a name in checkout prefill.
///
/// Sending the client's name prefills the checkout, so the person does not
/// type what the host already has for them.  Only what Lemon Squeezy can
/// take is sent: not empty, at most <see cref="MaxLength" /> characters,
/// no control characters.  Anything else - and any client who never gave
/// a name - gets the empty field instead.
/// </summary>
internal static class LemonSqueezyPayerNames
{
    /// <summary>
    /// The longest name the plugin sends to Lemon Squeezy.
    /// </summary>
    public const int MaxLength = 128;

    /// <summary>
    /// What to send for this name - the trimmed name, or nothing.
    /// </summary>
    /// <param name="payerName">The name the host has for this client.</param>
    public static string? Prefill(string? payerName)
    {
        // Trimming before measuring means surrounding white space neither counts toward MaxLength
        // nor passes as a name on its own.
        var name = payerName?.Trim();

        // Unlike an email, a name may hold inner spaces. A name over 128 characters is dropped
        // whole, not shortened.
        return !string.IsNullOrEmpty(name) && name.Length <= MaxLength
            && !name.Any(char.IsControl)
                ? name
                : null;
    }
}
