/*
 * Takes over the per-tick update, power draw, sign, animation and item return of spraycoater
 * components whose entity has the machine's prototype id. Harmony prefixes skip the game's own
 * logic for these entities only. A transpiler reroutes the power call so that converted components
 * draw power only while they can work. Each tick runs under the machine state's lock in this
 * order: pull one cargo from the input belt, advance the batch, set status and sign, push one
 * output stack, then update the animation. Removing, clearing or taking back items empties the
 * state's buffers, and only removal and take-back hand the items to a player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SprayFactory
{
    public static class FactoryRuntime
    {
        /// <summary>
        /// An entity counts only if its pool slot is live (id equals its index) and its prototype
        /// is the machine item, so recycled slots are rejected.
        /// </summary>
        public static bool IsFactory(PlanetFactory factory, int entity)
        {
            return factory != null && entity > 0 && entity < factory.entityPool.Length &&
                factory.entityPool[entity].id == entity && factory.entityPool[entity].protoId == Prototypes.ItemId;
        }

        /// <summary>
        /// Output stack size follows the station piler level, limited to 1..255, and is 1 when no
        /// history exists.
        /// </summary>
        public static int OutputStackLimit()
        {
            return Math.Max(1, Math.Min(255, GameMain.history?.stationPilerLevel ?? 1));
        }

        public static void SetPower(ref SpraycoaterComponent component, PowerConsumerComponent[] consumers)
        {
            // Components without the marker capacity keep the game's normal power handling.
            if (component.incCapacity != Prototypes.Marker)
            {
                component.SetPCState(consumers);
                return;
            }
            if (component.pcId > 0 && component.pcId < consumers.Length && consumers[component.pcId].id == component.pcId)
            {
                // The bool incUsed becomes the required energy, so a machine with nothing to do
                // asks for no power.
                consumers[component.pcId].SetRequiredEnergy(component.incUsed);
            }
        }

        public static void UpdateSign(PlanetFactory factory, int entity, RecipeProto recipe, bool working)
        {
            if (factory.entitySignPool == null || entity <= 0 || entity >= factory.entitySignPool.Length) return;
            ref var sign = ref factory.entitySignPool[entity];
            // A sign with no width has never been set up, so it is positioned from the entity's
            // pose and the prefab's sign size.
            if (sign.w <= 0f)
            {
                var data = factory.entityPool[entity];
                var desc = LDB.items.Select(Prototypes.ItemId).prefabDesc;
                sign.Reset(data.pos, data.rot, desc.signHeight, desc.signSize);
            }
            sign.iconId0 = (uint)(recipe?.ID ?? 0);
            sign.iconType = (uint)(recipe != null ? 2 : 0);
            // The sign shows the recipe icon, and its type is 4 without a recipe, 0 while working
            // and 6 while idle.
            sign.signType = (uint)(recipe == null ? 4 : working ? 0 : 6);
        }

        public static void Tick(ref SpraycoaterComponent component, CargoTraffic traffic, AnimData[] animations, int[] consumeRegister)
        {
            var factory = traffic.factory;
            var state = FactoryStore.Get(factory.planetId, component.entityId);
            lock (state.Sync)
            {
                if (state.SprayTicks > 0) state.SprayTicks--;
                var recipe = LDB.recipes.Select(state.RecipeId);
                // A recipe that is unset or not yet unlocked blocks intake and production, though
                // stored output can still be sent.
                var recipeUnlocked = recipe != null && GameMain.history != null && GameMain.history.RecipeUnlocked(recipe.ID);
                var power = FactoryPower.Ratio(factory.powerSystem, component.pcId);
                // Below 10% power the belt input is not read, so cargo stays on the belt.
                if (recipeUnlocked && power >= 0.1f) Receive(traffic, component.incBeltId, state, recipe);
                var working = false;
                component.incUsed = recipeUnlocked && state.CanWork(recipe);
                if (recipeUnlocked && power >= 0.1f)
                {
                    var produced = GameMain.statistics.production.factoryStatPool[factory.index].productRegister;
                    // Both registers can be written from parallel factory updates, so each
                    // increment locks its array.
                    working = state.Tick(recipe, (id, count) => { lock (consumeRegister) consumeRegister[id] += count; },
                        (id, count) => { lock (produced) produced[id] += count; }, power);
                }
                // These assignments override the status that state.Tick set, so power and unlock
                // problems take precedence.
                if (!recipeUnlocked) state.Status = recipe == null ? "未选择配方" : "配方尚未解锁";
                else if (power < 0.1f) state.Status = "未供电";
                else if (working && power < 0.999f) state.Status = "供电不足";
                UpdateSign(factory, component.entityId, recipe, working);
                // Below half power the power-problem sign replaces the one just set: 1 with no
                // network, 2 below 10% and 3 otherwise.
                if (power < 0.5f && factory.entitySignPool != null)
                {
                    var network = component.pcId > 0 && component.pcId < factory.powerSystem.consumerPool.Length
                        ? factory.powerSystem.consumerPool[component.pcId].networkId : 0;
                    ref var sign = ref factory.entitySignPool[component.entityId];
                    sign.signType = (uint)(network == 0 ? 1 : power < 0.1f ? 2 : 3);
                }
                if (power >= 0.1f) Send(traffic, component.cargoBeltId, state);
                if (animations != null)
                {
                    ref var animation = ref animations[component.entityId];
                    // UpdateAnimation sets power to 1, so the real ratio is written after it.
                    UpdateAnimation(ref animation, state, recipe);
                    animation.power = power;
                }
            }
        }

        /// <summary>
        /// Builds the animation from state: 1 when idle, 41 otherwise, with the spray countdown
        /// folded in. Fill ratio maps onto time, e.g. ingredient counts 2 and 1 give a limit of 4 +
        /// 2 = 6, and 3 items held give 0.5 and a time of 0.625.
        /// </summary>
        public static void UpdateAnimation(ref AnimData animation, FactoryState state, RecipeProto recipe)
        {
            var perRecipe = 0f;
            var accumulated = 0f;
            if (recipe != null)
            {
                for (var i = 0; i < recipe.Items.Length; i++)
                {
                    perRecipe += FactoryState.InputLimit(recipe.ItemCounts[i]);
                    if (state.Input.TryGetValue(recipe.Items[i], out var waiting)) accumulated += waiting.Count;
                    if (state.Pending.TryGetValue(recipe.Items[i], out var active)) accumulated += active.Count;
                }
            }
            animation.state = (uint)(recipe == null && state.SprayTicks == 0 ? 1 : 41);
            // Spray ticks go into the thousands place, e.g. 45 ticks adds 100 + 45000.
            if (state.SprayTicks > 0) animation.state += (uint)(100 + state.SprayTicks * 1000);
            animation.time = recipe == null ? 0f : Mathf.Lerp(0.35f, 0.9f, perRecipe > 0f ? Mathf.Clamp01(accumulated / perRecipe) : 0f);
            animation.power = 1f;
        }

        public static void Receive(CargoTraffic traffic, int belt, FactoryState state, RecipeProto recipe)
        {
            // Ignores missing or recycled belts.
            if (belt <= 0 || belt >= traffic.beltPool.Length || traffic.beltPool[belt].id != belt) return;
            var component = traffic.beltPool[belt];
            var path = traffic.GetCargoPath(component.segPathId);
            if (path == null) return;
            lock (path.buffer)
            {
                var index = component.segIndex + component.segPivotOffset;
                // Looks for cargo in a five-slot window starting two slots before the belt's
                // pivot.
                var cargo = path.GetCargoIdAtIndex(index - 2, 5);
                if (cargo < 0) return;
                ref var item = ref traffic.container.cargoPool[cargo];
                if (item.stack <= 0) return;
                var amount = Math.Min(state.Acceptable(recipe, item.item), item.stack);
                if (amount <= 0) return;
                // When only part of the stack fits, the amount and a proportional share of its
                // spray are split off in place, e.g. 1 of a stack of 4 with inc 8 moves inc 2 and
                // leaves 3 with inc 6.
                if (amount < item.stack)
                {
                    var inc = item.inc * amount / item.stack;
                    FactoryState.Buffer(state.Input, item.item).Add(amount, inc);
                    item.stack -= (byte)amount;
                    item.inc -= (byte)inc;
                    return;
                }
                // When the whole stack fits, the cargo is picked from the path so it leaves the
                // belt.
                var pickedItem = path.TryPickItem(index - 2, 5, item.item, out var stack, out var pickedInc);
                if (pickedItem > 0) FactoryState.Buffer(state.Input, pickedItem).Add(stack, pickedInc);
            }
        }

        public static void Send(CargoTraffic traffic, int belt, FactoryState state)
        {
            if (belt <= 0 || belt >= traffic.beltPool.Length || traffic.beltPool[belt].id != belt) return;
            var stack = OutputStackLimit();
            // Only items holding at least a full stack can be sent; ordering by id keeps the
            // rotation stable between ticks.
            var entries = state.Output.Where(x => x.Value.Count >= stack).OrderBy(x => x.Key).ToArray();
            if (entries.Length == 0) return;
            // Masking the sign bit keeps the modulo non-negative, and the cursor moves only after
            // a successful insert, so items take turns.
            var start = (state.OutputCursor & int.MaxValue) % entries.Length;
            var selected = entries[start];
            // The stack takes its proportional share of spray, e.g. Inc 30 over 12 items gives 10
            // for a stack of 4.
            var inc = selected.Value.Count == 0 ? 0
                : (int)((long)selected.Value.Inc * stack / selected.Value.Count);
            // Inc must fit the byte a cargo holds, so such a stack stays buffered.
            if (inc > 255) return;
            if (traffic.TryInsertItem(belt, 0, selected.Key, (byte)stack, (byte)Math.Min(255, inc)))
            {
                selected.Value.Take(stack);
                // A send starts a 45-tick spray countdown that the animation shows and Tick counts
                // down.
                state.SprayTicks = 45;
                state.SprayItemId = selected.Key;
                state.OutputCursor = (start + 1) % entries.Length;
            }
        }

        /// <summary>
        /// Moves all three buffers into the player's package with their spray, then clears them and
        /// resets batch progress and the spray countdown.
        /// </summary>
        public static void ReturnItems(Player player, int entity, FactoryState state)
        {
            lock (state.Sync)
            {
                foreach (var buffer in new[] { state.Input, state.Output, state.Pending })
                {
                    foreach (var stored in buffer)
                    {
                        player.TryAddItemToPackage(stored.Key, stored.Value.Count, stored.Value.Inc, true, entity, false);
                        // Counts are zeroed as items are handed over, before the dictionaries are
                        // cleared.
                        stored.Value.Count = stored.Value.Inc = 0;
                    }
                }
                state.Input.Clear();
                state.Output.Clear();
                state.Pending.Clear();
                state.Duration = state.Progress = 0;
                state.PowerProgress = 0;
                state.SprayItemId = state.SprayTicks = 0;
            }
        }
    }

    [HarmonyPatch(typeof(SpraycoaterComponent), "InternalUpdate")]
    internal static class ProductionPatch
    {
        private static bool Prefix(ref SpraycoaterComponent __instance, CargoTraffic _traffic, AnimData[] _animPool, int[] consumeRegister)
        {
            // Other spraycoaters run the game's update; returning false skips it for machines.
            if (!FactoryRuntime.IsFactory(_traffic.factory, __instance.entityId)) return true;
            FactoryRuntime.Tick(ref __instance, _traffic, _animPool, consumeRegister);
            return false;
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "SpraycoaterGameTick")]
    internal static class PowerPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // An instance call on the struct pushes its address, which matches SetPower's ref
            // parameter, so swapping the call target leaves the stack layout valid.
            var source = AccessTools.Method(typeof(SpraycoaterComponent), "SetPCState");
            var target = AccessTools.Method(typeof(FactoryRuntime), "SetPower");
            var replaced = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(source)) { instruction.opcode = OpCodes.Call; instruction.operand = target; replaced++; }
                yield return instruction;
            }
            // Patching fails loudly unless the call is found exactly once.
            if (replaced != 1) throw new InvalidOperationException("Spraycoater power update call was not found exactly once.");
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "TakeBackItems_Spraycoater")]
    internal static class ReturnPatch
    {
        private static bool Prefix(CargoTraffic __instance, Player player, int spraycoaterId)
        {
            var entity = __instance.spraycoaterPool[spraycoaterId].entityId;
            // Machines with no stored state still skip the game's take-back.
            if (!FactoryRuntime.IsFactory(__instance.factory, entity)) return true;
            if (FactoryStore.TryGet(__instance.factory.planetId, entity, out var state))
            {
                FactoryRuntime.ReturnItems(player, entity, state);
                lock (state.Sync) state.Duration = state.Progress = 0;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "ClearItems_Spraycoater")]
    internal static class ClearPatch
    {
        /// <summary>
        /// Clears the machine's buffers and progress without returning items, and skips the game's
        /// clear for machines.
        /// </summary>
        private static bool Prefix(CargoTraffic __instance, int spraycoaterId)
        {
            var entity = __instance.spraycoaterPool[spraycoaterId].entityId;
            if (!FactoryRuntime.IsFactory(__instance.factory, entity)) return true;
            if (FactoryStore.TryGet(__instance.factory.planetId, entity, out var state))
            {
                lock (state.Sync)
                {
                    state.Input.Clear(); state.Output.Clear(); state.Pending.Clear();
                    state.Duration = state.Progress = 0; state.PowerProgress = 0;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "RemoveSpraycoaterComponent")]
    internal static class RemovePatch
    {
        private static void Prefix(CargoTraffic __instance, int id)
        {
            var entity = __instance.spraycoaterPool[id].entityId;
            if (!FactoryRuntime.IsFactory(__instance.factory, entity)) return;
            // This prefix lets the game's removal run; dropping the state first means later
            // lookups find nothing, and the buffers go to the main player if one exists.
            if (FactoryStore.Remove(__instance.factory.planetId, entity, out var state) && GameMain.mainPlayer != null)
                FactoryRuntime.ReturnItems(GameMain.mainPlayer, entity, state);
        }
    }
}
