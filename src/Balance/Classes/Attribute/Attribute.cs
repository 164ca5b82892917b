/*
 * Base for keyed numeric values: each subclass fixes a Key and a display format, while equality
 * and hashing combine Value and Key, so equal pairs hash alike.
 */
using System;

namespace IxdeTo.Balance.Classes.Attribute;

public abstract class Attribute(double value) : IEquatable<Attribute>
{
    public double Value { get; } = value;

    public abstract string Key { get; }

    public bool Equals(Attribute? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Value.Equals(other.Value) && Key == other.Key;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact-type check applies only here; the typed Equals compares just Value and Key.
        if (obj.GetType() != GetType()) return false;
        return Equals((Attribute)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Value, Key);
    }

    public abstract string DisplayValue();
}
