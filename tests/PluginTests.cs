/*
 * Exercises the plugin's lifecycle and registration against the running host. Each test first
 * calls Host.Start, then checks the plugin instance, the translation, its Harmony patches, and the
 * item, recipe and model prototypes it adds to LDB. The tests cover unloading and reloading,
 * moving prototype ids when the usual ones are already taken, and placing the item in the upper
 * build bar of BuildBarTool when that plugin is loaded. Parallel runs are turned off because the
 * tests share static game state.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using xiaoye97;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SprayFactory.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Keeps only methods whose Harmony patch info lists Plugin.Guid as an owner, so other
        /// plugins' patches never change the count.
        /// </summary>
        static MethodBase[] Patched() => Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).ToArray();

        [Fact]
        public void LoadAndUnload()
        {
            Host.Start();
            Assert.Same(Host.Plugin, Chainloader.PluginInfos[Plugin.Guid].Instance);
            Assert.Equal("Spray Factory", Localization.Translate("SprayFactory.Name"));
            Assert.Equal(17, Patched().Length);
            // Destroying the plugin's game object must remove all 17 patches, and the next
            // LDB.Load must no longer contain the item. Setting Host.Plugin to null lets
            // Host.Start build a new instance, which registers the item again.
            Object.Destroy(Host.Plugin.gameObject);
            Assert.Empty(Patched());
            LDB.Load();
            Assert.Null(LDB.items.Select(Prototypes.ItemId));
            Host.Plugin = null;
            Host.Start();
            Assert.NotNull(LDB.items.Select(Prototypes.ItemId));
        }

        [Fact]
        public void Registration()
        {
            Host.Start();
            var item = LDB.items.Select(Prototypes.ItemId);
            var recipe = LDB.recipes.Select(Prototypes.RecipeId);
            var desc = LDB.models.Select(Prototypes.ModelId).prefabDesc;
            Assert.Equal(Prototypes.ModelId, item.ModelIndex);
            Assert.Same(desc, PlanetFactory.PrefabDescByModelIndex[Prototypes.ModelId]);
            // Expects 5000 work and 167 idle energy per tick, and an incCapacity of 1 << 20
            // (1048576).
            Assert.Equal((5000L, 167L, 1 << 20), (desc.workEnergyPerTick, desc.idleEnergyPerTick, desc.incCapacity));
            Assert.Equal(new[] { "spraycoater-body", null, null }, desc.lodMaterials[0].Select(m => m?.name));
            Assert.Equal(new[] { Prototypes.ItemId }, recipe.Results);
            Assert.Equal(2102, item.GridIndex);
            Assert.Contains(Prototypes.RecipeId, LDB.techs.Select(Host.BeltTech).UnlockRecipes);
            Assert.Equal(Host.BeltTech, item.PreTechOverride);

            var coater = LDB.items.Select(2313).iconSprite;
            // Reads the pixel 32 rows up and 32 columns into the coater icon's rect in its atlas.
            // The new 80x80 icon must hold that pixel's grayscale value in r, g and b at its
            // centre (40, 40), and a transparent corner.
            var source = coater.texture.GetPixels()[32 * coater.texture.width + (int)coater.textureRect.x + 32];
            var icon = item.iconSprite.texture.GetPixels();
            Assert.Equal(80 * 80, icon.Length);
            Assert.Equal((source.grayscale, source.grayscale, source.grayscale), (icon[40 * 80 + 40].r, icon[40 * 80 + 40].g, icon[40 * 80 + 40].b));
            Assert.Equal(0f, icon[0].a);

            Assert.Equal(202, item.BuildIndex);
            Assert.Same(item, UIBuildMenu.protos[2, 2]);
        }

        [Fact]
        public void TakenIdsAreSkipped()
        {
            Host.Start();
            int item = Prototypes.ItemId, recipe = Prototypes.RecipeId, model = Prototypes.ModelId;
            // Pre-adding protos on the current ids makes the next load move to item + 1, recipe +
            // 1 and some other model id. Because grid slot 2102 is also taken, the item moves on
            // to 2103.
            LDBTool.PreAddProto(new ItemProto { ID = item, GridIndex = 2102 });
            LDBTool.PreAddProto(new RecipeProto { ID = recipe, Items = new int[0], Results = new int[0] });
            LDBTool.PreAddProto(new ModelProto { ID = model });
            LDB.Load();
            Assert.Equal((item + 1, recipe + 1), (Prototypes.ItemId, Prototypes.RecipeId));
            Assert.NotEqual(model, Prototypes.ModelId);
            Assert.Equal(2103, LDB.items.Select(Prototypes.ItemId).GridIndex);
            LDB.Load();
        }

        [Fact]
        public void BuildBarToolUpperBar()
        {
            Host.Start();
            // With BuildBarTool loaded, the item should leave the normal build menu for build
            // index 228 and that tool's slot [2, 8]. The finally block unloads the tool and
            // reloads LDB.
            var bar = Chainloader.Load(typeof(BuildBarTool.BuildBarTool));
            try
            {
                LDB.Load();
                var item = LDB.items.Select(Prototypes.ItemId);
                Assert.Equal(228, item.BuildIndex);
                Assert.Same(item, BuildBarTool.BuildBarTool.protos[2, 8]);
                Assert.DoesNotContain(item, UIBuildMenu.protos.Cast<ItemProto>());
            }
            finally
            {
                Object.Destroy(bar.gameObject);
                Chainloader.PluginInfos.Remove("Gnimaerd.DSP.plugin.BuildBarTool");
                LDB.Load();
            }
        }
    }
}
