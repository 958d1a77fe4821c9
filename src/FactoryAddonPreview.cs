/*
 * Postfix on the add-on build tool's preview pass. When the held item is the factory item, it
 * takes the recipe from the first template preview, preferring the value decoded from its
 * parameters, and writes that recipe and freshly encoded parameters onto every factory preview.
 */
using HarmonyLib;

namespace SprayFactory
{
    [HarmonyPatch(typeof(BuildTool_Addon), "DeterminePreviews")]
    internal static class FactoryAddonPreview
    {
        static void Postfix(BuildTool_Addon __instance)
        {
            if (__instance.handItem?.ID != Prototypes.ItemId) return;
            var templates = __instance.actionBuild?.templatePreviews;
            if (templates == null || templates.Count == 0 || templates[0].item?.ID != Prototypes.ItemId) return;
            var template = templates[0];
            int recipe = template.recipeId;
            if (FactoryParameters.Decode(template.parameters, out int decoded, out bool accelerate)) recipe = decoded;
            foreach (BuildPreview preview in __instance.buildPreviews)
                if (preview.item?.ID == Prototypes.ItemId)
                {
                    preview.recipeId = recipe;
                    // Four parameter slots, matching the length of the array that Encode returns.
                    preview.SetParameters(4, FactoryParameters.Encode(recipe, accelerate));
                }
        }
    }
}
