namespace Sofa.Util.Assoc;

public class FileExtension(string extension)
{
    /// <summary>
    /// Extension of the empty instance is the empty string.
    /// </summary>
    public static readonly FileExtension Empty = new FileExtensionEmpty();

    /// <summary>
    /// Adds a leading dot when missing, so "txt" and ".txt" give the same value; an empty string
    /// stays empty.
    /// </summary>
    public string Extension { get; } = extension.Length == 0 || extension.StartsWith('.') ? extension : "."+extension;
    public override string ToString() => Extension;
}

public class FileExtensionEmpty() : FileExtension("");
