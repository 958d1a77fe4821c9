/*
 * Runs spray factories built by Host.Build on a new game, tick by tick, through
 * SpraycoaterGameTick. It checks production counts, belt intake and output, status strings, entity
 * signs, animation state and power draw. Run feeds recipe inputs onto the input belt and can take
 * what arrives on the output belt, which lets a test either drain the output or let it back up.
 * Statistics are read from the factory's stat pool and from ProductionExtraInfoCalculator.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace SprayFactory.Tests
{
    public class ProductionTests
    {
        static readonly Vector3 Pos = new Vector3(10f, 200f, 0f);
        /// <summary>
        /// Returns a ref into the consumer pool, so asserts and writes act on the live entry.
        /// </summary>
        static ref PowerConsumerComponent Consumer(Site site) => ref site.Factory.powerSystem.consumerPool[site.Factory.entityPool[site.Entity].powerConId];

        // Ticks the game, feeding the recipe's materials (with points) and taking what reaches the lower belt.
        static List<(int item, int stack, int inc)> Run(Site site, int ticks, int inc = 0, bool take = true)
        {
            var taken = new List<(int, int, int)>();
            var recipe = LDB.recipes.Select(site.State.RecipeId);
            for (int t = 0; t < ticks; t++)
            {
                // Puts one unit of each recipe input in turn, using t % length. Feeding is skipped
                // when no recipe is found for the site's recipe id, for example recipe 0.
                if (recipe != null) Host.Feed(site, recipe.Items[t % recipe.Items.Length], 1, inc);
                site.Traffic.SpraycoaterGameTick();
                // Host.Take gives an item id; only positive ids are recorded as taken stacks.
                if (take && Host.Take(site, out var stack, out var i) is int item && item > 0) taken.Add((item, stack, i));
            }
            return taken;
        }

        [Fact]
        public void Production()
        {
            Host.Start();
            var factory = Host.NewGame(2);
            var site = Host.Build(Pos, 5);
            var stat = GameMain.statistics.production.factoryStatPool[factory.index];
            // The first product is registered on tick 60 but nothing reaches the belt yet. Over
            // the next 180 ticks products 2 to 4 are made, and two stacks of 2 are taken, so
            // products and consumed 1101 both count 4.
            Run(site, 59);
            Assert.Equal(0, stat.productRegister[1201]);
            Assert.Empty(Run(site, 1));
            Assert.Equal(1, stat.productRegister[1201]);
            Assert.Equal(new[] { (1201, 2, 0), (1201, 2, 0) }, Run(site, 180));
            Assert.Equal((4, 4), (stat.productRegister[1201], stat.consumeRegister[1101]));
            Assert.Equal("生产中", site.State.Status);
            Assert.Equal(5000, Consumer(site).requiredEnergy);
            // Expected packed animation state while producing; it also carries the 41 seen on an
            // idle site.
            Assert.Equal(41u + 100u + 45u * 1000u, factory.entityAnimPool[site.Entity].state);
        }

        [Fact]
        public void BeltRules()
        {
            Host.Start();
            Host.NewGame(1);
            var site = Host.Build(Pos, 5);
            var belt = site.Traffic.beltPool[site.InputBelt];
            var path = site.Traffic.GetCargoPath(belt.segPathId);
            // Item 1201 is not an input of recipe 5, so it stays on the belt and no input buffer
            // fills.
            Host.Feed(site, 1201);
            Run(site, 1);
            Assert.DoesNotContain(site.State.Input, x => x.Value.Count > 0);
            Assert.Equal(1201, path.TryPickItem(belt.segIndex, 1, 0, out _, out _));
            // A stack of 5 with inc 10 is split: the factory takes 2 with a proportional inc of 4
            // (10 × 2 / 5), and 3 with inc 6 stay on the belt. The taken part may sit in Input or
            // Pending, so the assert sums both.
            Host.Feed(site, 1101, 5, 10);
            site.Traffic.SpraycoaterGameTick();
            var left = site.Traffic.container.cargoPool[path.GetCargoIdAtIndex(belt.segIndex, 1)];
            Assert.Equal((1101, 3, 6), (left.item, (int)left.stack, (int)left.inc));
            var state = site.State;
            Assert.Equal((2, 4), (state.Input[1101].Count + state.Pending[1101].Count, state.Input[1101].Inc + state.Pending[1101].Inc));

            var refinery = Host.Build(Pos, 16);
            // Recipe 16 should put out the sequence 1114, 1120, 1114 within 123 ticks.
            Assert.Equal(new[] { 1114, 1120, 1114 }, Run(refinery, 123).Select(x => x.item));
            var blocked = Host.Build(Pos, 5);
            // Nothing is taken, so the output belt backs up and the rest stays in the factory's
            // output buffer, 3 after 240 ticks.
            Run(blocked, 240, take: false);
            Assert.Equal(3, blocked.State.Output[1201].Count);
        }

        [Fact]
        public void StatusSignAndPower()
        {
            Host.Start();
            var factory = Host.NewGame(1);
            var none = Host.Build(Pos, 0);
            var site = Host.Build(Pos, 5);
            var locked = Host.Build(Pos, 5);
            locked.State.ChangeRecipe(109);
            Run(none, 1);
            Run(locked, 1);
            site.Traffic.SpraycoaterGameTick();
            ref var sign = ref factory.entitySignPool[site.Entity];
            Assert.Equal(("未选择配方", 4u, 1u), (none.State.Status, factory.entitySignPool[none.Entity].signType, factory.entityAnimPool[none.Entity].state));
            Assert.Equal("配方尚未解锁", locked.State.Status);
            // With no input the sign is type 6 and shows the recipe icon (id 5, type 2), and only
            // the idle 167 energy is requested.
            Assert.Equal(("缺少原料", 6u, 5u, 2u, 167L), (site.State.Status, sign.signType, sign.iconId0, sign.iconType, Consumer(site).requiredEnergy));
            Assert.Equal(41u, factory.entityAnimPool[site.Entity].state);
            Run(site, 10);
            Assert.Equal(("生产中", 0u, 10), (site.State.Status, sign.signType, site.State.Progress));
            var network = factory.powerSystem.netPool[site.Network];
            network.consumerRatio = 0;
            // At consumerRatio 0, progress stays at 10. At 0.4 it gains 0.4 per tick, so 10 ticks
            // add 4, giving 14.
            Run(site, 10);
            Assert.Equal(("未供电", 2u, 10), (site.State.Status, sign.signType, site.State.Progress));
            network.consumerRatio = .4;
            Run(site, 10);
            Assert.Equal(("供电不足", 3u, 14), (site.State.Status, sign.signType, site.State.Progress));
            // Unhooking the consumer from any network gives sign type 1.
            Consumer(site).networkId = 0;
            Run(site, 1);
            Assert.Equal(1u, sign.signType);

            var full = Host.Build(Pos, 5);
            // Without taking, the output buffer stops at 200, and the status changes to the
            // full-buffer text.
            Run(full, 12200, take: false);
            Assert.Equal(("产物缓存已满", 200), (full.State.Status, full.State.Output[1201].Count));
        }

        [Fact]
        public void OrdinaryCoater()
        {
            Host.Start();
            Host.NewGame(1);
            // A plain item-2313 coater with recipe 0 keeps the game's behaviour. It sprays the
            // stack of two 1101 on its output belt to inc 2, draws 1500, and gets no FactoryStore
            // entry.
            var coater = Host.Build(Pos, 0, null, 2313);
            Host.Feed(coater, 1141);
            coater.Traffic.TryInsertItem(coater.OutputBelt, 0, 1101, 2, 0);
            coater.Traffic.SpraycoaterGameTick();
            Assert.Equal(1101, Host.Take(coater, out var stack, out var inc));
            Assert.Equal((2, 2, 1500L), ((int)stack, (int)inc, Consumer(coater).requiredEnergy));
            Assert.False(FactoryStore.TryGet(coater.Factory.planetId, coater.Entity, out _));
        }

        [Fact]
        public void Proliferator()
        {
            Host.Start();
            var factory = Host.NewGame(1);
            var stat = GameMain.statistics.production.factoryStatPool[factory.index];
            // Every input carries inc 4 here, and 241 ticks give 5 taken stacks.
            Assert.Equal(5, Run(Host.Build(Pos, 5), 241, 4).Count);
            Run(Host.Build(Pos, 16), 61, 4);
            Assert.Equal(2, stat.productRegister[1114]);
            Assert.Equal(2, Run(Host.Build(Pos, 5, new[] { 1 << 20, 1, 5, 1 }), 61, 4).Count);
        }

        [Fact]
        public void Statistics()
        {
            Host.Start();
            var factory = Host.NewGame(1);
            var stat = GameMain.statistics.production.factoryStatPool[factory.index];
            var site = Host.Build(Pos, 5);
            var locked = Host.Build(Pos, 5);
            Run(locked, 30);
            locked.State.ChangeRecipe(109);
            Run(site, 30, 4);
            // The calculator reports 60 per minute of 1101 consumed and 75 of 1201 produced; 75 is
            // a 60-tick cycle with the +25 % extra output. 1101 held in factory buffers counts as
            // factory storage.
            new ProductionExtraInfoCalculator { productionStatistics = GameMain.statistics.production }.CalculateFactory(GameMain.data, factory);
            Assert.Equal((60f, 75f), (stat.refConsumeSpeeds[1101], stat.refProductSpeeds[1201]));
            Assert.Equal((6L, 6L), (stat.storageCounts[1101], stat.detailedStorageCounts[(int)EDetailedStorageCountType.FactoryStorage, 1101]));
        }
    }
}
