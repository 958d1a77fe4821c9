// Stand-ins for the mods that Spray Factory uses: CommonAPI (translations into the game's
// Localization), LDBTool (queues other mods' protos and adds them to LDB when the game's data is
// loaded; build bar slots), DSPModSave (the save interface) and BuildBarTool (an upper build bar).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommonAPISubmoduleDependency : Attribute
    {
        public CommonAPISubmoduleDependency(params string[] modules) { }
    }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        public static void RegisterTranslation(string key, string english, string chinese) => Localization.Register(key, english, chinese);
    }
}

namespace xiaoye97
{
    public static class LDBTool
    {
        public static event Action PreAddDataAction, PostAddDataAction;
        // One queue per kind of proto.
        public static readonly List<List<Proto>> PreToAdd = new List<List<Proto>>(), PostToAdd = new List<List<Proto>>();

        public static void PreAddProto(Proto proto)
        {
            var queue = PreToAdd.FirstOrDefault(q => q[0].GetType() == proto.GetType());
            if (queue == null) PreToAdd.Add(queue = new List<Proto>());
            queue.Add(proto);
        }

        public static void SetBuildBar(int category, int index, int itemId) { UIBuildMenu.protos[category, index] = LDB.items.Select(itemId); }

        // Runs when the game's data is loaded.
        internal static void OnDataLoaded()
        {
            PreAddDataAction?.Invoke();
            foreach (var proto in PreToAdd.SelectMany(q => q)) LDB.Add(proto);
            PreToAdd.Clear();
            PostAddDataAction?.Invoke();
        }
    }
}

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}

namespace BuildBarTool
{
    [BepInPlugin("Gnimaerd.DSP.plugin.BuildBarTool", "BuildBarTool", "1.0.0")]
    public sealed class BuildBarTool : BaseUnityPlugin
    {
        public static ItemProto[,] protos = new ItemProto[10, 11];
        public static int[,] protoIds = new int[10, 11];

        // The stand-in serves only the upper bar.
        public static bool SetBuildBar(int category, int index, int itemId, bool upper)
        {
            if (!upper || protoIds[category, index] != 0) return false;
            protos[category, index] = LDB.items.Select(itemId);
            protoIds[category, index] = itemId;
            return true;
        }

        public static void LoadFromBuildIndex()
        {
            Array.Clear(protos);
            Array.Clear(protoIds);
            foreach (var item in LDB.items.dataArray.Where(i => i.BuildIndex % 100 > 20))
            {
                protos[item.BuildIndex / 100, item.BuildIndex % 100 - 20] = item;
                protoIds[item.BuildIndex / 100, item.BuildIndex % 100 - 20] = item.ID;
            }
        }
    }
}
