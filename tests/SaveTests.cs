/*
 * Covers how factory state survives saving, loading, other saves and entity removal. Snapshot
 * flattens a FactoryState to one string, so a round trip can be compared exactly. Data writes raw
 * store payloads by hand, to test older versions and payloads that must be refused. Other tests
 * rebuild power consumers on import, and check that take-back, clear and remove give items back to
 * the player's package or drop them.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace SprayFactory.Tests
{
    public class SaveTests
    {
        static readonly Vector3 Pos = new Vector3(10f, 200f, 0f);
        /// <summary>
        /// Sums the count and the inc of one item over all package grids.
        /// </summary>
        static (int, int) Package(int item) => (GameMain.mainPlayer.package.grids.Where(g => g.itemId == item).Sum(g => g.count),
            GameMain.mainPlayer.package.grids.Where(g => g.itemId == item).Sum(g => g.inc));

        static void Run(Site site, int ticks, int item = 1101, int inc = 0)
        {
            for (int t = 0; t < ticks; t++)
            {
                Host.Feed(site, item, 1, inc);
                site.Traffic.SpraycoaterGameTick();
            }
        }

        /// <summary>
        /// Lists only non-empty entries of Input, Output and Pending as id:count:inc, joined by
        /// commas.
        /// </summary>
        static string Items(FactoryState s) =>
            string.Join(",", new[] { s.Input, s.Output, s.Pending }.SelectMany(b => b.Where(x => x.Value.Count > 0).Select(x => $"{x.Key}:{x.Value.Count}:{x.Value.Inc}")));
        static string Snapshot(FactoryState s) => string.Join(" ", s.RecipeId, s.Progress, s.Duration, s.ExtraProgress, s.BatchBonus, s.ForceAccMode, Items(s));

        [Fact]
        public void SaveAndLoad()
        {
            Host.Start();
            Host.NewGame(2);
            var site = Host.Build(Pos, 5, new[] { 1 << 20, 1, 5, 1 });
            Run(site, 45, inc: 2);
            var saved = Snapshot(site.State);
            var data = Host.Save();
            // Switching to another save must drop the store, so the state can only come back
            // through Host.Load.
            Host.Plugin.IntoOtherSave();
            Assert.False(FactoryStore.TryGet(site.Factory.planetId, site.Entity, out _));
            Host.Load(data);
            Assert.Equal(saved, Snapshot(site.State));
            // 45 + 35 = 80 ticks in all, which completes a stack of 2 of 1201; progress therefore
            // carried over the round trip.
            Run(site, 35, inc: 2);
            Assert.Equal(1201, Host.Take(site, out var stack, out _));
            Assert.Equal(2, stack);
        }

        /// <summary>
        /// Writes the version, the entry count and the key for planet 101, entity 9. Then one
        /// entry: recipe 5, progress, duration, 0.5, 0.0, an int 0, the input list with count also
        /// used as inc, and two empty lists.
        /// </summary>
        static byte[] Data(int version, int count, int progress, int duration, params (int id, int count)[] input)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(version); w.Write(count); w.Write(FactoryStore.Key(101, 9));
            w.Write(5); w.Write(progress); w.Write(duration); w.Write(0.5); w.Write(0.0); w.Write(0);
            w.Write(input.Length);
            foreach (var (id, n) in input) { w.Write(id); w.Write(n); w.Write(n); }
            w.Write(0); w.Write(0);
            // Only version 2 and later carry the two bools; the first one read back is
            // ForceAccMode.
            if (version >= 2) { w.Write(true); w.Write(false); }
            return stream.ToArray();
        }

        [Fact]
        public void VersionsAndRefusals()
        {
            Host.Start();
            Host.NewGame(1);
            var site = Host.Build(Pos, 5);
            Host.Load(Data(1, 1, 3, 60, (1101, 4)));
            Assert.True(FactoryStore.TryGet(101, 9, out var old));
            // A version-1 entry loads with ForceAccMode false and input 1101 holding count 4 and
            // inc 4.
            Assert.Equal("5 3 60 0.5 0 False 1101:4:4", Snapshot(old));
            // After loading, the site built before is no longer found under planet 101.
            Assert.False(FactoryStore.TryGet(101, site.Entity, out _));
            Host.Load(Data(2, 1, 3, 60));
            Assert.True(FactoryStore.TryGet(101, 9, out var loaded) && loaded.ForceAccMode);
            // Refused payloads: version 3, count -1, progress 2 above duration 1, a negative item
            // count, a duplicate input id, and item id 0.
            foreach (var bad in new[] { Data(3, 1, 0, 0), Data(2, -1, 0, 0), Data(2, 1, 2, 1), Data(2, 1, 0, 0, (1101, -1)),
                Data(2, 1, 0, 0, (1101, 1), (1101, 1)), Data(2, 1, 0, 0, (0, 1)) })
            {
                Assert.Throws<InvalidDataException>(() => Host.Load(bad));
                // A refused load leaves the store as it was: the same object that was loaded
                // before.
                Assert.True(FactoryStore.TryGet(101, 9, out var kept) && kept == loaded);
            }
        }

        [Fact]
        public void PowerConsumerRestored()
        {
            Host.Start();
            var factory = Host.NewGame(1);
            var sites = Enumerable.Range(0, 3).Select(_ => Host.Build(Pos, 5)).ToArray();
            var pool = factory.powerSystem.consumerPool;
            int[] before = sites.Select(s => factory.entityPool[s.Entity].powerConId).ToArray();
            // Consumer 1 is made to point at site 0's entity, and consumer 2's id is cleared.
            // Import must then give both sites new consumers, while site 0 keeps its own.
            pool[before[1]].entityId = sites[0].Entity;
            pool[before[2]].id = 0;
            var stream = new MemoryStream();
            factory.Export(new BinaryWriter(stream));
            factory.Import(new BinaryReader(new MemoryStream(stream.ToArray())));
            var after = sites.Select(s => factory.cargoTraffic.spraycoaterPool[s.Coater].pcId).ToArray();
            Assert.Equal(before[0], after[0]);
            // Replaced consumers use ids the old pool did not use for these sites. They are linked
            // back through entityId and powerConId, with 5000 work and 167 idle energy, and start
            // at the idle request.
            Assert.All(after.Skip(1), pc => Assert.DoesNotContain(pc, before));
            for (int i = 1; i < 3; i++)
                Assert.Equal((sites[i].Entity, 5000L, 167L, 167L, after[i]), (pool[after[i]].entityId, pool[after[i]].workEnergyPerTick,
                    pool[after[i]].idleEnergyPerTick, pool[after[i]].requiredEnergy, factory.entityPool[sites[i].Entity].powerConId));
        }

        [Fact]
        public void TakeBackClearAndRemove()
        {
            Host.Start();
            Host.NewGame(5);
            var site = Host.Build(Pos, 5);
            var traffic = site.Traffic;
            Run(site, 70, inc: 2);
            // After 70 ticks with inc 2, take-back moves 3 of 1101 (inc 6) and 1 of 1201 to the
            // player and zeroes progress and duration.
            traffic.TakeBackItems_Spraycoater(GameMain.mainPlayer, site.Coater);
            Assert.Equal(((3, 6), (1, 0)), (Package(1101), Package(1201)));
            Assert.Equal(("", 0, 0), (Items(site.State), site.State.Progress, site.State.Duration));
            Run(site, 70);
            // Clearing empties the state without adding to the package: the totals checked after
            // removal grow only by the removal's 3 of 1101 and 1 of 1201.
            traffic.ClearItems_Spraycoater(site.Coater);
            Assert.Equal(("", 0, 0), (Items(site.State), site.State.Progress, site.State.Duration));
            Run(site, 70);
            traffic.RemoveSpraycoaterComponent(site.Coater);
            Assert.Equal(((6, 6), (2, 0)), (Package(1101), Package(1201)));
            Assert.False(FactoryStore.TryGet(site.Factory.planetId, site.Entity, out _));

            var coater = Host.Build(Pos, 0, null, 2313);
            // For a plain coater, take-back returns the one 1141 fed to it, with inc 0.
            Run(coater, 1, 1141);
            coater.Traffic.TakeBackItems_Spraycoater(GameMain.mainPlayer, coater.Coater);
            Assert.Equal((1, 0), Package(1141));
        }
    }
}
