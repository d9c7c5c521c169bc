/*
 * Decides at registration whether a command name is refused, queued or accepted.
 */
using System;

namespace Runeskald.Pure
{
    public static class CommandAdmissionRules
    {
        /// <summary>What to do with a command at registration time, given the names already
        /// known.</summary>
        public static CommandAdmission Admit(string name, bool takenByMod, bool gameTableReady,
                                             Func<string, bool> gameHas)
        {
            // A name already taken by a mod is refused even before the game table is ready. A null
            // gameHas means no game name conflicts.
            if (takenByMod) return CommandAdmission.RefusedDuplicate;

            if (!gameTableReady) return CommandAdmission.Queued;

            return gameHas != null && gameHas(name) ? CommandAdmission.RefusedGame : CommandAdmission.Accept;
    }
    }
}

namespace Runeskald.Pure
{
    /// <summary>What registration does with a command name.</summary>
    public enum CommandAdmission { Accept, Queued, RefusedDuplicate, RefusedGame }
}
