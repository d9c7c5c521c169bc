using UnityEngine;

namespace Runeskald.UI;

public static partial class GameUI
{
    /// <summary>
    /// Registered rather than set: several of these may be shown at once.
    /// Input stops for as long as any of them is active. Entries that were
    /// destroyed are dropped when the set is read.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<GameObject> Blockers = [];
}
