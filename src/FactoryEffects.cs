/*
 * Draws tinted liquid and spray layers for factory spraycoaters on top of the game's own renderer,
 * using instanced indirect draws. Each frame the cached id lists are emptied. Then each visible
 * factory coater adds its model instance id to a liquid batch colored by its recipe's first result
 * and, while its spray timer runs, to a spray batch colored by the spray item. Batches are cached
 * per item id in a static dictionary and keep their material and GPU buffers across frames until
 * Clear releases them and resets the discovered submesh slots.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SprayFactory
{
    internal static class FactoryEffects
    {
        /// <summary>
        /// Holds one material, plus the id and indirect-argument buffers, for a single colored
        /// layer; Capacity tracks the element count of IdBuffer.
        /// </summary>
        private sealed class Batch
        {
            internal Material Material;
            internal ComputeBuffer IdBuffer;
            internal ComputeBuffer Args;
            internal int Capacity;
            internal readonly List<uint> Ids = new List<uint>();
            internal void Free() { IdBuffer?.Release(); Args?.Release(); if (Material != null) UnityEngine.Object.Destroy(Material); }
        }

        private sealed class Group
        {
            internal Batch Liquid;
            internal Batch Spray;
        }

        private static readonly Dictionary<int, Group> groups = new Dictionary<int, Group>();
        private static readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// A shared scratch array in the five-value indirect layout: index count, instance count,
        /// index start, base vertex and start instance.
        /// </summary>
        private static readonly uint[] args = new uint[5];
        private static readonly FieldInfo stateBuffer = AccessTools.Field(typeof(LabRenderer), "stateBuffer");
        /// <summary>
        /// Submesh indices found by material name on the first draw; they stay at -1 until found.
        /// </summary>
        private static int liquidSlot = -1;
        private static int spraySlot = -1;

        internal static void Draw(PlanetFactory factory, Camera camera)
        {
            var model = factory?.planet?.factoryModel;
            if (model == null || camera == null || model.gpuiManager == null
                || model.disableFactoryEntities || !model.gpuiManager.renderEntity) return;
            Draw(factory, camera, model.gpuiManager.GetObjectRenderer(Prototypes.ModelId),
                model.entityAnimBuffer);
        }

        /// <summary>
        /// Clones the source material and sets its color properties to the item color, with alpha
        /// forced to 1. Spray layers get a half-transparent tint and low brightness, while liquid
        /// layers get emission. The args buffer holds five uints for a single indirect draw.
        /// </summary>
        private static Batch CreateBatch(Material original, Color color, bool spray)
        {
            var material = new Material(original);
            color.a = 1f;
            foreach (var property in new[] { "_Color1", "_Color2", "_Color4" })
                if (material.HasProperty(property)) material.SetColor(property, color);
            if (spray)
            {
                material.SetColor("_TintColor", new Color(1, 1, 1, .5f));
                material.SetFloat("_SprayBrightness", .5f);
                material.SetFloat("_SprayBrightnessBg", .05f);
            }
            else
            {
                material.SetFloat("_EmissionSwitch", 1f);
                material.SetFloat("_EmissionMultiplier", .25f);
            }
            return new Batch { Material = material, Args = new ComputeBuffer(5, sizeof(uint), ComputeBufferType.IndirectArguments) };
        }

        private static Group GetGroup(int item, PrefabDesc source)
        {
            // A group is created on first use for an item id and then cached; liquidSlot and
            // spraySlot must already be set when it is built.
            if (groups.TryGetValue(item, out var group)) return group;
            var color = RecipeColors.ForItem(item);
            group = new Group
            {
                Liquid = CreateBatch(source.lodMaterials[0][liquidSlot], color, false),
                Spray = CreateBatch(source.lodMaterials[0][spraySlot], color, true),
            };
            groups.Add(item, group);
            return group;
        }

        // Returns the number of coaters whose liquid layer was drawn; the spray
        // layer is drawn in addition to it.
        internal static int Draw(PlanetFactory factory, Camera camera, ObjectRenderer renderer, ComputeBuffer animations)
        {
            if (factory?.cargoTraffic == null || camera == null || renderer == null || animations == null) return 0;
            var source = LDB.items.Select(2313).prefabDesc;
            // Searches the first LOD materials of item 2313. A name containing "water" gives the
            // liquid slot and one containing "effect" gives the spray slot; when several names
            // match, the last match wins.
            if (liquidSlot < 0 || spraySlot < 0)
            {
                for (int i = 0; i < source.lodMaterials[0].Length; i++)
                {
                    var name = source.lodMaterials[0][i]?.name;
                    if (name == null) continue;
                    if (name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0) liquidSlot = i;
                    if (name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0) spraySlot = i;
                }
            }
            // Without both slots nothing can be drawn, so zero is returned and the search repeats
            // on the next call.
            if (liquidSlot < 0 || spraySlot < 0) return 0;
            // The lists are emptied rather than removed so the cached batches persist; Render
            // skips any group that gathers no ids this frame.
            foreach (var group in groups.Values) { group.Liquid.Ids.Clear(); group.Spray.Ids.Clear(); }
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            var traffic = factory.cargoTraffic;
            int instanceCount = 0;
            // Each layer is tinted with the color of its own item.
            for (int coater = 1; coater < traffic.spraycoaterCursor; coater++)
            {
                ref SpraycoaterComponent spray = ref traffic.spraycoaterPool[coater];
                // Skips freed pool entries whose id does not match, coaters that are not
                // factories, and coaters with no stored state.
                if (spray.id != coater || !FactoryRuntime.IsFactory(factory, spray.entityId) ||
                    !FactoryStore.TryGet(factory.planetId, spray.entityId, out var state)) continue;
                EntityData entity = factory.entityPool[spray.entityId];
                // The model instance must exist in the renderer and belong to this entity;
                // otherwise its id would point at another object.
                if (entity.modelId <= 0 || entity.modelId >= renderer.instCursor ||
                    renderer.instPool[entity.modelId].objId != entity.id) continue;
                // Culls coaters more than 100 units from the camera (10000 squared) and those
                // whose 6-unit box lies outside the frustum.
                if ((entity.pos - camera.transform.position).sqrMagnitude > 10000f ||
                    !GeometryUtility.TestPlanesAABB(planes, new Bounds(entity.pos, Vector3.one * 6f))) continue;
                int recipeId, consumedSpray;
                lock (state.Sync)
                {
                    recipeId = state.RecipeId;
                    // This is zero once the spray timer has run out, which leaves out the spray
                    // layer.
                    consumedSpray = state.SprayTicks > 0 ? state.SprayItemId : 0;
                }
                RecipeProto recipe = LDB.recipes.Select(recipeId);
                if (recipe != null && recipe.Results.Length > 0)
                {
                    GetGroup(recipe.Results[0], source).Liquid.Ids.Add((uint)entity.modelId);
                    instanceCount++;
                }
                // The spray layer is drawn while the spray timer is alive.
                if (consumedSpray > 0)
                    GetGroup(consumedSpray, source).Spray.Ids.Add((uint)entity.modelId);
            }
            var batch = renderer.lodBatches[0];
            // Only a LabRenderer supplies the state buffer, which is read by reflection; other
            // renderers leave it null, and _StateBuffer is then not set.
            var states = renderer is LabRenderer ? stateBuffer?.GetValue(renderer) as ComputeBuffer : null;
            foreach (var group in groups.Values)
            {
                Render(group.Liquid, liquidSlot, batch, animations, states, camera);
                Render(group.Spray, spraySlot, batch, animations, states, camera);
            }
            return instanceCount;
        }

        private static void Render(Batch layer, int slot, BatchRenderer batch,
            ComputeBuffer animations, ComputeBuffer states, Camera camera)
        {
            if (layer.Ids.Count == 0) return;
            // Grows the id buffer to the next power of two, for example from 5 ids to 8, so small
            // increases do not reallocate every frame; the buffer never shrinks.
            if (layer.Capacity < layer.Ids.Count)
            {
                layer.IdBuffer?.Release();
                layer.Capacity = Mathf.NextPowerOfTwo(layer.Ids.Count);
                layer.IdBuffer = new ComputeBuffer(layer.Capacity, sizeof(uint));
            }
            layer.IdBuffer.SetData(layer.Ids);
            args[0] = batch.mesh.GetIndexCount(slot);
            args[1] = (uint)layer.Ids.Count;
            args[2] = batch.mesh.GetIndexStart(slot);
            args[3] = batch.mesh.GetBaseVertex(slot);
            args[4] = 0;
            layer.Args.SetData(args);
            layer.Material.SetBuffer("_InstBuffer", batch.instBuffer);
            layer.Material.SetBuffer("_IdBuffer", layer.IdBuffer);
            layer.Material.SetBuffer("_AnimBuffer", animations);
            if (states != null) layer.Material.SetBuffer("_StateBuffer", states);
            batch.vertaBuffer?.SetToAnimMaterial(layer.Material);
            // The bounds are a fixed 10000-unit box so that the draw is not culled as a whole;
            // culling already happened per coater. Shadows are off.
            Graphics.DrawMeshInstancedIndirect(batch.mesh, slot, layer.Material,
                new Bounds(Vector3.zero, Vector3.one * 10000f), layer.Args, 0, null,
                UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, camera,
                UnityEngine.Rendering.LightProbeUsage.BlendProbes);
        }

        /// <summary>
        /// Releases every cached buffer and material and resets both slots, so the next Draw
        /// searches for them again.
        /// </summary>
        internal static void Clear()
        {
            foreach (var group in groups.Values) { group.Liquid.Free(); group.Spray.Free(); }
            groups.Clear();
            liquidSlot = spraySlot = -1;
        }
    }
}
