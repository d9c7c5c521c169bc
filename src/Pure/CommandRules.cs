/*
 * Grants admins every command and everyone else only commands whose access is Anyone.
 */
namespace Runeskald.Pure
{
    public static class CommandRules
    {
        /// <summary>
        /// May someone use a command of this kind? An admin may use any; anyone else only those
        /// open to anyone.
        /// </summary>
        public static bool Allowed(CommandAccess access, bool isAdmin)
        {
            return isAdmin || access == CommandAccess.Anyone;
    }
    }
}

namespace Runeskald.Pure
{
    /// <summary>Who may run a command.</summary>
    public enum CommandAccess { Anyone, AdminOnly }
}
