// Stand-in for the collector service that the library uploads to; it is not that service.
// dotnet run --project stubs/Collector -- <prefix> <key>...   (for example http://localhost:5080/ abc123)
// GET {prefix}api/ping answers X-Pong for a known key, X-Key-Not-Found otherwise, and adds
// X-Request-DeviceInfo while no device info has come for the key. POST {prefix}api/collected
// takes a gzip or plain JSON array of blobs, prints a line for each and appends it to collected.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.Json;

if (args.Length < 2) {
    Console.WriteLine("usage: dotnet run --project stubs/Collector -- <prefix> <key>...");
    return 1;
}

var keys = new HashSet<string>(args.Skip(1));
var keysWithDeviceInfo = new HashSet<string>();
var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("collector stand-in listening on " + args[0]);

while (true) {
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    var key = request.QueryString["apikey"] ?? "";
    var path = request.Url.AbsolutePath.TrimEnd('/');

    if (request.HttpMethod == "GET" && path.EndsWith("/api/ping")) {
        response.AddHeader(keys.Contains(key) ? "X-Pong" : "X-Key-Not-Found", "true");
        if (keys.Contains(key) && !keysWithDeviceInfo.Contains(key))
            response.AddHeader("X-Request-DeviceInfo", "true");
    } else if (request.HttpMethod == "POST" && path.EndsWith("/api/collected")) {
        if (!keys.Contains(key)) {
            response.StatusCode = 403;
        } else {
            try {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var bytes = body.ToArray();
                if (bytes.Length > 1 && bytes[0] == 0x1f && bytes[1] == 0x8b) {
                    var unpacked = new MemoryStream();
                    using (var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                        gzip.CopyTo(unpacked);
                    bytes = unpacked.ToArray();
                }
                var lines = new List<string>();
                foreach (var blob in JsonDocument.Parse(bytes).RootElement.EnumerateArray()) {
                    var endpoint = blob.GetProperty("Endpoint").GetString();
                    if (endpoint == "device")
                        keysWithDeviceInfo.Add(key);
                    lines.Add(key + " " + endpoint + "(" + blob.GetProperty("ApiRevision").GetInt32() + ") " + blob.GetProperty("DataString").GetString());
                }
                foreach (var line in lines)
                    Console.WriteLine(line);
                File.AppendAllLines("collected.log", lines);
            } catch (Exception e) when (e is JsonException || e is InvalidDataException || e is KeyNotFoundException || e is InvalidOperationException) {
                response.StatusCode = 400;
            }
        }
    } else {
        response.StatusCode = 404;
    }
    response.Close();
}
