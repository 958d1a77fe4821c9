// Stand-in for Dyson Sphere Program's data: the proto types, LDB, Localization, and a small set of the
// game's own data (the spray coater with its model and icon, the conveyor belt with its recipe and
// tech, a few materials and recipes to make). Plain: LDB.Load builds that data, then LDBTool adds
// the protos that mods queued.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using xiaoye97;

public enum ERecipeType { None, Smelt, Assemble }

public class Proto
{
    public int ID;
    public string Name, sid, SID;
}

public class ItemProto : Proto
{
    public string Description, IconPath;
    public int ModelIndex, ModelCount, Grade, PreTechOverride, BuildIndex, GridIndex, StackSize = 100;
    public int[] Upgrades;
    public List<RecipeProto> makes, handcrafts, recipes;
    public List<int> rawMats;
    public PrefabDesc prefabDesc;
    internal Sprite _iconSprite;
    public Sprite iconSprite => _iconSprite;

    /// <summary>
    /// IconPath is never read here, and the sprite stays the one LDB.Load drew into the atlas; the
    /// game's Preload loads the item's icon from its IconPath.
    /// </summary>
    public void Preload(int index)
    {
        prefabDesc = LDB.models.Select(ModelIndex)?.prefabDesc;
        recipes = LDB.recipes.dataArray.Where(r => r.Results.Contains(ID)).ToList();
        makes = LDB.recipes.dataArray.Where(r => r.Items.Contains(ID)).ToList();
        handcrafts = recipes.Where(r => r.Handcraft).ToList();
        rawMats = recipes.Count == 0 ? new List<int>() : recipes[0].Items.ToList();
    }
}

public class RecipeProto : Proto
{
    public string Description, IconPath;
    public ERecipeType Type;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public bool Handcraft, NonProductive, productive;
    public void Preload(int index) { productive = !NonProductive; }
}

public class TechProto : Proto
{
    public int[] UnlockRecipes;
    // The stand-in keeps no tech data derived at load.
    public void Preload() { }
    public void Preload2() { }
}

public class ModelProto : Proto
{
    public static int maxModelIndex;
    public PrefabDesc prefabDesc;
    Sprite iconSprite;
    public void OverrideIconSprite(Sprite sprite) { iconSprite = sprite; }
    public static void InitMaxModelIndex() { maxModelIndex = LDB.models.dataArray.Max(m => m.ID); }
    // The stand-in keeps no model orders.
    public static void InitModelIndices() { }
    public static void InitModelOrders() { }
    internal static PrefabDesc[] DescArray()
    {
        var descs = new PrefabDesc[maxModelIndex + 1];
        foreach (var model in LDB.models.dataArray) descs[model.ID] = model.prefabDesc;
        return descs;
    }
}

public class PrefabDesc
{
    public int modelIndex;
    public GameObject prefab, colliderPrefab;
    public Material[][] lodMaterials, lodBlueprintMaterials;
    public Mesh[] lodMeshes;
    public float signHeight, signSize;
    public bool isPowerConsumer, isSpraycoater;
    public long workEnergyPerTick, idleEnergyPerTick;
    public int incCapacity;
    public int[] incItemId;
    public PrefabDesc(int modelIndex, GameObject prefab, GameObject colliderPrefab) { this.modelIndex = modelIndex; this.prefab = prefab; this.colliderPrefab = colliderPrefab; }
}

public sealed class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    readonly Dictionary<int, T> byId = new Dictionary<int, T>();
    internal ProtoSet(IEnumerable<T> protos) { dataArray = protos.ToArray(); OnAfterDeserialize(); }
    public int Length => dataArray.Length;
    public T Select(int id) => byId.TryGetValue(id, out var proto) ? proto : null;
    public void OnAfterDeserialize()
    {
        byId.Clear();
        foreach (var proto in dataArray) byId[proto.ID] = proto;
    }
    internal void Add(T proto) { dataArray = dataArray.Append(proto).ToArray(); OnAfterDeserialize(); }
}

public static class LDB
{
    const int CoaterModel = 120;
    public static ProtoSet<ItemProto> items;
    public static ProtoSet<RecipeProto> recipes;
    public static ProtoSet<ModelProto> models;
    public static ProtoSet<TechProto> techs;

    // The game loads its data; LDBTool then adds the protos that mods queued.
    public static void Load()
    {
        // id, colour of its icon, model, build index, grid index
        var table = new (int id, Color color, int model, int build, int grid)[]
        {
            (1001, new Color(.45f, .55f, .8f), 0, 0, 1001), (1002, new Color(.85f, .45f, .25f), 0, 0, 1002),
            (1007, new Color(.12f, .1f, .08f), 0, 0, 1003), (1101, new Color(.7f, .7f, .72f), 0, 0, 1101),
            (1104, new Color(.9f, .5f, .2f), 0, 0, 1102), (1114, new Color(.95f, .6f, .1f), 0, 0, 1103),
            (1120, new Color(.9f, .9f, .95f), 0, 0, 1104), (1141, new Color(.3f, .9f, .3f), 0, 0, 1105),
            (1201, new Color(.55f, .55f, .55f), 0, 0, 1201), (1301, new Color(.2f, .8f, .3f), 0, 0, 1202),
            (2001, new Color(.3f, .5f, .9f), 0, 201, 2101), (2313, new Color(.2f, .6f, .95f), CoaterModel, 208, 2106),
        };
        var atlas = new Texture2D(64 * table.Length, 64, TextureFormat.RGBA32, false);
        items = new ProtoSet<ItemProto>(table.Select((row, i) =>
        {
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    if ((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f) < 28 * 28) atlas.pixels[y * atlas.width + i * 64 + x] = row.color;
            return new ItemProto { ID = row.id, Name = "Item" + row.id, ModelIndex = row.model, BuildIndex = row.build, GridIndex = row.grid,
                _iconSprite = Sprite.Create(atlas, new Rect(i * 64, 0, 64, 64), new Vector2(.5f, .5f), 100f) };
        }));
        RecipeProto Recipe(int id, ERecipeType type, int time, int[] inputs, int[] inputCounts, int[] outputs, int[] outputCounts, int grid, bool nonProductive = false) =>
            new RecipeProto { ID = id, Name = "Recipe" + id, Type = type, TimeSpend = time, Items = inputs, ItemCounts = inputCounts, Results = outputs,
                ResultCounts = outputCounts, GridIndex = grid, Handcraft = true, NonProductive = nonProductive };
        recipes = new ProtoSet<RecipeProto>(new[]
        {
            Recipe(1, ERecipeType.Smelt, 60, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }, 1101),
            Recipe(2, ERecipeType.Smelt, 60, new[] { 1002 }, new[] { 1 }, new[] { 1104 }, new[] { 1 }, 1102),
            Recipe(5, ERecipeType.Assemble, 60, new[] { 1101 }, new[] { 1 }, new[] { 1201 }, new[] { 1 }, 1201),
            Recipe(50, ERecipeType.Assemble, 60, new[] { 1101, 1104 }, new[] { 2, 1 }, new[] { 1301 }, new[] { 2 }, 1202),
            Recipe(41, ERecipeType.Assemble, 60, new[] { 1101, 1201 }, new[] { 2, 1 }, new[] { 2001 }, new[] { 3 }, 2101),
            Recipe(109, ERecipeType.Assemble, 180, new[] { 1201, 1301 }, new[] { 4, 2 }, new[] { 2313 }, new[] { 1 }, 2106),
            Recipe(16, ERecipeType.Assemble, 120, new[] { 1007 }, new[] { 2 }, new[] { 1114, 1120 }, new[] { 2, 1 }, 1103, true),
            Recipe(60, ERecipeType.Assemble, 120, new[] { 1001, 1002 }, new[] { 2, 2 }, new[] { 1101, 1104, 1201 }, new[] { 1, 1, 1 }, 1104),
        });
        techs = new ProtoSet<TechProto>(new[]
        {
            new TechProto { ID = 1, UnlockRecipes = new[] { 1, 2, 5, 50, 16, 60 } },
            new TechProto { ID = 1201, UnlockRecipes = new[] { 41 } },
            new TechProto { ID = 1202, UnlockRecipes = new[] { 109 } },
        });
        var body = new Shader("Spraycoater Body", "_Color2", "_Color4", "_EmissionMultiplier");
        var water = new Shader("Spraycoater Water", "_Color1", "_Color2", "_EmissionSwitch", "_EmissionMultiplier");
        var effect = new Shader("Spraycoater Effect", "_Color1", "_TintColor", "_SprayBrightness", "_SprayBrightnessBg");
        var blueprint = new Material("spraycoater-blueprint", body);
        var coater = new PrefabDesc(CoaterModel, new GameObject("spraycoater"), new GameObject("spraycoater-collider"))
        {
            lodMaterials = new[] { new[] { new Material("spraycoater-body", body), new Material("spraycoater-water", water), new Material("spraycoater-effect", effect) } },
            lodBlueprintMaterials = new[] { new[] { blueprint, blueprint, blueprint } },
            lodMeshes = new[] { new Mesh(960, 240, 120) },
            signHeight = 1.5f, signSize = .5f, isPowerConsumer = true, isSpraycoater = true,
            workEnergyPerTick = 1500, idleEnergyPerTick = 50, incCapacity = 1200, incItemId = new[] { 1141 },
        };
        models = new ProtoSet<ModelProto>(new[] { new ModelProto { ID = CoaterModel, Name = "Spraycoater", prefabDesc = coater } });
        ModelProto.InitMaxModelIndex();
        PlanetFactory.InitPrefabDescArray();
        SpaceSector.InitPrefabDescArray();
        for (int i = 0; i < items.Length; i++) items.dataArray[i].Preload(i);
        for (int i = 0; i < recipes.Length; i++) recipes.dataArray[i].Preload(i);
        UIBuildMenu.StaticLoad();
        LDBTool.OnDataLoaded();
    }

    internal static void Add(Proto proto)
    {
        switch (proto)
        {
            case ItemProto item: items.Add(item); break;
            case RecipeProto recipe: recipes.Add(recipe); break;
            case ModelProto model: models.Add(model); break;
            case TechProto tech: techs.Add(tech); break;
        }
    }
}

public static class Localization
{
    // The stand-in game runs in English.
    static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    internal static void Register(string key, string english, string chinese) { strings[key] = english; }
    public static string Translate(string key) => strings.TryGetValue(key, out var text) ? text : key;
}
