// Stand-in for the game's world access of Vintagestory.API.Common: world, block accessor, chunks, calendar, selections, raycasting.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using System.Runtime.CompilerServices;

namespace Vintagestory.API.Common;

public interface IWorldAccessor
{
    EnumAppSide Side { get; }
    ICoreAPI Api { get; }
    ILogger Logger { get; }
    IBlockAccessor BlockAccessor { get; }
    Random Rand { get; }
    long ElapsedMilliseconds { get; }
    IGameCalendar Calendar { get; }
    IList<Block> Blocks { get; }
    IList<Item> Items { get; }
    IList<CollectibleObject> Collectibles { get; }
    IList<EntityProperties> EntityTypes { get; }
    List<GridRecipe> GridRecipes { get; }
    IPlayer[] AllOnlinePlayers { get; }

    IPlayer PlayerByUid(string playerUid);
    Entity GetEntityById(long entityId);
    Block GetBlock(AssetLocation blockCode);
    Item GetItem(AssetLocation itemCode);
    Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
    void DespawnEntity(Entity entity, EntityDespawnData despawnData);
    void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
}

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    BlockEntity GetBlockEntity(BlockPos position);
    void SetBlock(int blockId, BlockPos pos);
    void ExchangeBlock(int blockId, BlockPos pos);
    void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
    IWorldChunk GetChunkAtBlockPos(BlockPos pos);
}

public interface IWorldChunk
{
}

public interface IGameCalendar
{
    double TotalHours { get; }
    float HoursPerDay { get; }
}

public class BlockSelection
{
    public BlockPos Position;
    public Vec3d HitPosition;
    public int SelectionBoxIndex;
}

public class EntitySelection
{
}

public delegate bool BlockFilter(BlockPos pos, Block block);

public class Ray
{
    public Vec3d origin = new Vec3d();
    public Vec3d dir = new Vec3d();
}

public interface IWorldIntersectionSupplier
{
    IBlockAccessor blockAccessor { get; }
}

public class AABBIntersectionTest
{
    public IWorldIntersectionSupplier bsTester;
    public Ray ray = new Ray();
    public Vec3d hitPosition = new Vec3d();
    public BlockFacing hitOnBlockFace;
    public int hitOnSelectionBox;
    public string hitOnSelectionBoxId;
    public Block blockIntersected;

    public AABBIntersectionTest(IWorldIntersectionSupplier blockSelectionTester)
    {
        bsTester = blockSelectionTester;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RayIntersectsBlockSelectionBox(BlockPos pos, BlockFilter filter, bool testCollide = false)
    {
        Block block = bsTester?.blockAccessor?.GetBlock(pos);
        if (block == null) return false;
        if (filter != null && !filter(pos, block)) return false;
        Cuboidf[] boxes = block.GetSelectionBoxes(bsTester.blockAccessor, pos);
        if (boxes == null) return false;

        bool found = false;
        double nearest = double.MaxValue;
        BlockFacing face = null;
        Vec3d hit = new Vec3d();
        Cuboidd box = new Cuboidd();
        for (int index = 0; index < boxes.Length; index++)
        {
            box.Set(boxes[index]).Translate(pos.X, pos.InternalY, pos.Z);
            if (!RayIntersectsWithCuboid(box, ref face, ref hit)) continue;
            double distance = hit.SquareDistanceTo(ray.origin);
            if (distance >= nearest) continue;
            nearest = distance;
            found = true;
            hitOnBlockFace = face;
            hitPosition.Set(hit);
            hitOnSelectionBox = index;
            hitOnSelectionBoxId = null;
            blockIntersected = block;
        }
        return found;
    }

    public bool RayIntersectsWithCuboid(Cuboidd selectionBox, ref BlockFacing hitOnBlockFace, ref Vec3d hitPosition)
    {
        if (selectionBox == null) return false;
        double[] origin = { ray.origin.X, ray.origin.Y, ray.origin.Z };
        double[] dir = { ray.dir.X, ray.dir.Y, ray.dir.Z };
        double[] min = { selectionBox.X1, selectionBox.Y1, selectionBox.Z1 };
        double[] max = { selectionBox.X2, selectionBox.Y2, selectionBox.Z2 };
        BlockFacing[] enterPositive = { BlockFacing.WEST, BlockFacing.DOWN, BlockFacing.NORTH };
        BlockFacing[] enterNegative = { BlockFacing.EAST, BlockFacing.UP, BlockFacing.SOUTH };

        double tEnter = 0;
        double tExit = double.MaxValue;
        BlockFacing face = null;
        for (int axis = 0; axis < 3; axis++)
        {
            if (dir[axis] == 0)
            {
                if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                continue;
            }
            double t1 = (min[axis] - origin[axis]) / dir[axis];
            double t2 = (max[axis] - origin[axis]) / dir[axis];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tEnter || face == null && t1 >= tEnter)
            {
                tEnter = t1;
                face = dir[axis] > 0 ? enterPositive[axis] : enterNegative[axis];
            }
            if (t2 < tExit) tExit = t2;
            if (tEnter > tExit) return false;
        }
        if (face == null) return false;
        hitOnBlockFace = face;
        hitPosition = new Vec3d(origin[0] + dir[0] * tEnter, origin[1] + dir[1] * tEnter, origin[2] + dir[2] * tEnter);
        return true;
    }
}
