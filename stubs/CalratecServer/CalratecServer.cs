// Stand-in for the Calratec server, so that Calratec can upload, share, list and pair on this
// machine. It serves what src/CalratecTray.cs calls, keeping everything in memory.
// Usage: mono CalratecServer.exe PORT ACCESS-KEY [ACCESS-KEY ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public static class CalratecServer
{
    private const string Alphanumerics = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private const string UrlSafe = Alphanumerics + "_-";
    private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
    private static readonly HashSet<string> tokens = new HashSet<string>();
    private static readonly List<Upload> uploads = new List<Upload>();
    private static readonly Dictionary<string, Pairing> pairings = new Dictionary<string, Pairing>();
    private static string root;

    private class Upload { public string Id, Title; public byte[] Image; }
    private class Pairing { public string Verifier, DeviceToken; }

    public static void Main(string[] args)
    {
        root = "http://127.0.0.1:" + int.Parse(args[0]);
        tokens.UnionWith(args.Skip(1));
        var listener = new HttpListener();
        listener.Prefixes.Add(root + "/");
        listener.Start();
        Console.WriteLine("Calratec server stand-in listening on " + root);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Handle(context.Request, context.Response); context.Response.Close(); }
            catch (Exception ex) { Console.WriteLine(ex.Message); context.Response.Abort(); }
        }
    }

    private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        string path = request.Url.AbsolutePath, method = request.HttpMethod;
        string authorization = request.Headers["Authorization"] ?? "";
        bool signedIn = authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7));
        if (path == "/api/screenshots" && (method == "GET" || method == "POST"))
        {
            if (!signedIn) { response.StatusCode = 401; return; }
            if (method == "GET")
            {
                Write(response, "application/json", "[" + string.Join(",", uploads.Select(u => "{\"id\":\"" + u.Id + "\",\"title\":\"" + Json(u.Title) + "\"}")) + "]");
                return;
            }
            var image = new MemoryStream();
            request.InputStream.CopyTo(image);
            var upload = new Upload { Id = Random(Alphanumerics, 6), Title = request.QueryString["title"] ?? "", Image = image.ToArray() };
            uploads.Add(upload);
            Write(response, "application/json", "{\"id\":\"" + upload.Id + "\"}");
        }
        else if (path.StartsWith("/s/") && method == "GET")
        {
            Upload upload = uploads.FirstOrDefault(u => u.Id == path.Substring(3));
            if (upload == null) { response.StatusCode = 404; return; }
            response.ContentType = "image/png";
            response.OutputStream.Write(upload.Image, 0, upload.Image.Length);
        }
        else if (path == "/captures" && method == "GET")
        {
            Write(response, "text/html", "<!DOCTYPE html><title>Calratec captures</title><h1>Captures</h1><ul>" + string.Concat(uploads.Select(u => "<li><a href=\"/s/" + u.Id + "\">" + WebUtility.HtmlEncode(u.Title) + "</a></li>")) + "</ul>");
        }
        else if (path == "/api/pair" && method == "POST")
        {
            string code = Random(Alphanumerics, 10);
            var pairing = new Pairing { Verifier = Random(UrlSafe, 43) };
            pairings[code] = pairing;
            Write(response, "application/json", "{\"code\":\"" + code + "\",\"verifier\":\"" + pairing.Verifier + "\",\"connectUrl\":\"" + root + "/connect/" + code + "\"}");
        }
        else if (path.StartsWith("/connect/") && pairings.ContainsKey(path.Substring(9)))
        {
            Pairing pairing = pairings[path.Substring(9)];
            if (method == "POST" && pairing.DeviceToken == null)
            {
                pairing.DeviceToken = "d." + Random(UrlSafe, 32) + "." + Random(UrlSafe, 32) + "." + Random(UrlSafe, 43);
                tokens.Add(pairing.DeviceToken);
            }
            Write(response, "text/html", pairing.DeviceToken != null ? "<!DOCTYPE html><title>Calratec</title><p>This computer is connected. You can close this page."
                : "<!DOCTYPE html><title>Calratec</title><p>Connect this computer to Calratec?<form method=\"post\"><button>Approve</button></form>");
        }
        else if (path.StartsWith("/api/pair/") && method == "GET")
        {
            Pairing pairing;
            if (!pairings.TryGetValue(path.Substring(10), out pairing)) { response.StatusCode = 404; return; }
            if (authorization != "Pair " + pairing.Verifier) { response.StatusCode = 403; return; }
            Write(response, "application/json", pairing.DeviceToken == null ? "{\"status\":\"waiting\"}" : "{\"deviceToken\":\"" + pairing.DeviceToken + "\"}");
        }
        else response.StatusCode = 404;
    }

    private static string Json(string text) { return text.Replace("\\", "\\\\").Replace("\"", "\\\""); }

    private static void Write(HttpListenerResponse response, string type, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = type + "; charset=utf-8";
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static string Random(string alphabet, int length)
    {
        var text = new StringBuilder(length);
        var one = new byte[1];
        while (text.Length < length)
        {
            random.GetBytes(one);
            // Bytes past the last whole multiple of the alphabet are dropped, so each letter is equally likely.
            if (one[0] < 256 - 256 % alphabet.Length) text.Append(alphabet[one[0] % alphabet.Length]);
        }
        return text.ToString();
    }
}
