// Stand-in for the game's geometry of Vintagestory.API.MathTools: Cuboidf/Cuboidd boxes, 4x4 matrices (column-major) and GameMath constants.
namespace Vintagestory.API.MathTools;

public static class GameMath
{
    public const float PI = (float)Math.PI;
    public const float DEG2RAD = (float)Math.PI / 180f;
    public const float RAD2DEG = 180f / (float)Math.PI;
}

public class Cuboidf
{
    public float X1;
    public float Y1;
    public float Z1;
    public float X2;
    public float Y2;
    public float Z2;

    public Cuboidf() { }

    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        X1 = x1;
        Y1 = y1;
        Z1 = z1;
        X2 = x2;
        Y2 = y2;
        Z2 = z2;
    }

    public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);

    // Rotates the eight corners about the origin (degrees, X then Y then Z) and returns the box around them.
    public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
    {
        float[] matrix = Mat4f.Create();
        Mat4f.RotateX(matrix, matrix, degX * GameMath.DEG2RAD);
        Mat4f.RotateY(matrix, matrix, degY * GameMath.DEG2RAD);
        Mat4f.RotateZ(matrix, matrix, degZ * GameMath.DEG2RAD);
        float ox = (float)origin.X, oy = (float)origin.Y, oz = (float)origin.Z;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        foreach (float x in new[] { X1, X2 })
        foreach (float y in new[] { Y1, Y2 })
        foreach (float z in new[] { Z1, Z2 })
        {
            float[] p = Mat4f.MulWithVec4(matrix, x - ox, y - oy, z - oz, 1f);
            minX = Math.Min(minX, p[0] + ox); maxX = Math.Max(maxX, p[0] + ox);
            minY = Math.Min(minY, p[1] + oy); maxY = Math.Max(maxY, p[1] + oy);
            minZ = Math.Min(minZ, p[2] + oz); maxZ = Math.Max(maxZ, p[2] + oz);
        }
        return new Cuboidf(minX, minY, minZ, maxX, maxY, maxZ);
    }

    public override string ToString() => $"{X1}, {Y1}, {Z1} -> {X2}, {Y2}, {Z2}";
}

public class Cuboidd
{
    public double X1;
    public double Y1;
    public double Z1;
    public double X2;
    public double Y2;
    public double Z2;

    public Cuboidd() { }

    public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2)
    {
        Set(x1, y1, z1, x2, y2, z2);
    }

    public Cuboidd Set(double x1, double y1, double z1, double x2, double y2, double z2)
    {
        X1 = x1;
        Y1 = y1;
        Z1 = z1;
        X2 = x2;
        Y2 = y2;
        Z2 = z2;
        return this;
    }

    public Cuboidd Set(Cuboidf box) => Set(box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2);

    public Cuboidd Translate(double x, double y, double z)
    {
        X1 += x;
        Y1 += y;
        Z1 += z;
        X2 += x;
        Y2 += y;
        Z2 += z;
        return this;
    }

    public override string ToString() => $"{X1}, {Y1}, {Z1} -> {X2}, {Y2}, {Z2}";
}

// 4x4 matrices as float[16] in column-major order (element [column * 4 + row]).
public static class Mat4f
{
    public static float[] Create()
    {
        float[] m = new float[16];
        m[0] = m[5] = m[10] = m[15] = 1f;
        return m;
    }

    // output = a * b; output may be a or b.
    public static float[] Mul(float[] output, float[] a, float[] b)
    {
        float[] r = new float[16];
        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                float sum = 0f;
                for (int k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
                r[col * 4 + row] = sum;
            }
        }
        Array.Copy(r, output, 16);
        return output;
    }

    public static float[] MulWithVec4(float[] matrix, float x, float y, float z, float w)
    {
        float[] v = { x, y, z, w };
        float[] r = new float[4];
        for (int row = 0; row < 4; row++)
        {
            r[row] = matrix[row] * v[0] + matrix[4 + row] * v[1] + matrix[8 + row] * v[2] + matrix[12 + row] * v[3];
        }
        return r;
    }

    public static float[] Translate(float[] output, float[] input, float x, float y, float z)
    {
        float[] t = Create();
        t[12] = x;
        t[13] = y;
        t[14] = z;
        return Mul(output, input, t);
    }

    public static float[] RotateX(float[] output, float[] input, float rad)
    {
        float[] r = Create();
        float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
        r[5] = c; r[6] = s; r[9] = -s; r[10] = c;
        return Mul(output, input, r);
    }

    public static float[] RotateY(float[] output, float[] input, float rad)
    {
        float[] r = Create();
        float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
        r[0] = c; r[2] = -s; r[8] = s; r[10] = c;
        return Mul(output, input, r);
    }

    public static float[] RotateZ(float[] output, float[] input, float rad)
    {
        float[] r = Create();
        float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
        r[0] = c; r[1] = s; r[4] = -s; r[5] = c;
        return Mul(output, input, r);
    }
}
