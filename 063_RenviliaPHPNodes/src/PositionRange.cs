using System.Diagnostics;
using Renvilia.PHP.Errors;

namespace Renvilia.PHP.Nodes;

/// <summary>
/// Declares range of code in <see cref="SourceUnit"/>.
/// </summary>
[DebuggerStepThrough()]
public readonly struct PositionRange
{
    /// <summary>
    /// Range start.
    /// </summary>
    public readonly ShortPosition Start;

    /// <summary>
    /// Range end.
    /// </summary>
    public readonly ShortPosition End;

    /// <summary>
    /// Gets value indicating the range has valid positions.
    /// </summary>
    public bool IsValid => Start.IsValid && End.IsValid;

    /// <summary>
    /// Gets invalid position range.
    /// </summary>
    public static PositionRange Invalid => new PositionRange(ShortPosition.Invalid, ShortPosition.Invalid);

    /// <summary>
    /// Initializes a new instance of <see cref="PositionRange"/> struct
    /// </summary>
    public PositionRange(ShortPosition start, ShortPosition end)
    {
        // Start and End are stored as given, with no check that End follows Start or that either
        // position is valid.
        this.Start = start;
        this.End = end;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="PositionRange"/> struct with given <paramref name="length"/>.
    /// </summary>
    /// <remarks>
    /// The <see cref="Start"/> and <see cref="End"/> Lines are the same.
    /// </remarks>
    public PositionRange(ShortPosition start, int length)
        : this(start, new ShortPosition(start.Line, start.Column + length))
    {
        // The chained constructor has already built End by this point, and a negative length then
        // throws. For example, column 4 with length 3 gives an end at column 7 on the same line.
        if (length < 0) throw new System.ArgumentOutOfRangeException("length");
    }
}
