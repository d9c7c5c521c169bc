/*
 * Asks the game's asset runtime to make every asset loadable by name, once per session, and
 * records who asked. Reflection on two private fields of the runtime shows whether another mod
 * already did this and whether the asset list was already read. In that second case the call is
 * too late and changes nothing.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using SoftReferenceableAssets;
using UnityEngine;

namespace Runeskald.Assets
{
    public static partial class GameAssets
    {
        // IncludeAll: makes all of the game's assets loadable by name. Only before the game has read
        // its asset list, so in a plugin's own Awake.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IncludeAll()
        {
            // GetCallingAssembly names the calling mod only because NoInlining stops this method
            // from being inlined into another caller.
            var mine = ContentModule.Owner(Assembly.GetCallingAssembly());
            // Every call after the first successful one returns true, whoever made the first.
            if (_allBy != null)
            {
                return true;
            }

            // A field that reflection could not find is null, and its check is skipped.
            if (AllField != null && (bool)AllField.GetValue(null))
            {
                _allBy = "another mod, not through Runeskald";
                return true;
            }

            if (LoaderField != null && LoaderField.GetValue(null) != null)
            {
                Log.Error(mine + " called GameAssets.IncludeAll too late: the game has already read " +
                    "its asset list. Call it in the plugin's Awake.");
                return false;
            }

            Runtime.MakeAllAssetsLoadable();
            _allBy = mine;
            Log.Info("All of the game's assets can be loaded by name (asked for by " + mine + ").");
            return true;
        }
    }
}
