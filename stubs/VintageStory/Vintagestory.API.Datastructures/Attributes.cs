// Stand-in for the game's attribute trees of Vintagestory.API.Datastructures: typed attributes, TreeAttribute and SyncedTreeAttribute with modified listeners.
using System.Collections;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures;

public interface IAttribute
{
    object GetValue();
    IAttribute Clone();
}

public abstract class ScalarAttribute<T> : IAttribute
{
    public T value;

    public object GetValue() => value;
    public abstract IAttribute Clone();
    public override string ToString() => value?.ToString() ?? "";
}

public class IntAttribute : ScalarAttribute<int>
{
    public IntAttribute() { }
    public IntAttribute(int value) { this.value = value; }
    public override IAttribute Clone() => new IntAttribute(value);
}

public class LongAttribute : ScalarAttribute<long>
{
    public LongAttribute() { }
    public LongAttribute(long value) { this.value = value; }
    public override IAttribute Clone() => new LongAttribute(value);
}

public class FloatAttribute : ScalarAttribute<float>
{
    public FloatAttribute() { }
    public FloatAttribute(float value) { this.value = value; }
    public override IAttribute Clone() => new FloatAttribute(value);
}

public class DoubleAttribute : ScalarAttribute<double>
{
    public DoubleAttribute() { }
    public DoubleAttribute(double value) { this.value = value; }
    public override IAttribute Clone() => new DoubleAttribute(value);
}

public class BoolAttribute : ScalarAttribute<bool>
{
    public BoolAttribute() { }
    public BoolAttribute(bool value) { this.value = value; }
    public override IAttribute Clone() => new BoolAttribute(value);
}

public class StringAttribute : ScalarAttribute<string>
{
    public StringAttribute() { }
    public StringAttribute(string value) { this.value = value; }
    public override IAttribute Clone() => new StringAttribute(value);
}

public class ByteArrayAttribute : ScalarAttribute<byte[]>
{
    public ByteArrayAttribute() { }
    public ByteArrayAttribute(byte[] value) { this.value = value; }
    public override IAttribute Clone() => new ByteArrayAttribute((byte[])value?.Clone());
}

public class StringArrayAttribute : ScalarAttribute<string[]>
{
    public StringArrayAttribute() { }
    public StringArrayAttribute(string[] value) { this.value = value; }
    public override IAttribute Clone() => new StringArrayAttribute((string[])value?.Clone());
}

public class FloatArrayAttribute : ScalarAttribute<float[]>
{
    public FloatArrayAttribute() { }
    public FloatArrayAttribute(float[] value) { this.value = value; }
    public override IAttribute Clone() => new FloatArrayAttribute((float[])value?.Clone());
}

public class ItemstackAttribute : ScalarAttribute<ItemStack>
{
    public ItemstackAttribute() { }
    public ItemstackAttribute(ItemStack value) { this.value = value; }
    public override IAttribute Clone() => new ItemstackAttribute(value?.Clone());
}

public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
{
    IAttribute this[string key] { get; set; }
    int Count { get; }
    bool HasAttribute(string key);
    void RemoveAttribute(string key);
    new ITreeAttribute Clone();

    int GetInt(string key, int defaultValue = 0);
    long GetLong(string key, long defaultValue = 0);
    float GetFloat(string key, float defaultValue = 0);
    double GetDouble(string key, double defaultValue = 0);
    bool GetBool(string key, bool defaultValue = false);
    string GetString(string key, string defaultValue = null);
    byte[] GetBytes(string key, byte[] defaultValue = null);
    ItemStack GetItemstack(string key, ItemStack defaultValue = null);
    ITreeAttribute GetTreeAttribute(string key);
    ITreeAttribute GetOrAddTreeAttribute(string key);

    void SetInt(string key, int value);
    void SetLong(string key, long value);
    void SetFloat(string key, float value);
    void SetDouble(string key, double value);
    void SetBool(string key, bool value);
    void SetString(string key, string value);
    void SetBytes(string key, byte[] value);
    void SetItemstack(string key, ItemStack itemstack);
}

public class TreeAttribute : ITreeAttribute
{
    public Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();

    public virtual IAttribute this[string key]
    {
        get => key != null && attributes.TryGetValue(key, out IAttribute value) ? value : null;
        set => Put(key, value);
    }

    public int Count => attributes.Count;

    // Every change of a value passes here, so a synced tree can tell its listeners.
    protected virtual void Put(string key, IAttribute value)
    {
        attributes[key] = value;
    }

    public bool HasAttribute(string key) => key != null && attributes.ContainsKey(key);

    public virtual void RemoveAttribute(string key)
    {
        attributes.Remove(key);
    }

    public object GetValue() => this;

    IAttribute IAttribute.Clone() => Clone();

    public ITreeAttribute Clone()
    {
        TreeAttribute copy = new TreeAttribute();
        foreach (KeyValuePair<string, IAttribute> pair in attributes)
        {
            copy.attributes[pair.Key] = pair.Value?.Clone();
        }
        return copy;
    }

    private static bool TryNumber(IAttribute attribute, out double number)
    {
        switch (attribute)
        {
            case IntAttribute a: number = a.value; return true;
            case LongAttribute a: number = a.value; return true;
            case FloatAttribute a: number = a.value; return true;
            case DoubleAttribute a: number = a.value; return true;
            default: number = 0; return false;
        }
    }

    public int GetInt(string key, int defaultValue = 0) => TryNumber(this[key], out double n) ? (int)n : defaultValue;
    public long GetLong(string key, long defaultValue = 0) => TryNumber(this[key], out double n) ? (long)n : defaultValue;
    public float GetFloat(string key, float defaultValue = 0) => TryNumber(this[key], out double n) ? (float)n : defaultValue;
    public double GetDouble(string key, double defaultValue = 0) => TryNumber(this[key], out double n) ? n : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => this[key] is BoolAttribute a ? a.value : defaultValue;
    public string GetString(string key, string defaultValue = null) => this[key] is StringAttribute a && a.value != null ? a.value : defaultValue;
    public byte[] GetBytes(string key, byte[] defaultValue = null) => this[key] is ByteArrayAttribute a ? a.value : defaultValue;
    public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => this[key] is ItemstackAttribute a ? a.value : defaultValue;
    public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

    public ITreeAttribute GetOrAddTreeAttribute(string key)
    {
        if (this[key] is ITreeAttribute tree) return tree;
        TreeAttribute added = new TreeAttribute();
        Put(key, added);
        return added;
    }

    public void SetInt(string key, int value) => Put(key, new IntAttribute(value));
    public void SetLong(string key, long value) => Put(key, new LongAttribute(value));
    public void SetFloat(string key, float value) => Put(key, new FloatAttribute(value));
    public void SetDouble(string key, double value) => Put(key, new DoubleAttribute(value));
    public void SetBool(string key, bool value) => Put(key, new BoolAttribute(value));
    public void SetString(string key, string value) => Put(key, new StringAttribute(value));
    public void SetBytes(string key, byte[] value) => Put(key, new ByteArrayAttribute(value));
    public void SetItemstack(string key, ItemStack itemstack) => Put(key, new ItemstackAttribute(itemstack));

    public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// A tree whose changes are reported: listeners registered for a key run when that key is set, removed or marked dirty.
public class SyncedTreeAttribute : TreeAttribute
{
    private readonly Dictionary<string, List<Action>> modifiedListeners = new Dictionary<string, List<Action>>();

    public void RegisterModifiedListener(string path, Action listener)
    {
        if (!modifiedListeners.TryGetValue(path, out List<Action> listeners))
        {
            modifiedListeners[path] = listeners = new List<Action>();
        }
        listeners.Add(listener);
    }

    /// <summary>
    /// Only runs this path's listeners here; the game's synced tree also records the path as dirty
    /// so the change is sent to clients.
    /// </summary>
    public void MarkPathDirty(string path)
    {
        if (path == null || !modifiedListeners.TryGetValue(path, out List<Action> listeners)) return;
        foreach (Action listener in listeners.ToArray()) listener();
    }

    protected override void Put(string key, IAttribute value)
    {
        base.Put(key, value);
        MarkPathDirty(key);
    }

    public override void RemoveAttribute(string key)
    {
        bool had = HasAttribute(key);
        base.RemoveAttribute(key);
        if (had) MarkPathDirty(key);
    }
}
