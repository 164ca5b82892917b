// Stand-in for the game's lenient read-mostly dictionary (a collectible's variant groups): a missing key reads as null.
using System.Collections;

namespace Vintagestory.API.Datastructures;

public class LenientDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
{
    private readonly List<TKey> order = new List<TKey>();
    private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

    public LenientDictionary() { }

    public LenientDictionary(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
    {
        foreach (KeyValuePair<TKey, TValue> pair in pairs) this[pair.Key] = pair.Value;
    }

    public TValue this[TKey key]
    {
        get => key != null && values.TryGetValue(key, out TValue value) ? value : default;
        set
        {
            if (!values.ContainsKey(key)) order.Add(key);
            values[key] = value;
        }
    }

    public int Count => order.Count;
    public IEnumerable<TKey> Keys => order;
    public IEnumerable<TValue> Values => order.Select(key => values[key]);
    public bool ContainsKey(TKey key) => key != null && values.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value)
    {
        if (key != null) return values.TryGetValue(key, out value);
        value = default;
        return false;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        foreach (TKey key in order) yield return new KeyValuePair<TKey, TValue>(key, values[key]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
