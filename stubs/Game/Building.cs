// Stand-in for the game's building settings and build tools: BuildingParameters (copy and paste of
// settings, blueprint parameters), Maths.SphericalRotation, and the add-on build tool's previews. The
// stand-in game has no building of its own with settings: its own code copies and pastes none.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum BuildingType { None }

public static class Maths
{
    // The rotation that stands on the sphere at pos, facing north, turned by angle degrees about its up.
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        var up = pos.normalized;
        var north = Vector3.up - up * Vector3.Dot(Vector3.up, up);
        return Quaternion.LookRotation(north.sqrMagnitude > 1e-6f ? north : Vector3.forward, up) * Quaternion.AngleAxis(angle, Vector3.up);
    }
}

public struct BuildingParameters
{
    public BuildingType type;
    public int itemId, modelIndex, recipeId, mode0;
    public float yaw;
    public ERecipeType recipeType;
    public int[] parameters;

    public void SetEmpty() { this = default; }

    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory)
    {
        SetEmpty();
        itemId = objectId > 0 ? factory.entityPool[objectId].protoId : factory.prebuildPool[-objectId].protoId;
        modelIndex = objectId > 0 ? factory.entityPool[objectId].modelIndex : factory.prebuildPool[-objectId].modelIndex;
        return false;
    }

    public void ToParamsArray(ref int[] _parameters, ref int _paramCount)
    {
        _parameters = (int[])parameters?.Clone();
        _paramCount = parameters?.Length ?? 0;
    }

    public void FromParamsArray(int[] _parameters) { parameters = (int[])_parameters?.Clone(); }
    /// <summary>
    /// This is always false here, whereas the game answers true when the object is a building that
    /// can take the copied settings.
    /// </summary>
    public bool CanPasteToFactoryObject(int objectId, PlanetFactory factory) => false;
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory) => false;
    public static void ApplyPrebuildParametersToEntity(int entityId, int recipeId, int[] parameters, PlanetFactory factory) { }
}

public class PlayerAction_Build
{
    public List<BuildPreview> templatePreviews = new List<BuildPreview>();
}

public class BuildPreview
{
    public ItemProto item;
    public int recipeId, paramCount;
    public int[] parameters;
    public void SetParameters(int count, int[] values) { paramCount = count; parameters = values.Take(count).ToArray(); }
}

public class BuildTool_Addon
{
    public ItemProto handItem;
    public PlayerAction_Build actionBuild = new PlayerAction_Build();
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();

    // The game's own preview: the item in hand, without settings.
    public void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (handItem != null) buildPreviews.Add(new BuildPreview { item = handItem });
    }
}
