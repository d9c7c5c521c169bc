/*
 * Plain data classes a mod fills in to describe recipes, ingredients and build pieces by prefab
 * name. The code that reads them turns names into game objects, so a wrong name only shows up at
 * that point.
 */
using System.Collections.Generic;

namespace Runeskald.Content
{
    /// <summary>
    /// A recipe a mod wants added. Item and station are prefab names - the game's
    /// own or another mod's. Mods talk to these types only; the game structures
    /// behind them stay in this assembly.
    /// </summary>
    public sealed class RecipeDef
    {
        public string Name;
        public string Item;
        public string CraftingStation;
        public string RepairStation;
        public bool RequireOnlyOneIngredient;

        public int Amount = 1;
        public int MinStationLevel = 1;
        public bool Enabled = true;
        public float QualityResultAmountMultiplier = 1f;
        /// <summary>Sort weight of the recipe in the crafting list.</summary>
        public int ListSortWeight = 100;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<RequirementDef> Requirements = new List<RequirementDef>();
    }

    /// <summary>An ingredient of a recipe or piece; Amount grows by AmountPerLevel
    /// per upgrade level of the crafting result.</summary>
    public sealed class RequirementDef
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover = true;

        /// <summary>
        /// With the parameterless constructor, fields are set by initializer; Amount then defaults
        /// to 1 and Recover to true.
        /// </summary>
        public RequirementDef() { }

        public RequirementDef(string item, int amount, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    /// <summary>A build piece; Table is the item whose build menu it goes
    /// into, the Hammer by default.</summary>
    public sealed class PieceDef
    {
        /// <summary>
        /// Must name an item that has a build menu; otherwise Pieces skips the piece with a
        /// warning.
        /// </summary>
        public string Table = "Hammer";
        public List<RequirementDef> Requirements = new List<RequirementDef>();
        /// <summary>
        /// Null keeps the prefab's own category. A null or empty Name and a null Description
        /// likewise keep the prefab's own, but an empty Description is written.
        /// </summary>
        public Piece.PieceCategory? Category;
        public string CraftingStation;
        public string Name;
        public string Description;
    }
}
