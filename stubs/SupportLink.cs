/*
 * STAND-IN for the remote-support service, which is not rebuilt: Tick does nothing.
 */
namespace BelreVan
{
    public static class SupportLink
    {
        public static void Tick(BridgeClient client)
        {
        }
    }
}
