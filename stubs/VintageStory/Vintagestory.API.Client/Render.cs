// Stand-in for the game's client rendering: the render API, mesh data, the terrain mesh pool and the tesselators.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface IRenderAPI
{
    void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null);
    void GLDeleteTexture(int textureId);
}

public interface ITerrainMeshPool
{
    void AddMeshData(MeshData data, int lodlevel = 1);
    void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1);
    void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1);
}

public interface ITesselatorAPI
{
    void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
}

public interface ITesselatorManager
{
    MeshData GetDefaultBlockMesh(Block block);
}

public class MeshData
{
    public float[] xyz = new float[0];
    public float[] Uv = new float[0];
    public byte[] Rgba = new byte[0];
    public int[] Indices = new int[0];
    public byte[] ClimateColorMapIds;
    public byte[] SeasonColorMapIds;
    public int VerticesCount;
    public int IndicesCount;
    public int VerticesMax;
    public int ColorMapIdsCount;

    public MeshData() { }

    public MeshData(int capacityVertices, int capacityIndices)
    {
        VerticesMax = capacityVertices;
        xyz = new float[capacityVertices * 3];
        Uv = new float[capacityVertices * 2];
        Rgba = new byte[capacityVertices * 4];
        Indices = new int[capacityIndices];
    }

    public MeshData Clone()
    {
        var copy = (MeshData)MemberwiseClone();
        copy.xyz = (float[])xyz?.Clone();
        copy.Uv = (float[])Uv?.Clone();
        copy.Rgba = (byte[])Rgba?.Clone();
        copy.Indices = (int[])Indices?.Clone();
        copy.ClimateColorMapIds = (byte[])ClimateColorMapIds?.Clone();
        copy.SeasonColorMapIds = (byte[])SeasonColorMapIds?.Clone();
        return copy;
    }

    // One climate and one season colour map id per face (4 vertices), keeping the ids already set.
    public MeshData WithColorMaps()
    {
        int faces = Math.Max(VerticesMax, VerticesCount) / 4;
        ClimateColorMapIds = Grow(ClimateColorMapIds, faces);
        SeasonColorMapIds = Grow(SeasonColorMapIds, faces);
        return this;
    }

    private static byte[] Grow(byte[] ids, int length)
    {
        var grown = new byte[Math.Max(length, ids?.Length ?? 0)];
        ids?.CopyTo(grown, 0);
        return grown;
    }
}
