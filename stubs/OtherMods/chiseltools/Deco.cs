// Stand-in for the chiseltools mod: its mod system and the block entities of its chiseled anvil and
// barrel, which draw their own chiseled mesh.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace chiseltools.src;

public class ChiselToolsModSystem : ModSystem
{
}

public class BEDecoAnvil : BlockEntity
{
    readonly MeshData mesh = new MeshData(24, 36) { VerticesCount = 24, IndicesCount = 36 };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        mesher.AddMeshData(mesh);
        return true;
    }
}

public class BEDecoBarrel : BlockEntity
{
    readonly MeshData mesh = new MeshData(24, 36) { VerticesCount = 24, IndicesCount = 36 };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        mesher.AddMeshData(mesh);
        return true;
    }
}
