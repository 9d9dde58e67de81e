using System;

namespace Renvilia.IntelliPhp.DeepRerank;

/// <summary>
/// Gives the model token of a candidate; <paramref name="buffer"/> is scratch space the token may be written into.
/// </summary>
public delegate ReadOnlySpan<char> MemberToToken<T>(Span<char> buffer, T member);
