/*
 * An immutable description of one file-type association: its extension, executable, ProgId,
 * friendly name and read-only flag, with IsUwp worked out from the ProgId.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Sofa.Util.Assoc;
public record FileAssociationInfo
{
    public FileAssociationInfo()
    {
        Extension = FileExtension.Empty;
        IsReadOnly = false;
    }

    public FileExtension Extension { get; init; }
    public FileInfo? ExecutableFile { get; init; }
    public string? ProgId { get; init; }
    public string? FriendlyName { get; init; }
    public bool IsUwp
    {
        get
        {
            if (ProgId == null)
            {
                return false;
            }

            // A ProgId of "appx123" or "AppX123" gives true, since the case-insensitive prefix
            // check ignores case.
            return ProgId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase);
        }
    }
    public bool IsReadOnly { get; init; }
}
