// Stands in for Melanchall.DryWetMidi.Common (SevenBitNumber, FourBitNumber) of the DryWetMIDI
// package, which no registry here serves. Only what Boucle en Scène calls.
namespace Melanchall.DryWetMidi.Common;

/// <summary>A MIDI data value, 0-127. Casting a larger value throws.</summary>
public readonly struct SevenBitNumber : IEquatable<SevenBitNumber>
{
    readonly byte _value;

    public SevenBitNumber(byte value)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, (byte)127);
        _value = value;
    }

    public static implicit operator byte(SevenBitNumber number) => number._value;
    public static explicit operator SevenBitNumber(byte number) => new(number);

    public bool Equals(SevenBitNumber other) => _value == other._value;
    public override bool Equals(object? obj) => obj is SevenBitNumber other && Equals(other);
    public override int GetHashCode() => _value;
    public override string ToString() => _value.ToString();
}

/// <summary>A MIDI channel, 0-15 (zero-based). Casting a larger value throws.</summary>
public readonly struct FourBitNumber : IEquatable<FourBitNumber>
{
    readonly byte _value;

    public FourBitNumber(byte value)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, (byte)15);
        _value = value;
    }

    public static implicit operator byte(FourBitNumber number) => number._value;
    public static explicit operator FourBitNumber(byte number) => new(number);

    public bool Equals(FourBitNumber other) => _value == other._value;
    public override bool Equals(object? obj) => obj is FourBitNumber other && Equals(other);
    public override int GetHashCode() => _value;
    public override string ToString() => _value.ToString();
}
