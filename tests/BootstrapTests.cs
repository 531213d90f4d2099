using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class BootstrapTests {
    [Fact]
    public async Task InstallKeepsReadyFilesAndRefusesNotReadyOrCancelledReleases() {
        string target = NewFolder();
        File.WriteAllText(Path.Combine(target, "a.txt"), "abc");
        var file = new ReleaseFile { path = "a.txt", url = "http://127.0.0.1:1/", size = 3, sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad" };
        var manifest = new ReleaseManifest { ready = true, files = new List<ReleaseFile> { file } };
        await UpdateEngine.Install(manifest, target, null, s => { }, CancellationToken.None);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(target, "a.txt")));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateEngine.Install(manifest, target, null, s => { }, new CancellationToken(true)));
        
        manifest.ready = false;
        manifest.message = "closed";
        target += "/untouched";
        Assert.Equal("closed", (await Assert.ThrowsAsync<Exception>(() => UpdateEngine.Install(manifest, target, null, s => { }, CancellationToken.None))).Message);
        Assert.False(Directory.Exists(target));
    }
    
    static string NewFolder() {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
