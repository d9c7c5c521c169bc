/*
 * Says when a client may receive its first synced value.
 */
namespace Runeskald.Pure
{
    /// <summary>
    /// Whether a client is ready for its first synced value: its player has spawned or the server's
    /// snapshot has arrived. Without either, it is ready once it knows the server does not run this
    /// library.
    /// </summary>
    public static class ConfigReadiness
    {
        public static bool ClientReady(bool serverModsKnown, bool serverHasRuneskald, bool snapshotReceived, bool playerSpawned)
        {
            if (snapshotReceived || playerSpawned) return true;

            // Without a snapshot or a spawned player, the client is ready only once the server's
            // mod list is known and does not include this library.
            return serverModsKnown && !serverHasRuneskald;
    }
    }
}
