/*
 * Tests BuildingParameters, which carries the recipe and mode of the mod's building
 * (Prototypes.ItemId) between built entities, blueprint ghosts and a flat int array. Ghosts are
 * addressed by the negative of their prebuild id. The tests check that the stored parameters win
 * over a ghost's own recipe when it is built, pasted or previewed. Refusals covers recipe 109 and
 * the other item 2313, and checks that a refused paste leaves the entity and the ghost as they
 * were.
 */
using Example;
using UnityEngine;
using Xunit;

namespace SprayFactory.Tests
{
    public class ParametersTests
    {
        static Vector3 Pos = new(30f, 100f, 160f);
        /// <summary>
        /// The block the tests expect for a recipe and mode: two fixed leading values, then the
        /// recipe id and the mode, four ints in all.
        /// </summary>
        static int[] Params(int recipe, int mode) => new[] { 1048576, 1, recipe, mode };

        /// <summary>
        /// Places a ghost and returns its object id, the negative of its prebuild id, which is why
        /// the tests read prebuildPool at -ghost.
        /// </summary>
        static int Ghost(PlanetFactory factory, int recipe, int[] parameters = null, float yaw = 0f) =>
            -factory.AddPrebuildData(new PrebuildData { protoId = Prototypes.ItemId, pos = Pos, rot = Maths.SphericalRotation(Pos, yaw), recipeId = recipe, parameters = parameters });

        [Fact]
        public void CopyFromFactoryAndGhost()
        {
            Host.Start(); var factory = Host.NewGame(1);
            var site = Host.Build(Pos, 5, Params(16, 1));
            // Turning the built entity to a yaw of 90 means the copied yaw can only come from the
            // entity's rotation.
            factory.entityPool[site.Entity].rot = Maths.SphericalRotation(Pos, 90f);
            var p = new BuildingParameters();
            Assert.True(p.CopyFromFactoryObject(site.Entity, factory));
            // The copy reports recipe 16 from the parameters, not recipe 5, which the site was
            // built with.
            Assert.Equal((Prototypes.ItemId, Prototypes.ModelId, 90f, 16, ERecipeType.Assemble, 1), (p.itemId, p.modelIndex, p.yaw, p.recipeId, p.recipeType, p.mode0));
            Assert.Equal(Params(16, 1), p.parameters);
            // From a ghost the same holds: recipe 50 and yaw 45 come from the ghost's parameters
            // and rotation, not from its recipe 5.
            Assert.True(p.CopyFromFactoryObject(Ghost(factory, 5, Params(50, 1), 45f), factory));
            Assert.Equal((Prototypes.ItemId, Prototypes.ModelId, 45f, 50, 1), (p.itemId, p.modelIndex, p.yaw, p.recipeId, p.mode0));
            Assert.Equal(Params(50, 1), p.parameters);

            int[] array = null; int count = 0;
            // Starting from a null array, ToParamsArray allocates it and sets count to the four
            // ints written.
            new BuildingParameters { itemId = Prototypes.ItemId, recipeId = 16, mode0 = 1 }.ToParamsArray(ref array, ref count);
            Assert.Equal(Params(16, 1), array); Assert.Equal(4, count);
            var q = new BuildingParameters { itemId = Prototypes.ItemId };
            // Reading the array back restores recipe 16, its Assemble recipe type and mode 1.
            q.FromParamsArray(array);
            Assert.Equal((16, ERecipeType.Assemble, 1), (q.recipeId, q.recipeType, q.mode0));

            // Copying from an entity of item 2313 fails, yet it still records that item and clears
            // the recipe and parameters, so nothing from the earlier copy remains.
            Assert.False(p.CopyFromFactoryObject(Host.Build(Pos, 0, null, 2313).Entity, factory));
            Assert.Equal((2313, 0, null), (p.itemId, p.recipeId, p.parameters));
        }

        [Fact]
        public void PasteOntoFactoryAndGhost()
        {
            Host.Start(); var factory = Host.NewGame(1);
            var site = Host.Build(Pos, 5);
            var p = new BuildingParameters { itemId = Prototypes.ItemId, recipeId = 16, mode0 = 1 };
            // The paste sets recipe 16 with ForceAccMode on, and writes 16 into the entity's sign
            // as its icon id with icon type 2.
            Assert.True(p.CanPasteToFactoryObject(site.Entity, factory) && p.PasteToFactoryObject(site.Entity, factory));
            Assert.Equal((16, true), (site.State.RecipeId, site.State.ForceAccMode));
            var sign = factory.entitySignPool[site.Entity];
            Assert.Equal((16u, 2u), (sign.iconId0, sign.iconType));
            int ghost = Ghost(factory, 5);
            Assert.True(p.CanPasteToFactoryObject(ghost, factory) && p.PasteToFactoryObject(ghost, factory));
            var prebuild = factory.prebuildPool[-ghost];
            // On a ghost the recipe and the four-int block are only stored on the prebuild;
            // BuildFinally hands both to ApplyPrebuildParametersToEntity when the ghost is built.
            Assert.Equal((16, 4), (prebuild.recipeId, prebuild.paramCount));
            Assert.Equal(Params(16, 1), prebuild.parameters);
        }

        [Fact]
        public void BuildFromGhost()
        {
            Host.Start(); var factory = Host.NewGame(1);
            // Parameters carrying recipe 16 give recipe 16 and ForceAccMode on; without parameters
            // the ghost's own recipe 5 stays and ForceAccMode stays off.
            var state = Host.Build(Pos, 5, Params(16, 1)).State;
            Assert.Equal((16, true), (state.RecipeId, state.ForceAccMode));
            state = Host.Build(Pos, 5).State;
            Assert.Equal((5, false), (state.RecipeId, state.ForceAccMode));
        }

        [Fact]
        public void AddonPreviews()
        {
            Host.Start(); var factory = Host.NewGame(1);
            var item = LDB.items.Select(Prototypes.ItemId);
            var tool = new BuildTool_Addon { handItem = item };
            tool.actionBuild.templatePreviews.Add(new BuildPreview { item = item, recipeId = 5, parameters = Params(16, 1) });
            // DeterminePreviews must carry the template's parameters over, so the single preview
            // has recipe 16 from them rather than the template's 5, with paramCount 4.
            tool.DeterminePreviews();
            var preview = Assert.Single(tool.buildPreviews);
            Assert.Equal((16, 4), (preview.recipeId, preview.paramCount));
            Assert.Equal(Params(16, 1), preview.parameters);
        }

        [Fact]
        public void Refusals()
        {
            Host.Start(); var factory = Host.NewGame(1);
            var site = Host.Build(Pos, 5);
            var coater = Host.Build(Pos, 0, null, 2313);
            int ghost = Ghost(factory, 5);
            var locked = new BuildingParameters { itemId = Prototypes.ItemId, recipeId = 109 };
            // Recipe 109 is refused on both the entity and the ghost, by the check and by the
            // paste itself.
            foreach (int id in new[] { site.Entity, ghost })
                Assert.False(locked.CanPasteToFactoryObject(id, factory) || locked.PasteToFactoryObject(id, factory));
            var ours = new BuildingParameters { itemId = Prototypes.ItemId, recipeId = 16 };
            var other = new BuildingParameters { itemId = 2313 };
            // Parameters of the mod's building cannot go onto item 2313, nor can 2313's go onto
            // the mod's building.
            Assert.False(ours.CanPasteToFactoryObject(coater.Entity, factory) || ours.PasteToFactoryObject(coater.Entity, factory));
            Assert.False(other.CanPasteToFactoryObject(site.Entity, factory) || other.PasteToFactoryObject(site.Entity, factory));
            // After all of these refusals, the site and the ghost still hold recipe 5 and the
            // ghost still has no parameters.
            Assert.Equal((5, 5, null), (site.State.RecipeId, factory.prebuildPool[-ghost].recipeId, factory.prebuildPool[-ghost].parameters));

            // Building with recipe 109 in both the ghost and its parameters leaves the site with
            // recipe 0 and ForceAccMode off, not with 109.
            var built = Host.Build(Pos, 109, Params(109, 1));
            Assert.Equal((0, false), (built.State.RecipeId, built.State.ForceAccMode));
        }
    }
}
