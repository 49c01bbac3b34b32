/*
 * Tests MihomoDelay.RequireShadowTlsCoreAsync against a shell script that stands in for the core
 * and answers "-v" with a version line and a tag line. A tag that meets the minimum yields its
 * node-ca version. An older tag, a missing tag or a missing file throws
 * "AnyTLSShadowTLSUnavailable". Each test instance gets its own temporary directory, which is
 * deleted recursively on disposal.
 */
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// The core's capabilities as the core itself prints them for "-v" (a script stands in for it).
/// </summary>
public sealed class ServiceMihomoDelayTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("torvero-core-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task CoreWithTheTagsGivesItsNodeCAVersion()
    {
        var core = Core("Use tags: with_gvisor,anytls-shadowtls,node-ca-v2");

        Assert.Equal(2, await MihomoDelay.RequireShadowTlsCoreAsync(core, CancellationToken.None, 1));
    }

    [Theory]
    [InlineData("Use tags: with_gvisor,anytls-shadowtls,node-ca-v1", 2)]
    [InlineData("Use tags: with_gvisor", 0)]
    [InlineData(null, 0)]
    public async Task MissingOrOlderCoreIsUnavailable(string? tags, int minimumVersion)
    {
        // A null tag points at a file that is never written, which covers the missing-executable
        // case.
        var core = tags is null ? Path.Combine(directory, "missing.exe") : Core(tags);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MihomoDelay.RequireShadowTlsCoreAsync(core, CancellationToken.None, minimumVersion));

        Assert.Equal("AnyTLSShadowTLSUnavailable", error.Message);
    }

    private string Core(string tags)
    {
        var path = Path.Combine(directory, "mihomo-anytls.exe");
        // The script exits with 2 for any argument but "-v", so only a version probe gets output.
        File.WriteAllText(path, $"#!/bin/sh\n[ \"$1\" = -v ] || exit 2\necho 'Mihomo Meta v1.19.2 linux amd64'\necho '{tags}'\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
