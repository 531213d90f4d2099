// Stand-in for the update server: serves a folder's files and, at /api/launcher, its manifest
// on 127.0.0.1. Arguments: the folder and a port.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public class UpdateServer {
    public static void Main(string[] args) {
        string folder = Path.GetFullPath(args[0]).TrimEnd('/'), prefix = "http://127.0.0.1:" + args[1] + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string request = Uri.UnescapeDataString(context.Request.Url.AbsolutePath), local = folder + request;
            byte[] body = new byte[0];
            if (request == "/api/launcher") {
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file => new {
                    path = file.Substring(folder.Length + 1), url = prefix + file.Substring(folder.Length + 1), size = new FileInfo(file).Length,
                    sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "")
                });
                body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { id = "launcher", version = Path.GetFileName(folder), ready = true, files }));
            } else if (File.Exists(local)) {
                body = File.ReadAllBytes(local);
            } else {
                context.Response.StatusCode = 404;
            }
            context.Response.Close(body, false);
        }
    }
}
