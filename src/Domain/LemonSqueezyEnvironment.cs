using Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

/// <summary>The environment a dispatched webhook was verified against.</summary>
internal sealed record LemonSqueezyEnvironment(LemonSqueezyMode Mode, long StoreId, LemonSqueezyCurrency Currency);
