/*
 * Builds the default SystemHost with the foundation, authentication and bridges systems in this
 * order, which sets initialization order and reverse shutdown order.
 */
using InRef.Systems.Authentication;
using InRef.Systems.Bridges;
using InRef.Systems.Foundation;

namespace InRef.Systems;

public static class DefaultSystemComposition
{
    public static SystemHost Create()
    {
        return new SystemHost(
        [
            new FoundationSystem(),
            new AuthenticationSystem(),
            new BridgesSystem()
        ]);
    }
}
