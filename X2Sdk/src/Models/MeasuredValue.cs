/*
 * Represents a reading as an optional decimal with an optional digit count and a required unit,
 * where the unit-only constructor yields an empty reading. Equals treats two empty readings as
 * equal and also compares digits and unit.
 */
using System;

namespace X2Sdk.Models;

public class MeasuredValue
{
    public decimal? Value { get; private set; }
    public uint? Digits { get; private set; }
    public string Unit { get; private set; }
    public bool HasValue => Value.HasValue;

    internal MeasuredValue(string unit)
    {
        if (unit == null) throw new ArgumentNullException(nameof(unit));
        Unit = unit;
    }

    internal MeasuredValue(decimal value, uint? digits, string unit) : this(unit)
    {
        Value = value;
        Digits = digits;
    }

    public override bool Equals(object obj)
    {
        if (obj is not MeasuredValue other)
            return false;

        bool HasValue = other.Value.HasValue ? other.Value.Equals(Value) : !Value.HasValue;
        var result2 = other.Digits == Digits;
        var result3 = other.Unit == Unit;

        return HasValue && result2 && result3;
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }

    public override string ToString()
    {
        // An empty reading prints as three dashes, e.g. "--- V" for unit V; otherwise it prints
        // the value followed by the unit, as in "1.5 V".
        return $"{(HasValue ? Value.ToString() : "---")} {Unit}";
    }
}
