using System;

namespace Renrelia.Hostpanel.Plugins.LemonSqueezy.Domain;

// The plugin store holds the most keys it may.
sealed class LemonSqueezyStoreException() : Exception(
    "The plugin store is full: it holds the most keys it may.");
