/*
 * Lets the game's building-parameter copy, paste and blueprint code carry a factory's recipe and
 * acceleration flag. Factory state is packed into a four-int array tagged with a marker and format
 * version 1. Harmony prefixes on BuildingParameters replace the default copy, serialize,
 * deserialize, paste and prebuild-restore steps for factory objects and pass everything else
 * through. Positive ids are entities and negative ids are prebuilds indexed by their negation.
 */
using HarmonyLib;
using UnityEngine;

namespace SprayFactory
{
    internal static class FactoryParameters
    {
        /// <summary>
        /// A positive id defers to the runtime check. A negative id must be in range, match its
        /// pool slot and carry the factory proto. Zero is never a factory.
        /// </summary>
        internal static bool IsFactory(PlanetFactory factory, int id)
        {
            if (id > 0) return FactoryRuntime.IsFactory(factory, id);
            return factory != null && id < 0 && -id < factory.prebuildPool.Length &&
                factory.prebuildPool[-id].id == -id && factory.prebuildPool[-id].protoId == Prototypes.ItemId;
        }

        /// <summary>
        /// The layout is marker, version 1, recipe id, then 1 if acceleration is forced and 0
        /// otherwise.
        /// </summary>
        internal static int[] Encode(int recipe, bool accelerate) => new[] { Prototypes.Marker, 1, recipe, accelerate ? 1 : 0 };

        internal static bool Decode(int[] data, out int recipe, out bool accelerate)
        {
            recipe = 0; accelerate = false;
            // Rejects null, short, unmarked or other-version arrays, leaving the outputs at 0 and
            // false.
            if (data == null || data.Length < 4 || data[0] != Prototypes.Marker || data[1] != 1) return false;
            recipe = data[2]; accelerate = data[3] != 0; return true;
        }

        /// <summary>
        /// A prebuild takes its recipeId unless its parameters decode. An entity reads its stored
        /// state under the lock. Unknown entities give 0 and false.
        /// </summary>
        internal static void Read(PlanetFactory factory, int id, out int recipe, out bool accelerate)
        {
            recipe = 0; accelerate = false;
            if (id < 0)
            {
                recipe = factory.prebuildPool[-id].recipeId;
                if (Decode(factory.prebuildPool[-id].parameters, out int decoded, out accelerate)) recipe = decoded;
            }
            else if (FactoryStore.TryGet(factory.planetId, id, out var state))
                lock (state.Sync) { recipe = state.RecipeId; accelerate = state.ForceAccMode; }
        }

        internal static bool Allowed(PlanetFactory factory, int recipe)
        {
            // Recipe 0 means no recipe and is always allowed. Any other recipe must exist and be
            // unlocked in the factory's history, falling back to the global history.
            if (recipe == 0) return true;
            return LDB.recipes.Select(recipe) != null &&
                (factory?.gameData?.history ?? GameMain.history)?.RecipeUnlocked(recipe) == true;
        }

        internal static void Apply(PlanetFactory factory, int id, int recipe, bool accelerate)
        {
            // For a prebuild, the recipe and parameters are written into its pool entry. For an
            // entity, the stored state is changed and then the sign is refreshed.
            if (id < 0)
            {
                factory.prebuildPool[-id].recipeId = recipe;
                factory.prebuildPool[-id].parameters = Encode(recipe, accelerate);
                factory.prebuildPool[-id].paramCount = 4;
            }
            else
            {
                var state = FactoryStore.Get(factory.planetId, id);
                lock (state.Sync) { state.ChangeRecipe(recipe); state.ForceAccMode = accelerate; }
                FactoryRuntime.UpdateSign(factory, id, LDB.recipes.Select(recipe), false);
            }
        }
    }

    [HarmonyPatch(typeof(BuildingParameters), "CopyFromFactoryObject")]
    internal static class CopyFactoryParameters
    {
        static bool Prefix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, ref bool __result)
        {
            if (!FactoryParameters.IsFactory(factory, objectId)) return true;
            // Clears first, then marks the parameters with building type 99 and the factory item,
            // which is what the other patches check.
            __instance.SetEmpty(); __instance.type = (BuildingType)99; __instance.itemId = Prototypes.ItemId;
            __instance.modelIndex = objectId > 0 ? factory.entityPool[objectId].modelIndex : factory.prebuildPool[-objectId].modelIndex;
            Vector3 pos = objectId > 0 ? factory.entityPool[objectId].pos : factory.prebuildPool[-objectId].pos;
            Quaternion rot = objectId > 0 ? factory.entityPool[objectId].rot : factory.prebuildPool[-objectId].rot;
            // The yaw is made relative to the local surface frame and rounded to 3 degrees; for
            // example, 47.5 becomes 48.
            __instance.yaw = Mathf.Round((Quaternion.Inverse(Maths.SphericalRotation(pos, 0f)) * rot).eulerAngles.y / 3f) * 3f;
            FactoryParameters.Read(factory, objectId, out int recipe, out bool accelerate);
            __instance.recipeId = recipe;
            __instance.recipeType = LDB.recipes.Select(recipe)?.Type ?? ERecipeType.None;
            __instance.mode0 = accelerate ? 1 : 0; __instance.parameters = FactoryParameters.Encode(recipe, accelerate);
            // Returning false skips the original, and a __result of true reports a successful
            // copy.
            __result = true; return false;
        }
    }

    [HarmonyPatch(typeof(BuildingParameters), "ToParamsArray")]
    internal static class EncodeFactoryParameters
    {
        static bool Prefix(ref BuildingParameters __instance, ref int[] _parameters, ref int _paramCount)
        {
            if (__instance.itemId != Prototypes.ItemId) return true;
            // Factory parameters always serialize as the four-int encoding, whatever the
            // parameters field holds.
            _parameters = FactoryParameters.Encode(__instance.recipeId, __instance.mode0 != 0);
            _paramCount = 4;
            return false;
        }
    }

    [HarmonyPatch(typeof(BuildingParameters), "FromParamsArray")]
    internal static class DecodeFactoryParameters
    {
        static bool Prefix(ref BuildingParameters __instance, int[] _parameters)
        {
            if (__instance.itemId != Prototypes.ItemId) return true;
            if (FactoryParameters.Decode(_parameters, out int recipe, out bool accelerate))
            {
                __instance.recipeId = recipe; __instance.recipeType = LDB.recipes.Select(recipe)?.Type ?? ERecipeType.None;
                __instance.mode0 = accelerate ? 1 : 0; __instance.parameters = (int[])_parameters.Clone();
            }
            // The original is skipped even when decoding fails, which leaves the instance
            // unchanged.
            return false;
        }
    }

    [HarmonyPatch(typeof(BuildingParameters), "CanPasteToFactoryObject")]
    internal static class CanPasteFactoryParameters
    {
        static bool Prefix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, ref bool __result)
        {
            // Falls through only when neither side is a factory. Factory parameters pasted onto
            // another object, or the reverse, are refused.
            if (__instance.itemId != Prototypes.ItemId && !FactoryParameters.IsFactory(factory, objectId)) return true;
            __result = __instance.itemId == Prototypes.ItemId && FactoryParameters.IsFactory(factory, objectId) &&
                FactoryParameters.Allowed(factory, __instance.recipeId);
            return false;
        }
    }

    [HarmonyPatch(typeof(BuildingParameters), "PasteToFactoryObject")]
    internal static class PasteFactoryParameters
    {
        static bool Prefix(ref BuildingParameters __instance, int objectId, PlanetFactory factory, ref bool __result)
        {
            if (__instance.itemId != Prototypes.ItemId && !FactoryParameters.IsFactory(factory, objectId)) return true;
            __result = __instance.itemId == Prototypes.ItemId && FactoryParameters.IsFactory(factory, objectId) &&
                FactoryParameters.Allowed(factory, __instance.recipeId);
            // Paste applies only after passing the same check that CanPaste uses.
            if (__result) FactoryParameters.Apply(factory, objectId, __instance.recipeId, __instance.mode0 != 0);
            return false;
        }
    }

    // Construction-ghost parameters arrive through this static helper.  Factory
    // prebuild parameters must restore the recipe instead of assembler slots.
    [HarmonyPatch(typeof(BuildingParameters), "ApplyPrebuildParametersToEntity")]
    internal static class RestoreFactoryParameters
    {
        static bool Prefix(int entityId, int recipeId, int[] parameters, PlanetFactory factory)
        {
            if (!FactoryRuntime.IsFactory(factory, entityId)) return true;
            // Encoded parameters override the recipeId argument. A disallowed recipe leaves the
            // entity unconfigured, and the original never runs for factory entities.
            if (FactoryParameters.Decode(parameters, out int recipe, out bool accelerate)) recipeId = recipe;
            if (FactoryParameters.Allowed(factory, recipeId)) FactoryParameters.Apply(factory, entityId, recipeId, accelerate);
            return false;
        }
    }
}
