// Stand-in for the Google Sheets values API, a server: a loopback HTTP server answering GET /v4/spreadsheets/{id}/values/{range}?key=... from {folder}/{id}.csv.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GoogleSheets
{
    public sealed class SheetsStandInServer : IDisposable
    {
        readonly string folder;
        readonly HttpListener listener = new HttpListener();

        public string BaseAddress { get; }

        public SheetsStandInServer(string folder)
        {
            this.folder = folder;
            var probe = new TcpListener(IPAddress.Loopback, 0); // ask the OS for a free port
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "SheetsStandInServer" }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; } // listener closed
                try { Answer(ctx); }
                catch (Exception e) { Console.Error.WriteLine("SheetsStandInServer: " + e.Message); }
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            // /v4/spreadsheets/{id}/values/{range}
            string[] parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (ctx.Request.HttpMethod != "GET" || parts.Length != 5 || parts[0] != "v4" || parts[1] != "spreadsheets" || parts[3] != "values")
            {
                Send(ctx, 404, Error(404, "Not found", "NOT_FOUND"));
                return;
            }
            // Any non-empty key passes here, while the real API rejects a key that is not valid.
            if (string.IsNullOrEmpty(ctx.Request.QueryString["key"]))
            {
                Send(ctx, 400, Error(400, "The request is missing a valid API key.", "INVALID_ARGUMENT"));
                return;
            }
            string id = Uri.UnescapeDataString(parts[2]);
            string range = Uri.UnescapeDataString(parts[4]);
            string file = Path.Combine(folder, id + ".csv");
            if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
            {
                Send(ctx, 404, Error(404, "Requested entity was not found.", "NOT_FOUND"));
                return;
            }
            // The whole sheet is returned whatever the range; trailing empty cells are dropped as the API does.
            var values = new List<string[]>();
            foreach (var row in Csv.Parse(File.ReadAllText(file)))
            {
                int n = row.Length;
                while (n > 0 && row[n - 1].Length == 0) n--;
                values.Add(row[..n]);
            }
            // The range is echoed as sent, and values is always present, even as an empty list;
            // the real API reports the range in its own A1 form and leaves values out for an empty
            // range.
            Send(ctx, 200, JsonSerializer.Serialize(new Dictionary<string, object> { ["range"] = range, ["majorDimension"] = "ROWS", ["values"] = values }, Relaxed));
        }

        static readonly JsonSerializerOptions Relaxed = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static string Error(int code, string message, string status) =>
            JsonSerializer.Serialize(new { error = new { code, message, status } });

        static void Send(HttpListenerContext ctx, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=UTF-8";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
