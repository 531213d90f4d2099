/*
 * Brings a target folder in line with a release manifest. Each listed file that is missing, or
 * whose size or SHA-256 differs, is downloaded into a ".part" file beside it and checked; only
 * then is it moved over the old copy. Matches both skips files already in place and verifies each
 * download. ReleaseDirectory gives the per-release folder under the user's application data.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public static class UpdateEngine {
    public static string ReleaseDirectory(string name, ReleaseManifest manifest) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvraRo", name, manifest.version);
    }
    
    public static async Task Install(ReleaseManifest manifest, string target, Action<int> progress, Action<string> status, CancellationToken token) {
        // A release not marked ready fails with its own message before any folder or file is
        // written.
        if (!manifest.ready) throw new Exception(manifest.message);
        using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) }) {
            for (int i = 0; i < manifest.files.Count; i++) {
                token.ThrowIfCancellationRequested();
                ReleaseFile file = manifest.files[i];
                status("Файл " + (i + 1) + " из " + manifest.files.Count + ": " + file.path);
                // Progress is reported before each file, so three files give 0, 33 and 66, and 100
                // comes only after the loop.
                progress?.Invoke(i * 100 / manifest.files.Count);
                string local = Path.Combine(target, file.path), temp = local + ".part";
                if (Matches(local, file)) continue;
                
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                HttpResponseMessage response = await http.GetAsync(file.url, token);
                File.WriteAllBytes(temp, await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync());
                // A download that fails its check is deleted and stops the whole install, while
                // files already installed earlier in the loop stay.
                if (!Matches(temp, file)) {
                    File.Delete(temp);
                    throw new Exception("Файл повреждён: " + file.path);
                }
                File.Delete(local);
                File.Move(temp, local);
            }
        }
        progress?.Invoke(100);
    }
    
    private static bool Matches(string path, ReleaseFile file) {
        // Size is compared first so a wrong-sized file is never hashed, and the hex digest is
        // compared ignoring case.
        if (!File.Exists(path) || new FileInfo(path).Length != file.size) return false;
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").Equals(file.sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
