/*
 * Small decision tables. ConfigSaveRules keeps server-applied values out of the local file.
 * SessionRules sorts a machine into a session kind from four flags and answers which kinds act as
 * server and which have a local player.
 */
namespace Runeskald.Pure
{
    /// <summary>
    /// Decides what to write to a configuration file while a server's configuration is in force:
    /// the local text when there is one, so the server's value is not written into the local file.
    /// </summary>
    public static class ConfigSaveRules
    {
        public static string TextToSave(string inForceText, bool serverValuesApplied, bool hasLocal, string localText)
        {
            // Example: server values are applied and the local text is "5" while "10" is in force,
            // so "5" is saved. With no server values applied, "10" is saved.
            if (serverValuesApplied && hasLocal && localText != null)
                return localText;
            return inForceText;
        }
    }

    public static class SessionRules
    {
        /// <summary>What kind of session is happening on this machine.</summary>
        public static SessionKind Decide(bool hasNetwork, bool isServer, bool openServer, bool headless)
        {
            // The order matters: without a network nothing else counts, and a non-server is a
            // client whatever the other flags say.
            if (!hasNetwork) return SessionKind.None;

            if (!isServer) return SessionKind.Client;

            if (headless) return SessionKind.DedicatedServer;

            // A non-headless server is Host when open and SinglePlayer otherwise.
            return openServer ? SessionKind.Host : SessionKind.SinglePlayer;
    }

        public static bool IsServer(SessionKind kind)
        {
            return kind == SessionKind.SinglePlayer || kind == SessionKind.Host || kind == SessionKind.DedicatedServer;
    }

        public static bool HasLocalPlayer(SessionKind kind)
        {
            // DedicatedServer is a server with no local player, Client has a player but is not a
            // server, and None is neither.
            return kind == SessionKind.SinglePlayer || kind == SessionKind.Host || kind == SessionKind.Client;
    }
    }
}

namespace Runeskald.Pure
{
    /// <summary>What kind of game session this process is in; None outside one.</summary>
    public enum SessionKind { None, SinglePlayer, Host, Client, DedicatedServer }
}
