/*
 * Finds a build-menu slot for the factory item and records it in BuildIndex as category*100 plus
 * slot, with 20 added for the upper bar. When the BuildBarTool plugin is loaded, its upper bar is
 * tried first through reflection. If the plugin is absent or none of its upper slots are free, the
 * lower bar is scanned. Categories are tried in this order: the coater's own category, then 4,
 * then the rest of 1–9. It throws when no candidate slot is free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using xiaoye97;

namespace SprayFactory
{
    internal static class FactoryBuildMenu
    {
        internal static void Place(ItemProto item, ItemProto coater)
        {
            // This holds the indices of every other item, so a slot the factory item already owns
            // is not treated as taken.
            var usedIndices = new HashSet<int>(
                LDB.items.dataArray.Where(i => i.ID != item.ID).Select(i => i.BuildIndex));
            var protos = (ItemProto[,])AccessTools.Field(typeof(UIBuildMenu), "protos").GetValue(null);
            // Prefer the coater's own category, then category 4, then the rest.
            int anchorCategory = coater.BuildIndex / 100;
            // Example: a coater index of 302 gives anchor 3, and the order becomes 3, 4, 1, 2, 5,
            // 6, 7, 8, 9.
            int[] categories = new[] { anchorCategory, 4 }
                .Concat(Enumerable.Range(1, 9)).Distinct()
                .Where(c => c >= 1 && c <= 9).ToArray();
            // With BuildBarTool, try its upper bar first, starting at the coater's column.
            if (Chainloader.PluginInfos.TryGetValue("Gnimaerd.DSP.plugin.BuildBarTool", out var bar))
            {
                var type = bar.Instance.GetType();
                var bbProtos = (ItemProto[,])AccessTools.Field(type, "protos").GetValue(null);
                var bbIds = (int[,])AccessTools.Field(type, "protoIds").GetValue(null);
                int coaterSlot = coater.BuildIndex % 100;
                // Upper-bar indices carry +20, so a coater at 325 maps back to column 5.
                if (coaterSlot > 20) coaterSlot -= 20;
                IEnumerable<int> slots = new[] { coaterSlot }.Concat(Enumerable.Range(1, 10))
                    .Distinct().Where(n => n >= 1 && n <= 10);
                foreach (int category in categories)
                foreach (int slot in slots)
                {
                    int buildIndex = category * 100 + 20 + slot;
                    // An upper slot counts as free only when no item claims the index and both of
                    // the plugin's proto and id tables are empty at that slot.
                    if (usedIndices.Contains(buildIndex) || bbProtos[category, slot] != null || bbIds[category, slot] != 0) continue;
                    if ((bool)AccessTools.Method(AccessTools.TypeByName("BuildBarTool.BuildBarTool"), "SetBuildBar",
                        new[] { typeof(int), typeof(int), typeof(int), typeof(bool) })
                        .Invoke(null, new object[] { category, slot, item.ID, true }))
                    {
                        item.BuildIndex = buildIndex;
                        // This runs after BuildIndex is set, so the reload sees the new index.
                        AccessTools.Method(type, "LoadFromBuildIndex").Invoke(null, null);
                        Plugin.Log.LogInfo($"Factory build menu: category={category} row=upper slot={slot}");
                        return;
                    }
                }
            }
            // Only use slots that have a menu button; avoid a phantom index.
            var childButtons = UIRoot.instance?.uiGame?.buildMenu?.childButtons;
            // Caps the slot number at the last button index so that childButtons[slot] stays in
            // range; with no buttons the cap is 10.
            int maxSlot = childButtons == null ? 10 : Math.Min(10, childButtons.Length - 1);
            foreach (int category in categories)
            for (int slot = 1; slot <= maxSlot; slot++)
            {
                int buildIndex = category * 100 + slot;
                if (usedIndices.Contains(buildIndex)) continue;
                // Skip slots already holding another item.
                if (protos[category, slot] != null && protos[category, slot].ID != item.ID) continue;
                if (childButtons != null && childButtons[slot] == null) continue;
                item.BuildIndex = buildIndex;
                LDBTool.SetBuildBar(category, slot, item.ID);
                Plugin.Log.LogInfo($"Factory build menu: category={category} row=lower slot={slot}");
                return;
            }
            // Reached when every candidate slot in every category was rejected.
            throw new InvalidOperationException("No free factory build menu slot.");
        }
    }
}
