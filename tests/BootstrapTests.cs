/*
 * Runs the starter end to end against the stub server and checks the cases where Install refuses
 * to proceed. The first test serves a folder holding the client and a data file. It starts
 * Bootstrap.exe under mono with the update URL and config home in the environment, and expects the
 * release installed and the client started. Both tests then call Install directly to check that
 * bad hashes, cancellation and unready manifests stop it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

public class BootstrapTests {
    [Fact]
    public async Task StarterInstallsTheReleaseStartsTheClientAndCloses() {
        string served = NewFolder(), config = NewFolder();
        File.Copy("EvraRo-Client.exe", served + "/EvraRo-Client.exe");
        Directory.CreateDirectory(served + "/data");
        File.WriteAllText(served + "/data/notes.txt", "served bytes");
        // Binding to port 0 lets the system pick a free port, which is then released so the server
        // thread can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        new Thread(() => UpdateServer.Main(new[] { served, port })) { IsBackground = true }.Start();
        string url = "http://127.0.0.1:" + port + "/api/launcher";
        
        var start = new ProcessStartInfo("mono", "Bootstrap.exe") { UseShellExecute = false };
        start.EnvironmentVariables["UPDATES_URL"] = url;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
        Assert.True(Process.Start(start).WaitForExit(60000));
        // The stub server reports the served folder's name as the version, so the release lands
        // under that name.
        string release = config + "/EvraRo/launcher/" + Path.GetFileName(served);
        Assert.Equal("served bytes", File.ReadAllText(release + "/data/notes.txt"));
        // The client may write it after the starter has closed.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(release + "/started"), 5000));
        
        ReleaseManifest manifest = new JavaScriptSerializer().Deserialize<ReleaseManifest>(await new HttpClient().GetStringAsync(url));
        manifest.files.ForEach(file => file.sha256 = new string('0', 64));
        string target = NewFolder();
        await Assert.ThrowsAsync<Exception>(() => UpdateEngine.Install(manifest, target, null, s => { }, CancellationToken.None));
        // Only files are counted, since the data folder may be created before the failed download
        // is deleted.
        Assert.Empty(Directory.GetFiles(target, "*", SearchOption.AllDirectories));
    }
    
    [Fact]
    public async Task InstallKeepsReadyFilesAndRefusesNotReadyOrCancelledReleases() {
        string target = NewFolder();
        File.WriteAllText(Path.Combine(target, "a.txt"), "abc");
        var file = new ReleaseFile { path = "a.txt", url = "http://127.0.0.1:1/", size = 3, sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad" };
        var manifest = new ReleaseManifest { ready = true, files = new List<ReleaseFile> { file } };
        // The existing file already matches its entry, so no request is made; the URL on port 1
        // would fail if a download were attempted.
        await UpdateEngine.Install(manifest, target, null, s => { }, CancellationToken.None);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(target, "a.txt")));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateEngine.Install(manifest, target, null, s => { }, new CancellationToken(true)));
        
        manifest.ready = false;
        manifest.message = "closed";
        // A folder that does not exist shows that a refused release creates nothing.
        target += "/untouched";
        Assert.Equal("closed", (await Assert.ThrowsAsync<Exception>(() => UpdateEngine.Install(manifest, target, null, s => { }, CancellationToken.None))).Message);
        Assert.False(Directory.Exists(target));
    }
    
    static string NewFolder() {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
