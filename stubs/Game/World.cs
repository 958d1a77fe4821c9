// Stand-in for the game's world: GameMain and a new game on one planet; the planet's factory with its
// entities, blueprint ghosts, signs and animations; the power system; the player and storage; the
// production statistics. Plain: the host starts a game, places ghosts and builds them, joins
// consumers into networks and sets their consumerRatio; PlanetFactory.Export and Import save the
// entity, spray coater and power consumer pools.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public static GameHistoryData history => data?.history;
    public static GameStatData statistics => data?.statistics;
    public static Player mainPlayer => data?.mainPlayer;
    public static PlanetData localPlanet => data?.localPlanet;

    // A new game on one planet: the first tech researched, an empty inventory, the camera above the pole looking down.
    public static void NewGame()
    {
        instance = new GameMain();
        data = new GameData();
        var planet = new PlanetData { id = 101, factoryModel = new FactoryModel() };
        planet.factory = new PlanetFactory(0, planet, data);
        data.localPlanet = planet;
        data.history.UnlockTech(1);
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 260f, 0f);
        camera.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        GameCamera.main = camera;
    }
}

public class GameData
{
    public GameHistoryData history = new GameHistoryData();
    public GameStatData statistics = new GameStatData();
    public Player mainPlayer = new Player();
    public PlanetData localPlanet;
}

public class GameHistoryData
{
    public int stationPilerLevel = 1;
    readonly HashSet<int> recipes = new HashSet<int>();
    public bool RecipeUnlocked(int recipeId) => recipes.Contains(recipeId);
    public void UnlockTech(int techId) { recipes.UnionWith(LDB.techs.Select(techId).UnlockRecipes); }
}

public class PlanetData
{
    public int id;
    public PlanetFactory factory;
    public FactoryModel factoryModel;
}

public class SpaceSector
{
    public static PrefabDesc[] PrefabDescByModelIndex;
    public static void InitPrefabDescArray() { PrefabDescByModelIndex = ModelProto.DescArray(); }
}

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex;
    public static void InitPrefabDescArray() { PrefabDescByModelIndex = ModelProto.DescArray(); }

    /// <summary>
    /// In this stub the pools are fixed at 64 slots and ids only count up from 1, so freed slots
    /// are never reused; the game's PlanetFactory grows its pools and recycles freed ids.
    /// </summary>
    const int Capacity = 64;
    public int planetId, index;
    public GameData gameData;
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[Capacity];
    public SignData[] entitySignPool = new SignData[Capacity];
    public AnimData[] entityAnimPool = new AnimData[Capacity];
    public PrebuildData[] prebuildPool = new PrebuildData[Capacity];
    public CargoTraffic cargoTraffic;
    public PowerSystem powerSystem = new PowerSystem();
    int entityCursor = 1, prebuildCursor = 1;

    public PlanetFactory(int index, PlanetData planet, GameData gameData)
    {
        this.index = index;
        this.planet = planet;
        this.gameData = gameData;
        planetId = planet.id;
        cargoTraffic = new CargoTraffic(this);
    }

    // A blueprint ghost of an item; returns its prebuild id (its object id is the negative).
    public int AddPrebuildData(PrebuildData prebuild)
    {
        prebuild.id = prebuildCursor++;
        prebuild.modelIndex = LDB.items.Select(prebuild.protoId).ModelIndex;
        prebuildPool[prebuild.id] = prebuild;
        return prebuild.id;
    }

    // The ghost is built: an entity with the components that its prefab asks for, then the ghost's settings.
    public int BuildFinally(int prebuildId)
    {
        var ghost = prebuildPool[prebuildId];
        prebuildPool[prebuildId] = default;
        var desc = PrefabDescByModelIndex[ghost.modelIndex];
        int id = entityCursor++;
        ref var entity = ref entityPool[id];
        entity = new EntityData { id = id, protoId = ghost.protoId, modelIndex = ghost.modelIndex, pos = ghost.pos, rot = ghost.rot };
        if (desc.isPowerConsumer) entity.powerConId = powerSystem.NewConsumerComponent(id, desc.workEnergyPerTick, desc.idleEnergyPerTick);
        if (desc.isSpraycoater) entity.spraycoaterId = cargoTraffic.NewSpraycoaterComponent(id, desc, entity.powerConId);
        entity.modelId = planet.factoryModel.gpuiManager.AddModel(ghost.modelIndex, id, ghost.pos, ghost.rot);
        BuildingParameters.ApplyPrebuildParametersToEntity(id, ghost.recipeId, ghost.parameters, this);
        return id;
    }

    public void Export(BinaryWriter w)
    {
        SaveData.Write(w, entityPool, entityCursor);
        SaveData.Write(w, cargoTraffic.spraycoaterPool, cargoTraffic.spraycoaterCursor);
        SaveData.Write(w, powerSystem.consumerPool, powerSystem.consumerCursor);
    }

    public void Import(BinaryReader r)
    {
        entityCursor = SaveData.Read(r, entityPool);
        cargoTraffic.spraycoaterCursor = SaveData.Read(r, cargoTraffic.spraycoaterPool);
        powerSystem.consumerCursor = SaveData.Read(r, powerSystem.consumerPool);
    }
}

// Writes and reads a pool's entries field by field.
static class SaveData
{
    internal static void Write<T>(BinaryWriter w, T[] pool, int cursor)
    {
        w.Write(cursor);
        for (int i = 1; i < cursor; i++) Write(w, pool[i]);
    }

    static void Write(BinaryWriter w, object value)
    {
        switch (value)
        {
            case int i: w.Write(i); break;
            case long l: w.Write(l); break;
            case bool b: w.Write(b); break;
            case float f: w.Write(f); break;
            default: foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) Write(w, field.GetValue(value)); break;
        }
    }

    internal static int Read<T>(BinaryReader r, T[] pool)
    {
        int cursor = r.ReadInt32();
        for (int i = 1; i < cursor; i++) pool[i] = (T)Read(r, typeof(T));
        return cursor;
    }

    static object Read(BinaryReader r, Type type)
    {
        if (type == typeof(int)) return r.ReadInt32();
        if (type == typeof(long)) return r.ReadInt64();
        if (type == typeof(bool)) return r.ReadBoolean();
        if (type == typeof(float)) return r.ReadSingle();
        var value = Activator.CreateInstance(type);
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public)) field.SetValue(value, Read(r, field.FieldType));
        return value;
    }
}

public struct EntityData
{
    public int id, protoId, modelIndex, modelId, powerConId, spraycoaterId;
    public Vector3 pos;
    public Quaternion rot;
}

public struct PrebuildData
{
    public int id, protoId, modelIndex, recipeId, paramCount;
    public int[] parameters;
    public Vector3 pos;
    public Quaternion rot;
}

public struct SignData
{
    public float x, y, z, w;
    public uint iconId0, iconType, signType;
    public void Reset(Vector3 pos, Quaternion rot, float height, float size)
    {
        var top = pos + rot * Vector3.up * height;
        x = top.x; y = top.y; z = top.z; w = size;
        iconId0 = iconType = signType = 0;
    }
}

public struct AnimData
{
    public float time, power;
    public uint state;
}

public struct PowerConsumerComponent
{
    public int id, entityId, networkId;
    public long requiredEnergy, workEnergyPerTick, idleEnergyPerTick;
    public void SetRequiredEnergy(bool working) { requiredEnergy = working ? workEnergyPerTick : idleEnergyPerTick; }
}

public class PowerNetwork
{
    public int id;
    public double consumerRatio = 1.0;
}

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[64];
    public PowerNetwork[] netPool = new PowerNetwork[8];
    internal int consumerCursor = 1, netCursor = 1;

    public int NewConsumerComponent(int entityId, long work, long idle)
    {
        int id = consumerCursor++;
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, workEnergyPerTick = work, idleEnergyPerTick = idle };
        consumerPool[id].SetRequiredEnergy(false);
        return id;
    }

    // The host joins consumers into a network, whose consumerRatio it then sets as its generators serve them.
    public int NewNetwork(params int[] consumers)
    {
        foreach (var consumer in consumers) consumerPool[consumer].networkId = netCursor;
        netPool[netCursor] = new PowerNetwork { id = netCursor };
        return netCursor++;
    }
}

public class Player
{
    public StorageComponent package = new StorageComponent(40);
    public int GetPackageColumnCount() => 10;
    // What does not fit is thrown away as trash.
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0, bool playerInitiated = false) => package.AddItem(itemId, count, inc);
}

public enum EStorageType { Default, AssemblerSolid }

public class StorageComponent
{
    public struct GRID { public int itemId, filter, count, inc, stackSize; }
    public EStorageType type;
    public GRID[] grids;
    public event Action onStorageChange;

    public StorageComponent(int size) { grids = new GRID[size]; }

    public void SetFilterDirect(int gridIndex, int filterId, int stackSize)
    {
        grids[gridIndex].filter = grids[gridIndex].itemId = filterId;
        grids[gridIndex].stackSize = stackSize;
    }

    // Fills the places that hold the item, then empty places that take it; the points go with the items.
    public int AddItem(int itemId, int count, int inc)
    {
        int added = 0, incLeft = inc, stack = LDB.items.Select(itemId)?.StackSize ?? 100;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < grids.Length && added < count; i++)
            {
                ref var grid = ref grids[i];
                if (pass == 0 ? grid.count == 0 || grid.itemId != itemId : grid.count > 0 || grid.filter != 0 && grid.filter != itemId) continue;
                int n = Math.Min(count - added, (grid.stackSize > 0 ? grid.stackSize : stack) - grid.count);
                if (n <= 0) continue;
                int share = added + n == count ? incLeft : (int)((long)inc * n / count);
                grid.itemId = itemId; grid.count += n; grid.inc += share;
                added += n; incLeft -= share;
            }
        if (added > 0) onStorageChange?.Invoke();
        return added;
    }

    public void Free() { grids = new GRID[0]; onStorageChange = null; }
}

public enum EDetailedStorageCountType { FactoryStorage }

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = { new FactoryProductionStat() };
}

public class FactoryProductionStat
{
    const int Items = 12000;
    public int[] productRegister = new int[Items], consumeRegister = new int[Items];
    public float[] refConsumeSpeeds = new float[Items], refProductSpeeds = new float[Items];
    public long[] storageCounts = new long[Items];
    public long[,] detailedStorageCounts = new long[1, Items];
    public void AddRefConsumeSpeed(int itemId, float speed) { refConsumeSpeeds[itemId] += speed; }
    public void AddRefProductSpeed(int itemId, float speed) { refProductSpeeds[itemId] += speed; }
    public void AddStorageCount(int itemId, long count) { storageCounts[itemId] += count; }
    public void AddDetailedStorageCount(int itemId, EDetailedStorageCountType type, long count) { detailedStorageCounts[(int)type, itemId] += count; }
}

public class ProductionExtraInfoCalculator
{
    public ProductionStatistics productionStatistics;
    // The production panel asks this for each factory; the stand-in game has no building of its own that it counts.
    public void CalculateFactory(GameData gameData, PlanetFactory factory) { }
}
