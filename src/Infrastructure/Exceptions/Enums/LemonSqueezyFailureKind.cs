namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Infrastructure.Exceptions.Enums;

/// <summary>What went wrong with a call to Lemon Squeezy, carried by the call's own exception.</summary>
internal enum LemonSqueezyFailureKind
{
    /// <summary>The request reached Lemon Squeezy and was refused on its merits.</summary>
    Refused = 1,

    /// <summary>The request reached Lemon Squeezy and no resource was found under the id.</summary>
    NotFound = 2,

    /// <summary>Lemon Squeezy declined to work while being called too fast, and may later.</summary>
    RateLimited = 3,

    /// <summary>Lemon Squeezy failed on its own side of the call.</summary>
    ServerError = 4,

    /// <summary>The call's own send budget ran out before Lemon Squeezy answered.</summary>
    Timeout = 5,

    /// <summary>No usable answer could be had, and nothing sent has been confirmed to be included in its effect.</summary>
    Transport = 6,

    /// <summary>The answer carried no usable value.</summary>
    Unreadable = 7,

    /// <summary>The answer carried a body the plugin refused to read in full.</summary>
    TooLarge = 8,

    /// <summary>The answer was the host's redirect away from Lemon Squeezy, which is never followed with the API token.</summary>
    RedirectedAway = 9,

    /// <summary>Lemon Squeezy declined the request as unauthorised, because the token was refused (401) or the account may not do that (403).</summary>
    Unauthorized = 10,

    /// <summary>Lemon Squeezy answered with a status outside the contract every planned call names.</summary>
    UnexpectedStatus = 11,
}
