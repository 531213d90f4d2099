/*
 * Downloads a release manifest, installs the launcher from it and starts the installed client. Run
 * is the central step: it fetches the JSON manifest over HTTP, then hands it and a target
 * directory to UpdateEngine.Install, which reports progress through a callback that writes to the
 * status label. When that finishes, the client executable is started and the window closes. The
 * busy flag and a shared CancellationTokenSource coordinate repeated attempts and closing the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class ReleaseFile { public string path, url, sha256; public long size; }
/// <summary>
/// JavaScriptSerializer fills these public fields by matching JSON property names.
/// </summary>
public class ReleaseManifest {
    public string id, version, message; public bool ready; public List<ReleaseFile> files; public List<string> classpath; public string mainClass;
}

class Bootstrap : Form {
    /// <summary>
    /// busy blocks a second Run while one is in progress. stop is cancelled when the form closes
    /// and is passed to every awaited call.
    /// </summary>
    private Label status; private Button retry; private CancellationTokenSource stop; private bool busy;
    
    [STAThread]
    static void Main() {
        // TLS 1.2 is set before any HttpClient is created, so the manifest request negotiates it.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Bootstrap());
    }
    
    public Bootstrap() {
        stop = new CancellationTokenSource();
        Text = "EvraRo · Загрузка лаунчера";
        ClientSize = new Size(560, 240);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 16, 14);
        ForeColor = Color.White;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        
        Controls.Add(new Label {
            Text = "EVRARO", Left = 28, Top = 25, Width = 480, Height = 48,
            Font = new Font("Segoe UI", 25, FontStyle.Bold),
            ForeColor = Color.FromArgb(181, 237, 100)
        });
        
        status = new Label { Text = "Подключаемся к серверу…", Left = 30, Top = 90, Width = 500, Height = 70, Font = new Font("Segoe UI", 11) };
        Controls.Add(status);
        
        retry = new Button { Text = "Повторить", Left = 30, Top = 180, Width = 160, Height = 34, Visible = false };
        retry.Click += async (s, e) => {
            await Run();
        };
        Controls.Add(retry);
        
        Shown += async (s, e) => {
            await Run();
        };
        
        // Cancelling here aborts any pending download or install.
        FormClosing += (s, e) => stop.Cancel();
    }
    
    private async Task Run() {
        if (busy) return;
        busy = true;
        retry.Visible = false;
        
        try {
            ReleaseManifest manifest;
            // With redirects disabled, a 3xx reply fails EnsureSuccessStatusCode. A 30-second
            // timeout surfaces as a cancellation while stop is not cancelled, so it reaches the
            // general catch and shows Retry.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) }) {
                
                // Setting the UPDATES_URL environment variable overrides the built-in endpoint.
                HttpResponseMessage response = await http.GetAsync(Environment.GetEnvironmentVariable("UPDATES_URL") ?? "https://updates.example/api/launcher", stop.Token);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();
                manifest = new JavaScriptSerializer().Deserialize<ReleaseManifest>(json);
            }
                
            string localTarget = UpdateEngine.ReleaseDirectory("launcher", manifest);
            await UpdateEngine.Install(manifest, localTarget, null, (msg) => status.Text = msg, stop.Token);
            
            // Stops the launch if the window was closed while Install was running.
            stop.Token.ThrowIfCancellationRequested();
            
            string clientPath = Path.Combine(localTarget, "EvraRo-Client.exe");
            if (!File.Exists(clientPath)) throw new Exception("Файл лаунчера отсутствует.");
            
            ProcessStartInfo psi = new ProcessStartInfo(clientPath);
            psi.WorkingDirectory = localTarget;
            psi.UseShellExecute = false;
            Process.Start(psi);
            Close();
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
        } catch (Exception) {
            // After the form is disposed, its controls must not be touched.
            if (!IsDisposed) {
                status.Text = "Не удалось загрузить лаунчер. Проверь интернет и повтори попытку. Готовые файлы сохранятся.";
                retry.Visible = true;
            }
        } finally {
            // Resetting busy in finally lets Retry work after either success or failure.
            busy = false;
        }
    }
}
