/*
 * Tests that FactoryEffects draws a liquid layer for each built site that is in front of the main
 * camera and close enough to it. Each layer is tinted with the RecipeColors colour of an item, and
 * an effect layer is added once a site has turned out a sprayed item. FactoryEffects must release
 * its materials and compute buffers both when the plug-in's game object is destroyed and on
 * IntoOtherSave. A second test pins how RecipeColors falls back to a neutral grey, and shows that
 * a colour, once worked out, is kept even after the item's icon texture is blanked.
 */
using System.Collections;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SprayFactory.Tests
{
    public class EffectsTests
    {
        /// <summary>
        /// Renders one frame by sending LateUpdate to every behaviour and returns each draw as
        /// (material name, _Color1, instance count), sorted by its text so that draw order does not
        /// matter when frames are compared.
        /// </summary>
        static (string, Color, int)[] Frame()
        {
            Graphics.drawn.Clear();
            MonoBehaviour.SendToAll("LateUpdate");
            return Graphics.drawn.Select(d => (d.material.name, d.material.GetColor("_Color1"), d.instances)).OrderBy(d => d.ToString()).ToArray();
        }

        /// <summary>
        /// The draw a layer is expected to produce: the item's recipe colour with alpha forced to
        /// 1, on one instance.
        /// </summary>
        static (string, Color, int) Layer(string name, int item)
        {
            var c = RecipeColors.ForItem(item);
            c.a = 1;
            return ("spraycoater-" + name, c, 1);
        }

        // Every batch's material and buffers, as FactoryEffects holds them.
        static (Material, ComputeBuffer[])[] Held() => Traverse.Create(typeof(FactoryEffects)).Field<IDictionary>("groups").Value.Values.Cast<object>()
            .SelectMany(g => new[] { "Liquid", "Spray" }.Select(n => Traverse.Create(g).Field(n)))
            .Select(b => (b.Field<Material>("Material").Value, new[] { b.Field<ComputeBuffer>("IdBuffer").Value, b.Field<ComputeBuffer>("Args").Value })).ToArray();

        /// <summary>
        /// Passes only if at least one batch was captured, each batch's material now compares equal
        /// to null as a destroyed Unity object does, and each buffer is either absent or no longer
        /// valid.
        /// </summary>
        static void AssertFreed((Material m, ComputeBuffer[] b)[] held)
        {
            Assert.NotEmpty(held);
            Assert.All(held, h => Assert.True(h.m == null && h.b.All(b => b == null || !b.IsValid())));
        }

        [Fact]
        public void LayersDrawnAndFreed()
        {
            Host.Start();
            var factory = Host.NewGame(1);
            var site = Host.Build(new Vector3(0, 200, 0), 16);
            Host.Build(new Vector3(5, 200, 0), 50);
            Host.Build(new Vector3(-5, 200, 0), 0);
            Host.Build(new Vector3(0, 300, 0), 50); // behind the camera
            Host.Build(new Vector3(0, 150, 0), 50); // 110 units away
            var model = factory.planet.factoryModel;
            // Only two of the five sites count: one has recipe 0, one lies above the camera at
            // height 260, and one is 110 units from it.
            Assert.Equal(2, FactoryEffects.Draw(factory, GameCamera.main, model.gpuiManager.GetObjectRenderer(Prototypes.ModelId), model.entityAnimBuffer));
            var liquid = new[] { Layer("water", 1114), Layer("water", 1301) };
            Assert.Equal(liquid.OrderBy(d => d.ToString()), Frame());

            // Feeds item 1007 into the first site and ticks the coaters until item 1120 can be
            // taken from it; the bound of 1000 ticks makes a stalled loop fail the assert below
            // instead of hanging.
            for (int t = 0; t < 1000 && Host.Take(site, out _, out _) != 1120; t++)
            {
                Host.Feed(site, 1007);
                factory.cargoTraffic.SpraycoaterGameTick();
            }
            Assert.Equal(liquid.Append(Layer("effect", 1120)).OrderBy(d => d.ToString()), Frame());

            // References are taken while the plug-in is alive, so that the same objects can be
            // checked once it is gone.
            var held = Held();
            Object.Destroy(Host.Plugin.gameObject);
            AssertFreed(held);
            Host.Plugin = null;
            Host.Start();
            // A fresh plug-in draws all three layers again.
            Assert.Equal(3, Frame().Length);
            held = Held();
            // Switching to another save must free the new plug-in's batches just as destroying the
            // old one did.
            Host.Plugin.IntoOtherSave();
            AssertFreed(held);
        }

        [Fact]
        public void ColorRules()
        {
            Host.Start();
            var neutral = new Color(.28f, .28f, .28f, .22f);
            RecipeColors.Clear();
            try
            {
                // Only hue and saturation are compared with the reference green, to three places,
                // so brightness is left open; alpha is the same 0.22 that the neutral grey has.
                var green = RecipeColors.ForItem(1301);
                Color.RGBToHSV(green, out var h, out var s, out _);
                Color.RGBToHSV(new Color(.2f, .8f, .3f), out var ih, out var @is, out _);
                Assert.Equal(ih, h, 3);
                Assert.Equal(@is, s, 3);
                Assert.Equal(.22f, green.a);
                // Item 1201 and the unknown id 99999 both fall back to the neutral grey.
                Assert.Equal(neutral, RecipeColors.ForItem(1201));
                Assert.Equal(neutral, RecipeColors.ForItem(99999));
                var icons = LDB.items.Select(1301).iconSprite.texture;
                // After the icon texture is blanked, 1301 still gives the same green, so the first
                // result is cached; 1141, asked for only after the blanking, gets the neutral
                // grey.
                icons.SetPixels(new Color[icons.width * icons.height]);
                Assert.Equal(green, RecipeColors.ForItem(1301));
                Assert.Equal(neutral, RecipeColors.ForItem(1141));
            }
            finally { LDB.Load(); RecipeColors.Clear(); }
        }
    }
}
