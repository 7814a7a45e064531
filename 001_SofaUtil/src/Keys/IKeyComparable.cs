namespace Sofa.Util.Keys;

/// <summary>
/// Represent an instance that can be compared using its associated <see cref="Key"/>
/// </summary>
public interface IKeyComparable : IComparable
{
    /// <summary>
    /// Gets the comparison key.
    /// </summary>
    /// <returns>An instance of <see cref="Key"/> that can be compared using its <see cref="Key.Compare"/> method.</returns>
    Key GetKey();
}
