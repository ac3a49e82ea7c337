// Stand-in for the camera gateway (gRPC GateService with health checking) and for the OpenALPR plate-recognition
// cloud API (POST /v3/recognize_bytes), served on this machine so that the screen can run here. Plain: the frames are
// the PNG files of a folder, and a car is a PNG tEXt chunk with keyword "plate" whose text is "<plate> <confidence>".
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Health.V1;
using Grpc.HealthCheck;
using Proto.GateService;
using Rtspstream;

namespace Servers
{
    public static class StandInServers
    {
        private static int servedCount = 0;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Servers <frames folder> [gateway port, 1004] [plate API port, 5005]");
                return;
            }
            StartGateway(args[0], args.Length > 1 ? int.Parse(args[1]) : 1004);
            StartPlateApi(args.Length > 2 ? int.Parse(args[2]) : 5005);
            Console.WriteLine("Serving; Ctrl+C ends");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server StartGateway(string folder, int port)
        {
            var health = new HealthServiceImpl();
            health.SetStatus("", HealthCheckResponse.Types.ServingStatus.Serving);
            var server = new Server
            {
                Services = { GateService.BindService(new Gateway(folder)), Health.BindService(health) },
                Ports = { new ServerPort("localhost", port, ServerCredentials.Insecure) }
            };
            server.Start();
            return server;
        }

        public static HttpListener StartPlateApi(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Recognize(listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Recognize(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // The query string is never read, so country and secret_key change nothing here,
                // while the OpenALPR cloud API rejects a request without a valid secret_key.
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/v3/recognize_bytes")
                {
                    response.StatusCode = 404;
                    return;
                }
                var image = Convert.FromBase64String(new StreamReader(context.Request.InputStream).ReadToEnd());
                // Each result has only plate and confidence, while the cloud API's results carry
                // more fields, such as candidates and coordinates.
                var results = PlateTexts(image).Where(text => text.Length > 0).Select(text => new
                {
                    plate = text.Substring(0, text.LastIndexOf(' ')),
                    confidence = double.Parse(text.Substring(text.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture)
                }).ToList();
                response.ContentType = "application/json";
                // The monthly total is fixed at 2000 and the used count is the number of requests
                // served since start, unlike the cloud, where both come from the account.
                response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    uuid = Guid.NewGuid().ToString(),
                    data_type = "alpr_results",
                    epoch_time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    credits_monthly_used = ++servedCount,
                    credits_monthly_total = 2000,
                    results
                }));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                response.StatusCode = 400;
            }
            finally
            {
                response.Close();
            }
        }

        // Texts (UTF-8) of the PNG's tEXt chunks with keyword "plate"
        public static List<string> PlateTexts(byte[] png)
        {
            var texts = new List<string>();
            for (var at = 8; at + 8 <= png.Length;)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
                if (length >= 6 && Encoding.ASCII.GetString(png, at + 4, 10) == "tEXtplate\0")
                {
                    texts.Add(Encoding.UTF8.GetString(png, at + 14, length - 6));
                }
                at += 12 + length;
            }
            return texts;
        }
    }

    // Serves the folder's PNG files in name order, in a loop, one about every 100 ms
    internal class Gateway : GateService.GateServiceBase
    {
        private static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(100);

        private readonly byte[][] frames;
        private readonly object turn = new object();
        private int next = 0;
        private DateTime due = DateTime.UtcNow;

        public Gateway(string folder)
        {
            frames = Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllBytes).ToArray();
        }

        public override async Task<StreamData> GetStreaming(AuthToken request, ServerCallContext context)
        {
            byte[] image;
            TimeSpan wait;
            lock (turn)
            {
                image = frames[next++ % frames.Length];
                var now = DateTime.UtcNow;
                var slot = due > now ? due : now;
                due = slot + FrameTime;
                wait = slot - now;
            }
            await Task.Delay(wait);
            return new StreamData { Token = request.Token, Image = ByteString.CopyFrom(image), CarDetected = StandInServers.PlateTexts(image).Count };
        }
    }
}
