// Stand-in for the game's belts and spray coaters: a cargo path holds cargo at places (one cargo a
// place, no movement), a belt component sits at a place of a path, and SpraycoaterGameTick ticks the
// coaters. An ordinary coater takes proliferator from its upper belt and sprays the cargo at its
// place on the lower belt, drawing work power while it sprays.
using System;
using System.Collections.Generic;
using System.Linq;

public struct Cargo
{
    // Proliferator levels 0 to 10: the share of extra products, and of speed-up.
    public static readonly double[] incTableMilli = { 0, .125, .2, .225, .25, .275, .3, .325, .35, .375, .4 };
    public static readonly double[] accTableMilli = { 0, .25, .5, .75, 1, 1.25, 1.5, 1.75, 2, 2.25, 2.5 };
    public int item;
    public byte stack, inc;
}

public class CargoContainer
{
    public Cargo[] cargoPool = new Cargo[256];
    /// <summary>
    /// Cargo ids run from 1 to 255 and this pool never grows, so adding the 256th live cargo makes
    /// Pop throw; the game's cargo container enlarges its pool instead.
    /// </summary>
    readonly Stack<int> free = new Stack<int>(Enumerable.Range(1, 255).Reverse());

    internal int AddCargo(int item, byte stack, byte inc)
    {
        int id = free.Pop();
        cargoPool[id] = new Cargo { item = item, stack = stack, inc = inc };
        return id;
    }

    internal void RemoveCargo(int id) { cargoPool[id] = default; free.Push(id); }
}

public struct BeltComponent
{
    public int id, segPathId, segIndex, segPivotOffset;
}

public class CargoPath
{
    /// <summary>
    /// A single nonzero byte marks a whole cargo at a place here, while in the game one cargo spans
    /// several bytes of the buffer, with its id written into them.
    /// </summary>
    public readonly byte[] buffer;
    readonly int[] cargoIds;
    readonly CargoContainer container;

    internal CargoPath(int length, CargoContainer container) { buffer = new byte[length]; cargoIds = new int[length]; this.container = container; }

    public int GetCargoIdAtIndex(int index, int length)
    {
        for (int i = Math.Max(0, index); i < Math.Min(buffer.Length, index + length); i++) if (buffer[i] != 0) return cargoIds[i];
        return -1;
    }

    // Takes the first cargo in the range whose item is the filter (0: any); returns its item, or 0.
    public int TryPickItem(int index, int length, int filter, out byte stack, out byte inc)
    {
        stack = inc = 0;
        for (int i = Math.Max(0, index); i < Math.Min(buffer.Length, index + length); i++)
        {
            var cargo = container.cargoPool[cargoIds[i]];
            if (buffer[i] == 0 || filter != 0 && cargo.item != filter) continue;
            stack = cargo.stack;
            inc = cargo.inc;
            buffer[i] = 0;
            container.RemoveCargo(cargoIds[i]);
            return cargo.item;
        }
        return 0;
    }

    internal bool TryInsert(int index, int item, byte stack, byte inc)
    {
        if (index < 0 || index >= buffer.Length || buffer[index] != 0) return false;
        buffer[index] = 1;
        cargoIds[index] = container.AddCargo(item, stack, inc);
        return true;
    }
}

public class CargoTraffic
{
    public PlanetFactory factory;
    public CargoContainer container = new CargoContainer();
    public BeltComponent[] beltPool = new BeltComponent[64];
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[64];
    public int spraycoaterCursor = 1;
    readonly List<CargoPath> paths = new List<CargoPath> { null };
    int beltCursor = 1;

    public CargoTraffic(PlanetFactory factory) { this.factory = factory; }

    public CargoPath GetCargoPath(int pathId) => pathId > 0 && pathId < paths.Count ? paths[pathId] : null;

    // The host lays a belt: a path of places, and a belt component at one place of it.
    public int NewCargoPath(int length) { paths.Add(new CargoPath(length, container)); return paths.Count - 1; }
    public int NewBeltComponent(int pathId, int index)
    {
        beltPool[beltCursor] = new BeltComponent { id = beltCursor, segPathId = pathId, segIndex = index };
        return beltCursor++;
    }

    internal int NewSpraycoaterComponent(int entityId, PrefabDesc desc, int pcId)
    {
        spraycoaterPool[spraycoaterCursor] = new SpraycoaterComponent
        {
            id = spraycoaterCursor, entityId = entityId, pcId = pcId, incCapacity = desc.incCapacity, incItemId = desc.incItemId.FirstOrDefault()
        };
        return spraycoaterCursor++;
    }

    // The lower (cargo) belt runs through the coater; the upper (inc) belt feeds it.
    public void ConnectToSpraycoater(int spraycoaterId, int cargoBeltId, int incBeltId)
    {
        spraycoaterPool[spraycoaterId].cargoBeltId = cargoBeltId;
        spraycoaterPool[spraycoaterId].incBeltId = incBeltId;
    }

    internal bool Place(int beltId, out CargoPath path, out int index)
    {
        var belt = beltPool[beltId];
        path = beltId > 0 ? GetCargoPath(belt.segPathId) : null;
        index = belt.segIndex + belt.segPivotOffset;
        return path != null;
    }

    public bool TryInsertItem(int beltId, int offset, int itemId, byte stack, byte inc) =>
        Place(beltId, out var path, out int index) && path.TryInsert(index + offset, itemId, stack, inc);

    public void SpraycoaterGameTick()
    {
        var consumers = factory.powerSystem.consumerPool;
        var consumeRegister = GameMain.statistics.production.factoryStatPool[factory.index].consumeRegister;
        for (int i = 1; i < spraycoaterCursor; i++)
            if (spraycoaterPool[i].id == i)
            {
                spraycoaterPool[i].InternalUpdate(this, factory.entityAnimPool, consumeRegister);
                spraycoaterPool[i].SetPCState(consumers);
            }
    }

    // The coater's whole proliferator items go back to the player.
    public void TakeBackItems_Spraycoater(Player player, int spraycoaterId)
    {
        ref var coater = ref spraycoaterPool[spraycoaterId];
        int items = coater.incCount / SpraycoaterComponent.SpraysPerItem;
        if (items > 0) player.TryAddItemToPackage(coater.incItemId, items, 0, true, coater.entityId);
        coater.incCount -= items * SpraycoaterComponent.SpraysPerItem;
    }

    public void ClearItems_Spraycoater(int spraycoaterId) { spraycoaterPool[spraycoaterId].incCount = 0; }

    public void RemoveSpraycoaterComponent(int id) { spraycoaterPool[id] = default; }
}

public struct SpraycoaterComponent
{
    /// <summary>
    /// Every proliferator item yields 12 sprays in this stub, whatever its grade; in the game the
    /// count per item comes from the proliferator itself, and higher grades give more than 12.
    /// </summary>
    internal const int SpraysPerItem = 12;
    public int id, entityId, incCapacity, incItemId, incCount, pcId, incBeltId, cargoBeltId;
    public bool incUsed;

    public void SetPCState(PowerConsumerComponent[] consumers)
    {
        if (pcId > 0) consumers[pcId].SetRequiredEnergy(incUsed);
    }

    public void InternalUpdate(CargoTraffic _traffic, AnimData[] _animPool, int[] consumeRegister)
    {
        incUsed = false;
        if (incCount + SpraysPerItem <= incCapacity && _traffic.Place(incBeltId, out var path, out int index) &&
            path.TryPickItem(index, 1, incItemId, out var stack, out _) > 0)
        {
            incCount += stack * SpraysPerItem;
            consumeRegister[incItemId] += stack;
        }
        if (_traffic.Place(cargoBeltId, out path, out index) && path.GetCargoIdAtIndex(index, 1) is int cargoId && cargoId >= 0)
        {
            ref var cargo = ref _traffic.container.cargoPool[cargoId];
            if (cargo.inc < cargo.stack && incCount >= cargo.stack)
            {
                incCount -= cargo.stack;
                cargo.inc = cargo.stack;
                incUsed = true;
            }
        }
        _animPool[entityId].state = incUsed ? 1u : 0u;
    }
}
