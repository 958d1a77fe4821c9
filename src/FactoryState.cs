/*
 * Holds each machine's buffered items, batch progress and spray bonus, and saves or loads them as
 * binary. ItemBuffer tracks an item count with its total spray points, and FactoryState moves
 * items from Input through Pending to Output as one batch runs. TryPlan checks ingredients and
 * output room and picks the spray level; Tick starts a batch, advances it by the power fraction
 * each tick and pays out results with fractional extra batches carried over. FactoryStore keys
 * states by planet and entity, and every member of a state is meant to be used under its Sync
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;

namespace SprayFactory
{
    public sealed class ItemBuffer
    {
        public int Count;
        public int Inc;
        public void Add(int count, int inc)
        {
            // Checked arithmetic throws on overflow instead of wrapping.
            Count = checked(Count + count);
            Inc = checked(Inc + inc);
        }
        public int Take(int count)
        {
            if (count < 0 || count > Count) throw new ArgumentOutOfRangeException(nameof(count));
            // Spray leaves in proportion to the count taken, truncated, e.g. Inc 25 over 10 items
            // gives 10 for 4 taken; taking 0 returns 0.
            var share = Count == 0 ? 0 : (int)((long)Inc * count / Count);
            Count -= count;
            Inc -= share;
            return share;
        }
    }

    public sealed class FactoryState
    {
        /// <summary>
        /// Lock shared by the game tick, statistics, item return and save code.
        /// </summary>
        public readonly object Sync = new object();
        public readonly Dictionary<int, ItemBuffer> Input = new Dictionary<int, ItemBuffer>();
        public readonly Dictionary<int, ItemBuffer> Output = new Dictionary<int, ItemBuffer>();
        /// <summary>
        /// Ingredients of the running batch, held until it finishes so they can be reported as
        /// consumed or returned.
        /// </summary>
        public readonly Dictionary<int, ItemBuffer> Pending = new Dictionary<int, ItemBuffer>();
        public int RecipeId;
        public int Progress;
        public int Duration;
        /// <summary>
        /// Fraction of a progress tick built up from partial power; a full tick is spent each time
        /// it reaches 1.
        /// </summary>
        public double PowerProgress;
        /// <summary>
        /// Fractional extra batches carried between batches, kept in [0, 1).
        /// </summary>
        public double ExtraProgress;
        public string Status = "未选择配方";
        /// <summary>
        /// Round-robin position over sendable output items.
        /// </summary>
        public int OutputCursor;
        public bool ForceAccMode;
        public bool BatchAccMode;
        public int SprayTicks;
        public int SprayItemId;
        public double BatchBonus;

        public static ItemBuffer Buffer(Dictionary<int, ItemBuffer> buffers, int item)
        {
            if (!buffers.TryGetValue(item, out var value)) buffers[item] = value = new ItemBuffer();
            return value;
        }

        /// <summary>
        /// Belt intake stops at twice the recipe count of an ingredient.
        /// </summary>
        public static int InputLimit(int recipeCount) { return checked(recipeCount * 2); }
        public static int ManualInputRounds(ERecipeType type) => type == ERecipeType.Smelt ? 50 : 20;
        public static int ManualInputLimit(int recipeCount, ERecipeType type)
        {
            return checked(recipeCount * ManualInputRounds(type));
        }
        public static int OutputLimit(int recipeCount, int batches = 1)
        {
            // At least 200, and at least room for one output stack plus a batch's results, e.g.
            // count 1 and stack 4 give max(20, 4) then 200.
            return Math.Max(200, checked(Math.Max(recipeCount * 20,
                FactoryRuntime.OutputStackLimit() + recipeCount * batches - 1)));
        }

        public int Acceptable(RecipeProto recipe, int item)
        {
            if (recipe == null) return 0;
            var index = Array.IndexOf(recipe.Items, item);
            // Non-ingredients get 0; otherwise the room left under the limit, clamped to 0 if
            // Input already exceeds it. Looking up the buffer also creates an empty entry.
            return index < 0 ? 0 : Math.Max(0, InputLimit(recipe.ItemCounts[index]) - Buffer(Input, item).Count);
        }

        public void ChangeRecipe(int recipeId)
        {
            // Pending ingredients go back to Input, so a recipe change loses no items.
            if (recipeId == RecipeId) return;
            foreach (var leftover in Pending)
                Buffer(Input, leftover.Key).Add(leftover.Value.Count, leftover.Value.Inc);
            Pending.Clear();
            Progress = Duration = 0;
            ExtraProgress = 0;
            RecipeId = recipeId;
            PowerProgress = 0;
            SprayTicks = SprayItemId = 0;
        }

        public bool CanWork(RecipeProto recipe)
        {
            // A running batch can always work; otherwise TryPlan decides and may set Status as a
            // side effect.
            return recipe != null && (Pending.Count > 0 || Duration > 0 || TryPlan(recipe, out _, out _));
        }

        private bool TryPlan(RecipeProto recipe, out int level, out double bonus)
        {
            level = 0;
            bonus = 0;
            for (var i = 0; i < recipe.Items.Length; i++)
                if (Buffer(Input, recipe.Items[i]).Count < recipe.ItemCounts[i])
                {
                    Status = "缺少原料";
                    return false;
                }

            // Level is the lowest average spray across ingredients, capped at 10 and then at the
            // table length.
            level = recipe.Items.Length == 0 ? 0 : 10;
            for (var i = 0; i < recipe.Items.Length; i++)
            {
                var buffer = Buffer(Input, recipe.Items[i]);
                level = Math.Min(level, buffer.Count == 0 ? 0 : buffer.Inc / buffer.Count);
            }
            level = Math.Max(0, Math.Min(level, Cargo.accTableMilli.Length - 1));
            bonus = recipe.productive && !ForceAccMode
                ? Cargo.incTableMilli[Math.Min(level, Cargo.incTableMilli.Length - 1)] : 0;

            // Results are sized with this batch's bonus and the carried fraction, e.g. carry 0.6
            // and bonus 0.5 give 2 batches.
            var batches = 1 + (int)(ExtraProgress + bonus);
            for (var i = 0; i < recipe.Results.Length; i++)
                if (Buffer(Output, recipe.Results[i]).Count + (long)recipe.ResultCounts[i] * batches > OutputLimit(recipe.ResultCounts[i], batches))
                {
                    Status = "产物缓存已满";
                    return false;
                }
            return true;
        }

        public bool Tick(RecipeProto recipe, Action<int, int> consume, Action<int, int> produce, float power = 1)
        {
            if (recipe == null) { Status = "未选择配方"; return false; }
            if (power < 0.1f) { Status = "未供电"; return false; }
            // A new batch starts only when none is running; Pending and Duration together mark a
            // batch in progress.
            if (Pending.Count == 0 && Duration == 0)
            {
                if (!TryPlan(recipe, out var level, out var bonus)) return false;
                var extraProducts = recipe.productive && !ForceAccMode;
                for (var i = 0; i < recipe.Items.Length; i++)
                {
                    var source = Buffer(Input, recipe.Items[i]);
                    var count = recipe.ItemCounts[i];
                    // Each ingredient moves its recipe count into Pending with its proportional
                    // spray.
                    Buffer(Pending, recipe.Items[i]).Add(count, source.Take(count));
                }
                Duration = Math.Max(1, recipe.TimeSpend);
                // Without extra products the duration is shortened by the acceleration factor; the
                // mode and bonus are fixed for the whole batch.
                if (!extraProducts) Duration = Math.Max(1, (int)Math.Ceiling(Duration / (1 + Cargo.accTableMilli[level])));
                BatchBonus = bonus;
                BatchAccMode = !extraProducts;
            }
            Status = "生产中";
            // Progress advances one tick per full unit of power, e.g. at 0.5 power every second
            // tick.
            PowerProgress += Math.Max(0, Math.Min(1, power));
            if (PowerProgress < 1) return true;
            PowerProgress--;
            Progress++;
            if (Progress < Duration) return true;

            // The whole part of the built-up bonus becomes extra batches and the fraction carries
            // on, e.g. 0.4 + 0.7 gives 2 batches and keeps 0.1.
            ExtraProgress += BatchBonus;
            var batches = 1 + (int)ExtraProgress;
            ExtraProgress -= (int)ExtraProgress;
            for (var i = 0; i < recipe.Results.Length; i++)
            {
                var count = checked(recipe.ResultCounts[i] * batches);
                // Results enter Output without spray points.
                Buffer(Output, recipe.Results[i]).Add(count, 0);
                produce?.Invoke(recipe.Results[i], count);
            }
            // Ingredients are reported as consumed only when the batch completes.
            foreach (var input in Pending) consume?.Invoke(input.Key, input.Value.Count);
            Pending.Clear();
            Duration = Progress = 0;
            return true;
        }

        public void Write(BinaryWriter w)
        {
            // Field order here must match Read exactly.
            w.Write(RecipeId); w.Write(Progress); w.Write(Duration); w.Write(ExtraProgress); w.Write(BatchBonus); w.Write(OutputCursor);
            WriteBuffers(w, Input); WriteBuffers(w, Output); WriteBuffers(w, Pending);
            w.Write(ForceAccMode); w.Write(BatchAccMode);
        }

        public static FactoryState Read(BinaryReader r, int version = 2)
        {
            var state = new FactoryState { RecipeId = r.ReadInt32(), Progress = r.ReadInt32(), Duration = r.ReadInt32(),
                ExtraProgress = r.ReadDouble(), BatchBonus = r.ReadDouble(), OutputCursor = r.ReadInt32() };
            // Rejects progress beyond its duration and bonus or carry values out of range before
            // any buffers are read.
            if (state.Progress < 0 || state.Duration < 0 || state.Progress > state.Duration || double.IsNaN(state.ExtraProgress) ||
                double.IsInfinity(state.ExtraProgress) || state.ExtraProgress < 0 || state.ExtraProgress >= 1 ||
                double.IsNaN(state.BatchBonus) || double.IsInfinity(state.BatchBonus) || state.BatchBonus < 0 || state.BatchBonus > 10)
                throw new InvalidDataException("Invalid factory progress.");
            ReadBuffers(r, state.Input);
            ReadBuffers(r, state.Output);
            ReadBuffers(r, state.Pending);
            // Version 1 data has no mode flags, which stay false.
            if (version >= 2) { state.ForceAccMode = r.ReadBoolean(); state.BatchAccMode = r.ReadBoolean(); }
            return state;
        }

        private static void WriteBuffers(BinaryWriter w, Dictionary<int, ItemBuffer> buffers)
        {
            // Empty buffers are left out and entries are written in id order.
            var entries = buffers.Where(x => x.Value.Count > 0).OrderBy(x => x.Key).ToArray();
            w.Write(entries.Length);
            foreach (var entry in entries) { w.Write(entry.Key); w.Write(entry.Value.Count); w.Write(entry.Value.Inc); }
        }

        private static void ReadBuffers(BinaryReader r, Dictionary<int, ItemBuffer> buffers)
        {
            var count = r.ReadInt32();
            // Caps the entry count before reading so a corrupt size cannot drive a huge loop.
            if (count < 0 || count > 12000) throw new InvalidDataException("Invalid factory buffer size.");
            for (var i = 0; i < count; i++)
            {
                var id = r.ReadInt32();
                var stored = r.ReadInt32();
                var inc = r.ReadInt32();
                // Ids must be positive, counts and spray non-negative, and each id must appear
                // only once.
                if (id <= 0 || stored < 0 || inc < 0 || buffers.ContainsKey(id)) throw new InvalidDataException("Invalid factory buffer entry.");
                buffers.Add(id, new ItemBuffer { Count = stored, Inc = inc });
            }
        }
    }

    public static class FactoryStore
    {
        private static readonly ConcurrentDictionary<long, FactoryState> states = new ConcurrentDictionary<long, FactoryState>();
        /// <summary>
        /// Planet in the high 32 bits, entity in the low; planet 1, entity 5 gives 4294967301.
        /// </summary>
        public static long Key(int planet, int entity) { return ((long)planet << 32) | (uint)entity; }
        /// <summary>
        /// Creates an empty state on first access, so the per-tick update always has one.
        /// </summary>
        public static FactoryState Get(int planet, int entity) { return states.GetOrAdd(Key(planet, entity), _ => new FactoryState()); }
        public static bool Remove(int planet, int entity, out FactoryState state) { return states.TryRemove(Key(planet, entity), out state); }
        public static bool TryGet(int planet, int entity, out FactoryState state) { return states.TryGetValue(Key(planet, entity), out state); }
        public static void Clear() { states.Clear(); }
        public static void Export(BinaryWriter w)
        {
            w.Write(2);
            var entries = states.OrderBy(x => x.Key).ToArray();
            w.Write(entries.Length);
            // Each state is locked while written so the tick cannot change it mid-write.
            foreach (var entry in entries) { w.Write(entry.Key); lock (entry.Value.Sync) entry.Value.Write(w); }
        }
        public static void Import(BinaryReader r)
        {
            var version = r.ReadInt32();
            if (version != 1 && version != 2) throw new InvalidDataException("Unsupported Spray Factory save version.");
            var count = r.ReadInt32();
            if (count < 0 || count > 1000000) throw new InvalidDataException("Invalid factory count.");
            // Everything is read into a separate dictionary first, so a read error leaves the
            // current states untouched; a repeated key throws.
            var loaded = new Dictionary<long, FactoryState>();
            for (var i = 0; i < count; i++) loaded.Add(r.ReadInt64(), FactoryState.Read(r, version));
            states.Clear();
            foreach (var entry in loaded) states[entry.Key] = entry.Value;
        }
    }
}
