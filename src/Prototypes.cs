/*
 * Registers a new buildable machine by cloning the spray coater's model and item (2313) and adding
 * a new recipe for it. Plugin hooks Register into LDBTool's pre-add step, where the model, item
 * and recipe are queued under free IDs, and Finish into its post-add step. Finish rebuilds the
 * game's lookup tables, ties the recipe to the tech that unlocks the belt recipe, and sets Ready,
 * which gates the per-frame effect drawing in LateUpdate. Save data passes through Export and
 * Import to FactoryStore. RecipeColors derives a faint tint per item by sampling its icon, and
 * caches it until Clear.
 */
using BepInEx;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using xiaoye97;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SprayFactory
{
    /// <summary>
    /// OrbitalRing and BuildBarTool are soft dependencies, so the plugin still loads without them;
    /// the other three must be present at the listed minimum versions.
    /// </summary>
    [BepInPlugin(Guid, "Spray Factory", "0.1.1")]
    [BepInDependency("dsp.common-api.CommonAPI", "1.6.7")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", "3.0.3")]
    [BepInDependency("crecheng.DSPModSave", "1.2.2")]
    [BepInDependency("org.ProfessorCat305.OrbitalRing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Gnimaerd.DSP.plugin.BuildBarTool", BepInDependency.DependencyFlags.SoftDependency)]
    [CommonAPISubmoduleDependency("ProtoRegistry", "LocalizationModule")]
    public sealed class Plugin : BaseUnityPlugin, crecheng.DSPModSave.IModCanSave
    {
        public const string Guid = "com.sytetor.dsp.sprayfactory";
        /// <summary>
        /// Static so the static Prototypes class can log through the plugin; it stays null until
        /// Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony harmony;
        /// <summary>
        /// The SprayFactory.Name and SprayFactory.Description keys registered here are the ones the
        /// cloned item and the new recipe point at; PatchAll applies every Harmony patch class in
        /// this assembly under this Guid.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            LocalizationModule.RegisterTranslation("SprayFactory.Name", "Spray Factory", "喷涂工厂");
            LocalizationModule.RegisterTranslation("SprayFactory.Description",
                "A belt-fed recipe factory. The upper belt supplies materials; products enter the continuous lower belt. Working power: 300 kW.",
                "传送带配方工厂。上层传送带供料，产物送入下层贯穿传送带。工作功耗：300 kW。");
            LDBTool.PreAddDataAction += Prototypes.Register;
            LDBTool.PostAddDataAction += Prototypes.Finish;
            harmony = new Harmony(Guid);
            harmony.PatchAll();
            Logger.LogInfo("Spray Factory loaded.");
        }
        /// <summary>
        /// Reverses Awake: empties the caches, hides the window, detaches both LDBTool actions and
        /// removes only the patches registered under this Guid.
        /// </summary>
        void OnDestroy()
        {
            FactoryIcon.Clear();
            RecipeColors.Clear();
            FactoryEffects.Clear();
            FactoryWindow.Hide();
            LDBTool.PreAddDataAction -= Prototypes.Register;
            LDBTool.PostAddDataAction -= Prototypes.Finish;
            harmony?.UnpatchAll(Guid);
        }

        void LateUpdate()
        {
            // Draw relies on the IDs settled by Finish, so nothing is drawn before Ready; a null
            // localPlanet passes a null factory through.
            if (!Prototypes.Ready) return;
            FactoryEffects.Draw(GameMain.localPlanet?.factory, GameCamera.main);
        }
        public void Export(System.IO.BinaryWriter writer) { FactoryStore.Export(writer); }
        public void Import(System.IO.BinaryReader reader) { FactoryStore.Import(reader); }
        /// <summary>
        /// IntoOtherSave clears effect and stored state instead of importing anything.
        /// </summary>
        public void IntoOtherSave() { FactoryEffects.Clear(); FactoryStore.Clear(); }
    }

    public static class Prototypes
    {
        /// <summary>
        /// Written into the cloned prefab's incCapacity; 1 &lt;&lt; 20 is 1048576.
        /// </summary>
        public const int Marker = 1 << 20;

        public static bool Ready { get; private set; }
        public const long WorkEnergyPerTick = 5000L;
        public const long IdleEnergyPerTick = 167L;
        /// <summary>
        /// Starting guesses only; Register moves each one past any taken ID, so the final values
        /// exist only after Register.
        /// </summary>
        public static int ItemId = 9455;
        public static int RecipeId = 9455;
        public static int ModelId = 727;
        /// <summary>
        /// MemberwiseClone is protected, so it is reached through reflection; the copy is shallow,
        /// and arrays and references stay shared with the source.
        /// </summary>
        static readonly MethodInfo Memberwise = AccessTools.Method(typeof(object), "MemberwiseClone");
        static T Copy<T>(T source) { return (T)Memberwise.Invoke(source, null); }

        internal static void Register()
        {
            // Taken IDs include both loaded prototypes and ones other mods have queued in LDBTool.
            // If 9455 and 9456 are taken, ItemId ends as 9457.
            var items = new HashSet<int>(LDB.items.dataArray.Concat(Queued<ItemProto>()).Select(x => x.ID));
            var recipes = new HashSet<int>(LDB.recipes.dataArray.Concat(Queued<RecipeProto>()).Select(x => x.ID));
            while (items.Contains(ItemId)) ItemId++;
            while (recipes.Contains(RecipeId)) RecipeId++;
            if (ItemId >= 12000 || RecipeId >= 12000) throw new InvalidOperationException("No free Spray Factory prototype ID.");

            // If ModelId is at or past Length + 64, or already taken, the highest free ID in
            // 1..Length+63 is chosen instead. With 500 models that range is 1..563; Last throws if
            // every ID in it is taken.
            var occupiedModels = new HashSet<int>(LDB.models.dataArray.Concat(Queued<ModelProto>()).Select(x => x.ID));
            if (ModelId >= LDB.models.Length + 64 || occupiedModels.Contains(ModelId))
                ModelId = Enumerable.Range(1, LDB.models.Length + 63).Last(id => !occupiedModels.Contains(id));

            var coater = LDB.items.Select(2313);
            var model = LDB.models.Select(coater.ModelIndex);
            var source = model.prefabDesc;
            var modelProto = Copy(model);
            modelProto.ID = ModelId;
            modelProto.Name = "SprayFactory.Model";
            modelProto.sid = modelProto.SID = "";
            modelProto.prefabDesc = new PrefabDesc(ModelId, source.prefab, source.colliderPrefab);
            // Copy only the public fields that are not read-only.
            foreach (var f in typeof(PrefabDesc).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsInitOnly) f.SetValue(modelProto.prefabDesc, f.GetValue(source));
            // These fields are set after the bulk copy because that copy brought in the coater's
            // values, including its modelIndex.
            var p = modelProto.prefabDesc;
            p.modelIndex = ModelId;
            p.isPowerConsumer = true;
            p.workEnergyPerTick = WorkEnergyPerTick;
            p.idleEnergyPerTick = IdleEnergyPerTick;
            p.incCapacity = Marker;
            p.incItemId = new int[0];
            // Sign height and size never drop below 2.2 and 0.75, but keep larger source values.
            p.signHeight = Math.Max(2.2f, source.signHeight);
            p.signSize = Math.Max(0.75f, source.signSize);
            p.lodMaterials = CloneMaterials(source.lodMaterials, source.lodMaterials);
            // Blueprint materials are filtered by the visible lodMaterials at the same LOD and
            // slot, so both sets drop the same entries.
            p.lodBlueprintMaterials = CloneMaterials(source.lodBlueprintMaterials, source.lodMaterials);
            LDBTool.PreAddProto(modelProto);
            // Reading the ID back keeps ModelId equal to whatever the queued proto holds.
            ModelId = modelProto.ID;

            // Because the clone is shallow, arrays and cached lists shared with the coater are
            // replaced or nulled; Finish rebuilds recipes and rawMats through Preload and sets
            // PreTechOverride.
            var item = Copy(coater);
            item.ID = ItemId;
            item.Name = "SprayFactory.Name";
            item.Description = "SprayFactory.Description";
            item.sid = item.SID = "";
            item.ModelIndex = ModelId;
            item.ModelCount = 1;
            item.IconPath = "";
            item.Grade = 1;
            item.Upgrades = new int[0];
            item.PreTechOverride = 0;
            item.BuildIndex = 0;
            // Stays on the coater's page: a GridIndex of 2xxx gives page 2.
            item.GridIndex = FindGridSlot(coater.GridIndex / 1000);
            item.makes = null;
            item.handcrafts = item.recipes = null;
            item.rawMats = null;
            LDBTool.PreAddProto(item);
            ItemId = item.ID;

            // The recipe takes 4, 2 and 2 of the three listed items and yields one factory item,
            // with a TimeSpend of 180.
            var recipe = new RecipeProto
            {
                ID = RecipeId,
                Name = "SprayFactory.Name",
                Description = "SprayFactory.Description",
                Type = ERecipeType.Assemble,
                IconPath = "",
                GridIndex = item.GridIndex,
                TimeSpend = 180,
                Items = new[] { 1101, 1201, 1301 },
                ItemCounts = new[] { 4, 2, 2 },
                Results = new[] { ItemId },
                ResultCounts = new[] { 1 },
                Handcraft = true,
                NonProductive = true
            };
            LDBTool.PreAddProto(recipe);
            RecipeId = recipe.ID;
            Plugin.Log.LogInfo($"Registered Spray Factory: item={ItemId} recipe={RecipeId} model={ModelId} build={item.BuildIndex} grid={item.GridIndex}");
        }

        /// <summary>
        /// Scans rows 1–7 and columns 1–14, and returns the first index that no item or recipe,
        /// loaded or queued, uses. For page 2, row 3, column 5 it checks 2305.
        /// </summary>
        static int FindGridSlot(int page)
        {
            var used = new HashSet<int>(LDB.items.dataArray.Concat(Queued<ItemProto>()).Select(x => x.GridIndex)
                .Concat(LDB.recipes.dataArray.Concat(Queued<RecipeProto>()).Select(x => x.GridIndex)));
            for (int row = 1; row <= 7; row++) for (int col = 1; col <= 14; col++)
            {
                int candidate = page * 1000 + row * 100 + col;
                if (!used.Contains(candidate)) return candidate;
            }
            throw new InvalidOperationException("No free recipe grid slot.");
        }

        /// <summary>
        /// Reads LDBTool's non-public PreToAdd and PostToAdd through reflection, treats each as a
        /// collection of collections and yields entries of type T. A missing or non-enumerable
        /// field is skipped, so the result can be empty but never fails here.
        /// </summary>
        static IEnumerable<T> Queued<T>() where T : Proto
        {
            foreach (var name in new[] { "PreToAdd", "PostToAdd" })
            {
                var field = AccessTools.Field(typeof(LDBTool), name);
                if (!(field?.GetValue(null) is IEnumerable queue)) continue;
                foreach (IEnumerable data in queue)
                    foreach (var item in data)
                        if (item is T p) yield return p;
            }
        }

        /// <summary>
        /// Keeps the array shape, and null rows or slots stay null. Each kept slot is a new
        /// Material, so the coater's own materials are not altered. The colour is 0.32 when the
        /// clone's name contains "water", otherwise 0.55, applied only to properties the shader
        /// has.
        /// </summary>
        static Material[][] CloneMaterials(Material[][] source, Material[][] renderMaterials)
        {
            if (source == null) return null;
            return source.Select((row, lod) => row == null ? null : row.Select((original, slot) =>
            {
                if (original == null) return null;
                var visible = renderMaterials?[lod]?[slot];
                // The coater's water and effect materials are left out.
                if (visible != null && (visible.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    visible.name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    visible.shader.name.IndexOf("Spraycoater Effect", StringComparison.OrdinalIgnoreCase) >= 0)) return null;
                var clone = new Material(original);
                float darkness = clone.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ? .32f : .55f;
                var dark = new Color(darkness, darkness, darkness, 1f);
                if (clone.HasProperty("_Color4")) clone.SetColor("_Color4", dark);
                if (clone.HasProperty("_Color2")) clone.SetColor("_Color2", dark);
                if (clone.HasProperty("_EmissionMultiplier")) clone.SetFloat("_EmissionMultiplier", .25f);
                return clone;
            }).ToArray()).ToArray();
        }

        /// <summary>
        /// Runs after LDBTool adds the data. The models, items, recipes and techs are re-indexed
        /// first so that Select(ItemId) finds the new item. Items are preloaded with recipes and
        /// rawMats nulled so their lists are rebuilt with the new recipe, and Ready is set only
        /// after every step.
        /// </summary>
        internal static void Finish()
        {
            LDB.models.OnAfterDeserialize();
            ModelProto.InitMaxModelIndex(); ModelProto.InitModelIndices(); ModelProto.InitModelOrders();
            LDB.items.OnAfterDeserialize(); LDB.recipes.OnAfterDeserialize(); LDB.techs.OnAfterDeserialize();
            var item = LDB.items.Select(ItemId);
            // The belt is the first recipe producing 2001, and its tech is the first that unlocks
            // that recipe; First throws if either is missing. Distinct stops a second Finish from
            // adding the recipe twice.
            var beltRecipe = LDB.recipes.dataArray.First(r => r.Results.Contains(2001));
            var beltTech = LDB.techs.dataArray.First(t => t.UnlockRecipes != null && t.UnlockRecipes.Contains(beltRecipe.ID));
            item.PreTechOverride = beltTech.ID;
            beltTech.UnlockRecipes = beltTech.UnlockRecipes.Concat(new[] { RecipeId }).Distinct().ToArray();
            for (int i = 0; i < LDB.items.dataArray.Length; i++) { LDB.items.dataArray[i].recipes = null; LDB.items.dataArray[i].rawMats = null; LDB.items.dataArray[i].Preload(i); }
            FactoryIcon.Apply();
            for (int i = 0; i < LDB.recipes.dataArray.Length; i++) LDB.recipes.dataArray[i].Preload(i);
            foreach (var t in LDB.techs.dataArray) { t.Preload(); t.Preload2(); }
            // Each prefab lookup array is nulled before it is rebuilt, so the rebuilt array covers
            // ModelId.
            PlanetFactory.PrefabDescByModelIndex = null; PlanetFactory.InitPrefabDescArray();
            SpaceSector.PrefabDescByModelIndex = null; SpaceSector.InitPrefabDescArray();
            FactoryBuildMenu.Place(item, LDB.items.Select(2313));
            // Runs only when a GameMain instance exists; a method that cannot be found is skipped
            // through ?.
            if (GameMain.instance != null)
                foreach (var name in new[] { "CreateGPUInstancing", "CreateBPGPUInstancing", "CreateStarmapGPUInstancing" })
                    AccessTools.Method(typeof(GameMain), name)?.Invoke(GameMain.instance, null);
            Ready = true;
        }
    }

    /// <summary>One stable colour per recipe, using the recipe's first product.</summary>
    internal static class RecipeColors
    {
        /// <summary>
        /// Keyed by item ID, covering Neutral results too; Clear empties it. Neutral has the same
        /// 0.22 alpha as sampled tints.
        /// </summary>
        static readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        static readonly Color Neutral = new Color(.28f, .28f, .28f, .22f);

        internal static Color ForRecipe(int recipeId)
        {
            var recipe = LDB.recipes.Select(recipeId);
            // A missing recipe or one with no results gives Neutral without caching anything.
            if (recipe == null || recipe.Results.Length == 0) return Neutral;
            return ForItem(recipe.Results[0]);
        }

        internal static Color ForItem(int itemId)
        {
            if (colors.TryGetValue(itemId, out var c)) return c;
            var sprite = LDB.items.Select(itemId)?.iconSprite;
            c = sprite == null ? Neutral : Sample(sprite);
            colors[itemId] = c;
            return c;
        }

        /// <summary>
        /// The sprite's rect is blitted into 32×32 with scale and offset equal to rect over texture
        /// size: a 64×64 rect at (128,0) in a 256×256 texture gives scale 0.25 and offset (0.5,0).
        /// </summary>
        static Color Sample(Sprite sprite)
        {
            var rt = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            var read = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            try
            {
                var r = sprite.textureRect; var t = sprite.texture;
                Graphics.Blit(t, rt, new Vector2(r.width / t.width, r.height / t.height), new Vector2(r.x / t.width, r.y / t.height));
                RenderTexture.active = rt;
                read.ReadPixels(new Rect(0, 0, 32, 32), 0, 0); read.Apply();
                // Twelve hue bins of 30° each. used sums the alpha of every opaque, lit pixel,
                // grey ones included, while bins only count saturated pixels weighted by a·s²·v.
                var bins = new float[12]; var sums = new Vector3[12]; float used = 0;
                foreach (var p in read.GetPixels())
                {
                    Color.RGBToHSV(p, out var h, out var s, out var v);
                    if (p.a < .5f || v < .15f) continue; used += p.a;
                    if (s < .2f) continue; // ignore neutral outline/shadow
                    // Mathf.Min keeps a hue of exactly 1 in bin 11 rather than a thirteenth bin.
                    int b = Mathf.Min(11, (int)(h * 12)); float w = p.a * s * s * v;
                    bins[b] += w; sums[b] += new Vector3(p.r, p.g, p.b) * w;
                }
                int best = 0; for (int i = 1; i < bins.Length; i++) if (bins[i] > bins[best]) best = i;
                // The winning bin must exceed 1.5% of used, or the icon counts as colourless.
                if (used <= 0 || bins[best] <= used * .015f) return Neutral;
                var avg = sums[best] / bins[best];
                // Keep the hue, scaled down to a faint transparent tint.
                float scale = .35f / Mathf.Max(avg.x, Mathf.Max(avg.y, avg.z));
                return new Color(avg.x * scale, avg.y * scale, avg.z * scale, .22f);
            }
            finally { RenderTexture.active = previous; UnityEngine.Object.Destroy(read); RenderTexture.ReleaseTemporary(rt); }
        }
        internal static void Clear() { colors.Clear(); }
    }
}
