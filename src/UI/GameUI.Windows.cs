using System.Collections.Generic;
using UnityEngine;

namespace Runeskald.UI;

public static partial class GameUI
{
    /// <summary>
    /// Every window of ours, so a scene turning over can put them all away.
    /// </summary>
    private static readonly List<GameObject> Windows = [];
}
