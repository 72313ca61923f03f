// Stand-in for the hosting panel's plugin SDK: the enums the panel and its plugins share.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState { Unknown, Pending, Paid, Declined, Reversed }

public enum PluginHealth { Healthy, Degraded, Unavailable, Error }

public enum PluginHttpFault { Oversized, Redirected, Transport, Timeout }

public enum PluginArea { Payment }

public enum PluginRouteMethod { Get, Post }
