// Stand-in for YouTube's upload endpoint, on loopback only. It speaks the resumable upload that the
// Google.Apis client sends, keeps each upload's bytes ({id}) and metadata ({id}.json) in a folder
// and prints a line for each finished upload. A request without the accepted bearer token gets 401.
// Start: YouTubeServer <port> <access token> <channel title> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace YouTubeServer
{
    /// <summary>
    /// Handles one request at a time on the main thread and keeps unfinished uploads only in the
    /// in-memory table, so a PUT whose upload_id that table lacks gets 404, including after a
    /// restart. An upload finishes when the file length reaches the Content-Range total; until then
    /// each PUT gets 308.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string port = args[0], token = args[1], channelTitle = args[2];
            string folder = Directory.CreateDirectory(args[3]).FullName;
            var address = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Console.WriteLine($"Listening on {address}, keeping uploads in {folder}");

            // Upload id to the metadata that started the upload.
            var uploads = new Dictionary<string, JsonObject>();
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                try
                {
                    if (request.Headers["Authorization"] != "Bearer " + token)
                    {
                        response.StatusCode = 401;
                    }
                    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/upload/youtube/v3/videos" && request.QueryString["uploadType"] == "resumable")
                    {
                        var body = request.Headers["Content-Encoding"] == "gzip" ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
                        // The id is eleven hex digits cut from a GUID, unlike YouTube's video ids,
                        // which also use other letters, '-' and '_'.
                        var id = Guid.NewGuid().ToString("N").Substring(0, 11);
                        uploads[id] = JsonNode.Parse(body).AsObject();
                        File.WriteAllText(Path.Combine(folder, id + ".json"), uploads[id].ToJsonString());
                        File.Create(Path.Combine(folder, id)).Dispose();
                        response.Headers["Location"] = $"{address}upload/youtube/v3/videos?uploadType=resumable&upload_id={id}";
                    }
                    else if (request.HttpMethod == "PUT" && uploads.TryGetValue(request.QueryString["upload_id"] ?? "", out var video))
                    {
                        var id = request.QueryString["upload_id"];
                        // Content-Range: "bytes first-last/total", or "bytes */total" with no bytes.
                        var range = Regex.Match(request.Headers["Content-Range"] ?? "", @"^bytes (?:(\d+)-\d+|\*)/(\d+|\*)$");
                        long received;
                        using (var file = new FileStream(Path.Combine(folder, id), FileMode.Open))
                        {
                            if (range.Groups[1].Success)
                            {
                                file.Position = long.Parse(range.Groups[1].Value);
                                request.InputStream.CopyTo(file);
                            }
                            received = file.Length;
                        }

                        if (range.Groups[2].Value == received.ToString())
                        {
                            video["id"] = id;
                            (video["snippet"] ??= new JsonObject())["channelTitle"] = channelTitle;
                            var json = video.ToJsonString();
                            File.WriteAllText(Path.Combine(folder, id + ".json"), json);
                            uploads.Remove(id);
                            Console.WriteLine($"Uploaded {id}: {received} bytes, title \"{video["snippet"]["title"]}\"");
                            response.ContentType = "application/json";
                            var bytes = Encoding.UTF8.GetBytes(json);
                            response.OutputStream.Write(bytes, 0, bytes.Length);
                        }
                        else
                        {
                            response.StatusCode = 308;
                            if (received > 0)
                                response.Headers["Range"] = $"bytes=0-{received - 1}";
                        }
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                    response.Close();
                }
                catch (Exception e)
                {
                    // A client that goes away mid-request, as a cancelled upload does, ends only
                    // that request.
                    Console.WriteLine($"{request.HttpMethod} {request.Url}: {e.Message}");
                    response.Abort();
                }
            }
        }
    }
}
