/*
 * Under the id "bridges", Initialize and Shutdown simply forward to the matching static calls on
 * BlenderBridgeService, with no state of their own.
 */
using InRef.Services.Bridges;

namespace InRef.Systems.Bridges
{
    public sealed class BridgesSystem : IInRefSystem
    {
        public string Id => "bridges";

        public void Initialize()
        {
            BlenderBridgeService.Initialize();
        }

        public void Shutdown()
        {
            BlenderBridgeService.Shutdown();
        }
    }
}
