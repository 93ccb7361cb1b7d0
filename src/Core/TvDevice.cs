/*
 * An immutable record for a discovered TV, compared by value across all four fields.
 */
namespace PC2TV.Core;

/// <param name="Port">The control port the TV listens on.</param>
public sealed record TvDevice(string Id, string Name, string Address, int Port)
{
    /// <summary>
    /// Shown in lists as the name with the address in brackets.
    /// </summary>
    public override string ToString() => $"{Name} ({Address})";
}
