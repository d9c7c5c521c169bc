/*
 * Stand-in for the game's World record: not the real game, only what Runeskald reads (its name
 * and uid). The ZNet stand-in builds it from its world settings on a server and from the server's
 * PeerInfo on a client.
 */

/// <summary>The loaded world.</summary>
public class World {
    public string m_name = "";
    public long m_uid;

    public World() { }

    public World(string name, long uid) {
        m_name = name;
        m_uid = uid;
    }
}
