// Stand-in for the game's Cairo drawing library: image surfaces, drawing contexts and font weights.
namespace Cairo;

public enum Format { Argb32, Rgb24, A8, A1 }

public enum FontWeight { Normal, Bold }

public class Surface : IDisposable
{
    public bool Disposed;

    public virtual void Dispose() => Disposed = true;
}

public class ImageSurface : Surface
{
    public Format Format;
    public int Width;
    public int Height;
    public byte[] Data;

    public ImageSurface(Format format, int width, int height)
    {
        Format = format;
        Width = width;
        Height = height;
        Data = new byte[width * height * 4];
    }
}

public class Context : IDisposable
{
    public Surface Target;
    public double R, G, B, A;
    public bool Disposed;

    public Context(Surface surface)
    {
        Target = surface;
    }

    public void SetSourceRGBA(double r, double g, double b, double a)
    {
        R = r; G = g; B = b; A = a;
    }

    // Fills the whole target with the source colour (premultiplied BGRA bytes, as Cairo's Argb32 stores them).
    public void Paint()
    {
        if (Target is not ImageSurface img) return;
        byte a = (byte)Math.Round(Math.Clamp(A, 0, 1) * 255);
        byte r = (byte)Math.Round(Math.Clamp(R * A, 0, 1) * 255);
        byte g = (byte)Math.Round(Math.Clamp(G * A, 0, 1) * 255);
        byte b = (byte)Math.Round(Math.Clamp(B * A, 0, 1) * 255);
        for (int i = 0; i + 3 < img.Data.Length; i += 4)
        {
            img.Data[i] = b; img.Data[i + 1] = g; img.Data[i + 2] = r; img.Data[i + 3] = a;
        }
    }

    public void Dispose() => Disposed = true;
}
