namespace Sofa.Util.Assoc;

public class FileExtension(string extension)
{
    /// <summary>
    /// Extension of the empty instance is "." since the constructor adds the dot.
    /// </summary>
    public static readonly FileExtension Empty = new FileExtensionEmpty();

    /// <summary>
    /// Adds a leading dot when missing, so "txt" and ".txt" give the same value.
    /// </summary>
    public string Extension { get; } = extension.StartsWith('.') ? extension : "."+extension;
    public override string ToString() => Extension;
}

public class FileExtensionEmpty() : FileExtension("");
