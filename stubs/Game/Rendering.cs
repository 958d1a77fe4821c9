// Stand-in for the game's factory rendering: the main camera, and a planet's factory model whose GPU
// instancing manager keeps one object renderer per model, with an instance for each built entity.
// Nothing is drawn here; the mod's own draws are recorded by Graphics.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameCamera
{
    public static Camera main;
}

public class FactoryModel
{
    public GPUInstancingManager gpuiManager = new GPUInstancingManager();
    public bool disableFactoryEntities;
    public ComputeBuffer entityAnimBuffer = new ComputeBuffer(64, 12);
}

public class GPUInstancingManager
{
    public bool renderEntity = true;
    readonly Dictionary<int, ObjectRenderer> renderers = new Dictionary<int, ObjectRenderer>();

    public ObjectRenderer GetObjectRenderer(int modelIndex) => renderers.TryGetValue(modelIndex, out var renderer) ? renderer : null;

    internal int AddModel(int modelIndex, int objId, Vector3 pos, Quaternion rot)
    {
        if (!renderers.TryGetValue(modelIndex, out var renderer))
            renderers[modelIndex] = renderer = new ObjectRenderer(PlanetFactory.PrefabDescByModelIndex[modelIndex]);
        return renderer.AddInst(objId, pos, rot);
    }
}

public struct GPUOBJECT
{
    public int objId;
    public Vector3 pos;
    public Quaternion rot;
}

public class ObjectRenderer
{
    public int instCursor = 1;
    public GPUOBJECT[] instPool = new GPUOBJECT[64];
    public BatchRenderer[] lodBatches;

    public ObjectRenderer(PrefabDesc desc) { lodBatches = desc.lodMeshes.Select(mesh => new BatchRenderer { mesh = mesh }).ToArray(); }

    internal int AddInst(int objId, Vector3 pos, Quaternion rot)
    {
        instPool[instCursor] = new GPUOBJECT { objId = objId, pos = pos, rot = rot };
        return instCursor++;
    }
}

public class LabRenderer : ObjectRenderer
{
    ComputeBuffer stateBuffer = new ComputeBuffer(64, 4);
    public LabRenderer(PrefabDesc desc) : base(desc) { }
}

public class BatchRenderer
{
    public Mesh mesh;
    public ComputeBuffer instBuffer = new ComputeBuffer(64, 32);
    public VertaBuffer vertaBuffer = new VertaBuffer();
}

public class VertaBuffer
{
    readonly ComputeBuffer buffer = new ComputeBuffer(64, 4);
    public void SetToAnimMaterial(Material material) { material.SetBuffer("_VertaBuffer", buffer); }
}
