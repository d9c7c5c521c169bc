/*
 * Loads game assets out of the game's own bundles through soft references and keeps each useful
 * load in Holds by path, recording every mod that asked. FromBundles narrows the candidate paths
 * by kind unless it is given a full 'Assets/' path. It reuses a held reference when that gives the
 * kind asked for, and releases a fresh one that gives nothing usable. Typed turns a held asset
 * into the kind asked for, and ShaderFromBundles finds shaders by the end of their name.
 */
using System;
using System.IO;
using System.Reflection;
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
        // FromBundles: a game asset by name or path out of the game's own bundles, kept loaded once
        // found, with the mods that asked for it.
        internal static UnityEngine.Object FromBundles(Type type, string nameOrPath, Assembly mod)
        {
            // A bare name may match several candidate paths, which are tried in the order given.
            var ours = ModAssets.VanillaCandidates(nameOrPath);

            // A full path is taken as meant and not filtered by kind, so Typed may still load
            // another kind stored at that path.
            if (!nameOrPath.StartsWith("Assets/", StringComparison.Ordinal))
            {
                ours = StandInRules.Fitting(Kind(type), ours);
            }

            foreach (var p in ours)
            {
                Hold hold;
                if (Holds.TryGetValue(p, out hold))
                {
                    var known = Typed(type, hold);

                    // A held path that does not give this kind is skipped rather than loaded
                    // again, and the next candidate is tried.
                    if (known != null) { hold.Mods.Add(ContentModule.Owner(mod)); return known; }
                    continue;
                }

                SoftReferenceableAssets.AssetID id;
                if (!ModAssets.TryGetVanillaId(p, out id))
                {
                    continue;
                }

                var sr = new SoftReferenceableAssets.SoftReference<UnityEngine.Object>(id);
                // A reference that is invalid or fails to load is passed over without a message.
                if (!sr.IsValid || sr.Load() != LoadResult.RESULT_OK)
                {
                    continue;
                }

                hold = new Hold { Path = p, Reference = sr };
                var answer = Typed(type, hold);
                if (answer == null)
                {
                    // Released at once, so a load that gave nothing of the asked kind is not held.
                    sr.Release();
                    continue;
                }

                // Stored only once it gives a usable answer, so Holds lists only loads that served
                // some mod.
                Holds[p] = hold;
                hold.Mods.Add(ContentModule.Owner(mod));
                return answer;
            }

            return null;
        }

        // What a reference holds, as the kind asked for; otherwise the same path loaded from its
        // bundle as that kind.
        private static UnityEngine.Object Typed(Type type, Hold hold)
        {
            var asset = hold.Reference.Asset;
            if (type.IsInstanceOfType(asset))
            {
                return asset;
            }

            // A null held asset gives null, as does any component kind.
            if (asset == null || typeof(Component).IsAssignableFrom(type))
            {
                return null;
            }

            // Components are never asked for here.
            foreach (var bu in AssetBundle.GetAllLoadedAssetBundles())
            {
                // Streamed scene bundles are skipped. The first loaded bundle holding the path
                // answers, loading the object of the asked type stored at that path.
                if (bu != null && !bu.isStreamedSceneAssetBundle && bu.Contains(hold.Path))
                {
                    return bu.LoadAsset(hold.Path, type);
                }
            }

            return null;
        }

        // A shader in the game's bundles by the part of its name after the last '/', when what is
        // found bears the full name.
        private static UnityEngine.Object ShaderFromBundles(string name, Assembly mod)
        {
            // For 'Custom/Water' the bundles are searched for 'Water'. With no '/', LastIndexOf
            // gives -1 and the whole name is used. The result must bear the full name, so a
            // different shader named only 'Water' is not taken.
            var asset = FromBundles(typeof(Shader), name.Substring(name.LastIndexOf('/') + 1), mod);
            return asset != null && asset.name == name ? asset : null;
        }
    }
}
