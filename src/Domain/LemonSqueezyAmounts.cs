namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>
/// The amount ranges the gateway sends to Lemon Squeezy: a charge must be positive, a
/// claimed total must merely exist. Both are bounded by <see cref="MaxMinor"/>, and the
/// cap is inclusive.
/// </summary>
internal static class LemonSqueezyAmounts
{
    /// <summary>Greatest accepted amount, <c>int32.MaxValue</c>.</summary>
    public const long MaxMinor = int.MaxValue;

    /// <summary>True when <paramref name="amountMinor"/> is a chargeable amount, [1, <see cref="MaxMinor"/>].</summary>
    public static bool IsPositive(long? amountMinor) => amountMinor is > 0 and <= MaxMinor;

    /// <summary>True when <paramref name="amountMinor"/> is a total the rule can evaluate: [0, <see cref="MaxMinor"/>].</summary>
    public static bool IsNotNegative(long? amountMinor) => amountMinor is >= 0 and <= MaxMinor;
}
