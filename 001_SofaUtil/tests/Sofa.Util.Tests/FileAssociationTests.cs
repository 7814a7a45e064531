/*
 * Checks the parts of the file-association API that need no registry writes: how an extension is
 * normalized, the two argument checks of Set, and the UWP test on a ProgId.
 */
using Sofa.Util.Assoc;

namespace Sofa.Util.Tests;

#pragma warning disable CA1416 // Both checks of Set run before any registry access, so they run here.
public class FileAssociationTests
{
    [Fact]
    public void ExtensionWithOrWithoutDotAgreesAndEmptyStaysEmpty()
    {
        Assert.Equal(".txt", new FileExtension("txt").Extension);
        Assert.Equal(".txt", new FileExtension(".txt").Extension);
        Assert.Equal("", FileExtension.Empty.Extension);
    }

    [Fact]
    public void SetRejectsEmptyExtensionAndMissingExecutable()
    {
        // The test assembly's own file is an executable that surely exists, while a fresh GUID
        // name in the temp folder surely does not.
        var executable = new FileInfo(typeof(FileAssociationTests).Assembly.Location);
        var missing = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe"));

        Assert.Equal("extension", Assert.Throws<ArgumentException>(() => FileAssociation.Set(FileExtension.Empty, executable)).ParamName);
        Assert.Equal("executableFile", Assert.Throws<ArgumentException>(() => FileAssociation.Set(new FileExtension("gpx"), missing)).ParamName);
    }

    [Theory]
    [InlineData("appxFoo", true)]
    [InlineData("TrackBoy-1a2b3c4d5e6f.gpx", false)]
    [InlineData(null, false)]
    public void IsUwpWhenProgIdStartsWithAppX(string? progId, bool isUwp)
    {
        // "appxFoo" passing shows the prefix is matched regardless of case, and a null ProgId
        // counts as not UWP.
        Assert.Equal(isUwp, new FileAssociationInfo { ProgId = progId }.IsUwp);
    }
}
