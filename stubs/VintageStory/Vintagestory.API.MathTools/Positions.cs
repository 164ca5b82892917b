// Stand-in for the game's positions and vectors of Vintagestory.API.MathTools: BlockPos, Vec2d/3d/3f/3i/4f, BlockFacing.
namespace Vintagestory.API.MathTools;

public class BlockPos : IEquatable<BlockPos>
{
    public int X;
    public int Y;
    public int Z;

    public BlockPos() { }

    public BlockPos(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    // Y as stored internally; the stand-in keeps a single dimension, so it is Y.
    public int InternalY => Y;

    public BlockPos Copy() => new BlockPos(X, Y, Z);
    public BlockPos UpCopy(int length = 1) => new BlockPos(X, Y + length, Z);
    public BlockPos DownCopy(int length = 1) => new BlockPos(X, Y - length, Z);

    public BlockPos Set(BlockPos pos)
    {
        X = pos.X;
        Y = pos.Y;
        Z = pos.Z;
        return this;
    }

    public BlockPos Set(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
        return this;
    }

    public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

    public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object obj) => obj is BlockPos other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => X + ", " + Y + ", " + Z;
}

public class Vec2d
{
    public double X;
    public double Y;

    public Vec2d() { }

    public Vec2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public override string ToString() => "x=" + X + ", y=" + Y;
}

public class Vec3d
{
    public double X;
    public double Y;
    public double Z;

    public Vec3d() { }

    public Vec3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Vec3d Add(double x, double y, double z)
    {
        X += x;
        Y += y;
        Z += z;
        return this;
    }

    public Vec3d Add(Vec3d other) => Add(other.X, other.Y, other.Z);

    public Vec3d Set(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
        return this;
    }

    public Vec3d Set(Vec3d other) => Set(other.X, other.Y, other.Z);

    public Vec3d Clone() => new Vec3d(X, Y, Z);

    public double SquareDistanceTo(double x, double y, double z)
    {
        double dx = X - x, dy = Y - y, dz = Z - z;
        return dx * dx + dy * dy + dz * dz;
    }

    public double SquareDistanceTo(Vec3d other) => SquareDistanceTo(other.X, other.Y, other.Z);
    public double DistanceTo(Vec3d other) => Math.Sqrt(SquareDistanceTo(other));
    public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));

    public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
}

public class Vec3f
{
    public float X;
    public float Y;
    public float Z;

    public Vec3f() { }

    public Vec3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
}

public class Vec3i
{
    public int X;
    public int Y;
    public int Z;

    public Vec3i() { }

    public Vec3i(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z;
}

public class Vec4f
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vec4f() { }

    public Vec4f(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public override string ToString() => "x=" + X + ", y=" + Y + ", z=" + Z + ", w=" + W;
}

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new BlockFacing("north", 0, new Vec3i(0, 0, -1));
    public static readonly BlockFacing EAST = new BlockFacing("east", 1, new Vec3i(1, 0, 0));
    public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, new Vec3i(0, 0, 1));
    public static readonly BlockFacing WEST = new BlockFacing("west", 3, new Vec3i(-1, 0, 0));
    public static readonly BlockFacing UP = new BlockFacing("up", 4, new Vec3i(0, 1, 0));
    public static readonly BlockFacing DOWN = new BlockFacing("down", 5, new Vec3i(0, -1, 0));

    public string Code { get; }
    public int Index { get; }
    public Vec3i Normali { get; }

    private BlockFacing(string code, int index, Vec3i normal)
    {
        Code = code;
        Index = index;
        Normali = normal;
    }

    public override string ToString() => Code;
}
