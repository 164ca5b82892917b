// Stand-in for the game's collectible properties of Vintagestory.API.Common: JSON attributes, nutrition, transitions, processing, shapes and colour maps.
using Newtonsoft.Json.Linq;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

// A read view of a JSON value; a missing key reads as a JsonObject that does not exist.
public class JsonObject
{
    public JToken Token { get; }

    public JsonObject(JToken token)
    {
        Token = token;
    }

    public JsonObject this[string key]
    {
        get => new JsonObject(Token is JObject obj ? obj.GetValue(key, StringComparison.OrdinalIgnoreCase) : null);
    }

    public bool Exists => Token != null && Token.Type != JTokenType.Null && Token.Type != JTokenType.Undefined;

    public string AsString(string defaultValue = null)
    {
        if (!Exists) return defaultValue;
        return Token is JValue value ? value.Value?.ToString() ?? defaultValue : Token.ToString();
    }

    public bool AsBool(bool defaultValue = false) => Convert(defaultValue);
    public int AsInt(int defaultValue = 0) => Convert(defaultValue);
    public float AsFloat(float defaultValue = 0f) => Convert(defaultValue);

    public T AsObject<T>(T defaultValue = default) => Exists ? Token.ToObject<T>() : defaultValue;

    private T Convert<T>(T defaultValue)
    {
        if (!Exists) return defaultValue;
        try { return Token.ToObject<T>(); }
        catch (Exception) { return defaultValue; }
    }

    public override string ToString() => Token?.ToString() ?? "";
}

public enum EnumFoodCategory
{
    NoNutrition = -1,
    Fruit,
    Vegetable,
    Protein,
    Grain,
    Dairy,
    Unknown
}

public class FoodNutritionProperties
{
    public EnumFoodCategory FoodCategory;
    public float Satiety;
    public float Health;
    public JsonItemStack EatenStack;
}

public enum EnumTransitionType
{
    Perish,
    Dry,
    Burn,
    Cure,
    Convert,
    Ripen,
    Melt,
    Harden
}

public class TransitionableProperties
{
    public EnumTransitionType Type;
    public JsonItemStack TransitionedStack;
}

public class TransitionState
{
    public TransitionableProperties Props;
    public float TransitionLevel;
}

public class CombustibleProperties
{
    public int BurnTemperature;
    public int MeltingPoint;
    public JsonItemStack SmeltedStack;
}

public class GrindingProperties
{
    public JsonItemStack GroundStack;
}

public class CrushingProperties
{
    public JsonItemStack CrushedStack;
    public int HardnessTier = 1;
}

public class Shape
{
    public ShapeElement[] Elements;

    // The shape file at that location, or null when there is none.
    public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
    {
        return api?.Assets?.TryGet(shapePath)?.ToObject<Shape>();
    }

    public ShapeElement GetElementByName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
    {
        return Find(Elements, name, stringComparison);
    }

    private static ShapeElement Find(ShapeElement[] elements, string name, StringComparison stringComparison)
    {
        if (elements == null) return null;
        foreach (ShapeElement element in elements)
        {
            if (string.Equals(element.Name, name, stringComparison)) return element;
            ShapeElement found = Find(element.Children, name, stringComparison);
            if (found != null) return found;
        }
        return null;
    }

    public Shape Clone() => new Shape { Elements = Elements?.Select(element => element.Clone()).ToArray() };
}

public class ShapeElement
{
    public string Name;
    public double[] From = new double[3];
    public double[] To = new double[3];
    public double[] RotationOrigin;
    public double RotationX;
    public double RotationY;
    public double RotationZ;
    public Dictionary<string, ShapeElementFace> Faces;
    public ShapeElementFace[] FacesResolved;
    public ShapeElement[] Children;

    // Maps this element's own coordinates (in 1/16 units like From) into its parent's, in block units:
    // rotated about RotationOrigin, then moved by From.
    public float[] GetLocalTransformMatrix(int animVersion, float[] output = null)
    {
        // This stub ignores animVersion and applies no element scale, unlike the game's
        // ShapeElement, which also scales and orders its steps by animVersion.
        float[] matrix = Mat4f.Create();
        double[] origin = RotationOrigin ?? new double[3];
        Mat4f.Translate(matrix, matrix, (float)origin[0] / 16f, (float)origin[1] / 16f, (float)origin[2] / 16f);
        Mat4f.RotateX(matrix, matrix, (float)RotationX * GameMath.DEG2RAD);
        Mat4f.RotateY(matrix, matrix, (float)RotationY * GameMath.DEG2RAD);
        Mat4f.RotateZ(matrix, matrix, (float)RotationZ * GameMath.DEG2RAD);
        Mat4f.Translate(matrix, matrix, (float)(From[0] - origin[0]) / 16f, (float)(From[1] - origin[1]) / 16f, (float)(From[2] - origin[2]) / 16f);
        if (output == null) return matrix;
        Array.Copy(matrix, output, 16);
        return output;
    }

    public ShapeElement Clone()
    {
        return new ShapeElement
        {
            Name = Name,
            From = (double[])From?.Clone(),
            To = (double[])To?.Clone(),
            RotationOrigin = (double[])RotationOrigin?.Clone(),
            RotationX = RotationX,
            RotationY = RotationY,
            RotationZ = RotationZ,
            Faces = Faces == null ? null : new Dictionary<string, ShapeElementFace>(Faces),
            FacesResolved = (ShapeElementFace[])FacesResolved?.Clone(),
            Children = Children?.Select(child => child.Clone()).ToArray(),
        };
    }
}

public class ShapeElementFace
{
    public string Texture;
    public float[] Uv;
}

public class ColorMap
{
    public string Code;
    public int RectIndex;
}

public class ColorMapData
{
    public int Value;
}
