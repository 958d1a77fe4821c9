// The start: plays the host's part in one run and prints what the plug-in did.
using System;
using System.Collections.Generic;
using System.Linq;
using SprayFactory;
using UnityEngine;

namespace Example
{
    static class Program
    {
        static void Main()
        {
            // Start returns at once if the plug-in is already loaded; it must run before the LDB
            // lookup below, since it loads the plug-in and then the game's data.
            Host.Start();
            var item = LDB.items.Select(Prototypes.ItemId);
            // BuildIndex packs category and slot into one number: a value of 305 prints category
            // 3, slot 5.
            Console.WriteLine($"Registered \"{Localization.Translate(item.Name)}\": item {Prototypes.ItemId}, recipe {Prototypes.RecipeId}, " +
                $"model {Prototypes.ModelId}, build menu slot {item.BuildIndex} (category {item.BuildIndex / 100}, slot {item.BuildIndex % 100})");

            var factory = Host.NewGame(pilerLevel: 4);
            var recipes = new[] { LDB.recipes.Select(5), LDB.recipes.Select(16) };
            // The sites stand at x = -10 and x = 10 (i * 20 - 10), both at height 200, one site
            // per recipe.
            var sites = recipes.Select((r, i) => Host.Build(new Vector3(i * 20f - 10f, 200f, 0f), r.ID)).ToArray();
            var taken = sites.Select(_ => new SortedDictionary<int, int>()).ToArray();
            for (int tick = 0; tick < 3600; tick++)
            {
                // Each tick offers one input, cycling through the recipe's items by tick modulo
                // their count; a false result from Feed (place taken) is ignored, so that input is
                // simply skipped.
                for (int i = 0; i < sites.Length; i++) Host.Feed(sites[i], recipes[i].Items[tick % recipes[i].Items.Length]);
                factory.cargoTraffic.SpraycoaterGameTick();
                // Counts are summed per item id in a sorted dictionary, so the printout lists
                // items in id order; Take gives 0 for an empty place, which the check skips.
                for (int i = 0; i < sites.Length; i++)
                    if (Host.Take(sites[i], out var stack, out _) is int got && got > 0)
                        taken[i][got] = taken[i].GetValueOrDefault(got) + stack;
            }
            var stat = GameMain.statistics.production.factoryStatPool[factory.index];
            // CalculateFactory fills refProductSpeeds, which the loop below reads.
            new ProductionExtraInfoCalculator { productionStatistics = GameMain.statistics.production }.CalculateFactory(GameMain.data, factory);
            for (int i = 0; i < sites.Length; i++)
            {
                string Items(IEnumerable<int> ids, Func<int, string> value) => string.Join(", ", ids.Distinct().Select(id => $"{id} x {value(id)}"));
                Console.WriteLine($"Factory {sites[i].Entity}, recipe {recipes[i].ID}, after 3600 ticks: status {sites[i].State.Status}, " +
                    $"power {factory.powerSystem.consumerPool[factory.entityPool[sites[i].Entity].powerConId].requiredEnergy * 60 / 1000} kW");
                Console.WriteLine($"  took from the lower belt (stacks of {GameMain.history.stationPilerLevel}): {Items(taken[i].Keys, id => taken[i][id].ToString())}");
                Console.WriteLine($"  statistics: made {Items(recipes[i].Results, id => stat.productRegister[id].ToString())}; " +
                    $"used {Items(recipes[i].Items, id => stat.consumeRegister[id].ToString())}; " +
                    $"reference per minute {Items(recipes[i].Results, id => stat.refProductSpeeds[id].ToString("0.#"))}");
            }

            // Clearing first leaves only the draws made by this one LateUpdate pass.
            Graphics.drawn.Clear();
            MonoBehaviour.SendToAll("LateUpdate");
            Console.WriteLine($"Effects drawn this frame: {string.Join(", ", Graphics.drawn.Select(d => $"{d.material.name} x {d.instances}"))}");

            var save = Host.Save();
            // This is the same call that NewGame makes for a fresh game, and it runs before Load,
            // so the count below rests on what Import brings back.
            Host.Plugin.IntoOtherSave();
            Host.Load(save);
            Console.WriteLine($"Saved {save.Length} bytes; loaded back: {sites.Count(s => FactoryStore.TryGet(factory.planetId, s.Entity, out _))} factories restored");
        }
    }
}
