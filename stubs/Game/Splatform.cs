/*
 * Stand-in for the game's platform user id (namespace Splatform): not the real game, only what
 * Runeskald passes when it adds a map pin (an empty id for pins it owns).
 */
namespace Splatform {
    /// <summary>A platform's user id; default is no user.</summary>
    public struct PlatformUserID {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userId) {
            m_platform = platform;
            m_userID = userId;
        }

        public bool IsValid { get { return !string.IsNullOrEmpty(m_userID); } }

        public override string ToString() { return IsValid ? m_platform + "_" + m_userID : ""; }
    }
}
