/*
 * Feeds converted spraycoater machines into the game's production statistics as consume and
 * product speeds plus stored item counts. A Harmony postfix on the statistics pass walks the
 * factory's spraycoater slots and keeps those whose entity is a machine with stored state. Under
 * that state's lock it asks Calculate for batches per 3600 ticks and the output multiplier,
 * repeating the timing and bonus math that FactoryState uses when it starts a batch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SprayFactory
{
    internal static class FactoryRates
    {
        internal static void Calculate(FactoryState state, RecipeProto recipe, out float cycles, out float multiplier)
        {
            // Starts at the highest table index so that the minimum over ingredients decides; a
            // recipe without ingredients uses level 0.
            var proliferatorLevel = recipe.Items.Length == 0 ? 0 : Cargo.accTableMilli.Length - 1;
            // A running batch has already moved its ingredients into Pending, so its level is
            // measured there.
            var materials = state.Pending.Count > 0 ? state.Pending : state.Input;
            foreach (var itemId in recipe.Items)
            {
                // Integer average of Inc per item: Inc 30 over Count 10 gives level 3, and a
                // missing or empty buffer forces 0.
                var level = materials.TryGetValue(itemId, out var stored) && stored.Count > 0 ? stored.Inc / stored.Count : 0;
                proliferatorLevel = Math.Min(proliferatorLevel, level);
            }
            proliferatorLevel = Math.Max(0, Math.Min(proliferatorLevel, Cargo.accTableMilli.Length - 1));

            var extraProducts = recipe.productive && !state.ForceAccMode;
            var time = Math.Max(1, recipe.TimeSpend);
            // Without extra products the batch is shortened by the table factor; an entry of 0.5
            // would turn 120 ticks into 80.
            if (!extraProducts) time = Math.Max(1, (int)Math.Ceiling(time / (1.0 + Cargo.accTableMilli[proliferatorLevel])));
            cycles = 3600f / time;
            multiplier = extraProducts ? 1f + (float)Cargo.incTableMilli[Math.Min(proliferatorLevel, Cargo.incTableMilli.Length - 1)] : 1f;
        }
    }

    [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "CalculateFactory")]
    internal static class FactoryStatistics
    {
        private static void Postfix(ProductionExtraInfoCalculator __instance, GameData gameData, PlanetFactory factory)
        {
            var stat = __instance.productionStatistics?.factoryStatPool?[factory.index];
            if (stat == null || factory.cargoTraffic == null) return;
            Add(factory, gameData.history, stat);
        }

        internal static void Add(PlanetFactory factory, GameHistoryData history, FactoryProductionStat stat)
        {
            var traffic = factory.cargoTraffic;
            // Slot 0 is skipped, and a slot whose id differs from its index is unused.
            for (var coater = 1; coater < traffic.spraycoaterCursor; coater++)
            {
                var component = traffic.spraycoaterPool[coater];
                if (component.id != coater || !FactoryRuntime.IsFactory(factory, component.entityId) ||
                    !FactoryStore.TryGet(factory.planetId, component.entityId, out var state)) continue;
                lock (state.Sync)
                {
                    // Speeds need an unlocked recipe, but buffered items are reported as storage
                    // either way.
                    var recipe = LDB.recipes.Select(state.RecipeId);
                    if (recipe != null && history.RecipeUnlocked(recipe.ID))
                    {
                        FactoryRates.Calculate(state, recipe, out var cycles, out var multiplier);
                        for (var i = 0; i < recipe.Items.Length; i++)
                            stat.AddRefConsumeSpeed(recipe.Items[i], cycles * recipe.ItemCounts[i]);
                        for (var i = 0; i < recipe.Results.Length; i++)
                            stat.AddRefProductSpeed(recipe.Results[i], cycles * multiplier * recipe.ResultCounts[i]);
                    }
                    AddStorage(stat, state.Input);
                    AddStorage(stat, state.Output);
                    AddStorage(stat, state.Pending);
                }
            }
        }

        private static void AddStorage(FactoryProductionStat stat, Dictionary<int, ItemBuffer> buffers)
        {
            foreach (var item in buffers)
                if (item.Value.Count > 0)
                {
                    stat.AddStorageCount(item.Key, item.Value.Count);
                    stat.AddDetailedStorageCount(item.Key, EDetailedStorageCountType.FactoryStorage, item.Value.Count);
                }
        }
    }
}
