using GreenPDF.Services;

namespace GreenPDF.Tests;

public class UpdateServiceTests
{
    [Fact]
    public void IsNewer_ComparesVersionNumbersWithAnOptionalVPrefixAndThePrereleaseRule()
    {
        Assert.True(UpdateService.IsNewer("v1.2.0", "1.1.9"));
        Assert.False(UpdateService.IsNewer("1.2.0", "V1.2.0"));
        Assert.False(UpdateService.IsNewer("1.1.10", "1.2"));
        // A stable release is newer than its own prerelease, never the other way round.
        Assert.True(UpdateService.IsNewer("1.2.0", "1.2.0-beta1"));
        Assert.False(UpdateService.IsNewer("1.2.0-beta1", "1.2.0"));
        Assert.False(UpdateService.IsNewer("1.2.0-rc1", "1.2.0-beta1"));
    }

    [Fact]
    public void IsNewer_NoSavedLatestVersionIsNoUpdate()
    {
        // InitUpdateBadge asks with "" when no check has stored a version yet.
        Assert.False(UpdateService.IsNewer("", "1.0.0"));
        // A version that doesn't parse counts as newer only when it differs.
        Assert.True(UpdateService.IsNewer("next", "1.0.0"));
        Assert.False(UpdateService.IsNewer("next", "next"));
    }
}
