// The host's part, as BepInEx and the game play it: load the plug-in, load the game's data, start a
// game, build Spray Factories from blueprint ghosts on belts and power, feed and empty their belts,
// and save and load through the save mod's calls.
using System.IO;
using BepInEx.Bootstrap;
using SprayFactory;
using UnityEngine;

namespace Example
{
    public sealed class Site
    {
        public PlanetFactory Factory;
        public int Entity, Coater, InputBelt, OutputBelt, Network;
        public CargoTraffic Traffic => Factory.cargoTraffic;
        public FactoryState State => FactoryStore.Get(Factory.planetId, Entity);
    }

    public static class Host
    {
        public const int BeltTech = 1201;
        public static Plugin Plugin;

        // BepInEx loads the plug-in; the game builds its UI and loads its data, and registration runs.
        public static void Start()
        {
            if (Plugin != null) return;
            UIRoot.Create();
            Plugin = (Plugin)Chainloader.Load(typeof(Plugin));
            LDB.Load();
        }

        // A new game on one planet, with the conveyor belt's tech researched; the save mod tells the
        // plug-in that this game has no data of its own.
        public static PlanetFactory NewGame(int pilerLevel)
        {
            GameMain.NewGame();
            Plugin.IntoOtherSave();
            GameMain.history.UnlockTech(BeltTech);
            GameMain.history.stationPilerLevel = pilerLevel;
            return GameMain.localPlanet.factory;
        }

        // A Spray Factory (or another coater) built from a blueprint ghost that holds the recipe, with an
        // upper belt that feeds it, a lower belt that takes its products, and a powered network.
        public static Site Build(Vector3 pos, int recipeId, int[] parameters = null, int protoId = 0)
        {
            var factory = GameMain.localPlanet.factory;
            var traffic = factory.cargoTraffic;
            int ghost = factory.AddPrebuildData(new PrebuildData
            {
                protoId = protoId == 0 ? Prototypes.ItemId : protoId, pos = pos, rot = Maths.SphericalRotation(pos, 0f), recipeId = recipeId, parameters = parameters
            });
            var site = new Site { Factory = factory, Entity = factory.BuildFinally(ghost) };
            site.Coater = factory.entityPool[site.Entity].spraycoaterId;
            site.InputBelt = traffic.NewBeltComponent(traffic.NewCargoPath(10), 5);
            site.OutputBelt = traffic.NewBeltComponent(traffic.NewCargoPath(10), 5);
            traffic.ConnectToSpraycoater(site.Coater, site.OutputBelt, site.InputBelt);
            site.Network = factory.powerSystem.NewNetwork(factory.entityPool[site.Entity].powerConId);
            return site;
        }

        // Puts a cargo on the upper belt at the factory, if that place is free.
        public static bool Feed(Site site, int item, int stack = 1, int inc = 0) =>
            site.Traffic.TryInsertItem(site.InputBelt, 0, item, (byte)stack, (byte)inc);

        // Takes the cargo at the factory's place on the lower belt: its item, or 0.
        public static int Take(Site site, out byte stack, out byte inc)
        {
            var belt = site.Traffic.beltPool[site.OutputBelt];
            return site.Traffic.GetCargoPath(belt.segPathId).TryPickItem(belt.segIndex + belt.segPivotOffset, 1, 0, out stack, out inc);
        }

        public static byte[] Save()
        {
            var stream = new MemoryStream();
            Plugin.Export(new BinaryWriter(stream));
            return stream.ToArray();
        }

        public static void Load(byte[] data) { Plugin.Import(new BinaryReader(new MemoryStream(data))); }
    }
}
