// Stand-in for the upstream warehouse control system (WCS) that sends tasks to this service and
// takes its results: a server that commands other machines, so it is not rebuilt here. It listens
// on loopback (http://127.0.0.1:5100 unless --urls says otherwise), answers the stacker run-status
// query with the run status it was started with (--runStatus, 0 = idle by default), and takes task
// results, printing each one and answering code 0.
using System.Collections.Concurrent;
using System.Text.Json;

namespace LanJianWcs
{
    public static class UpstreamStub
    {
        /// <summary>
        /// Every task result taken, as its JSON body, oldest first.
        /// </summary>
        public static ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5100");
            int runStatus = builder.Configuration.GetValue("runStatus", 0);
            var app = builder.Build();

            app.MapPost("/api/StkRunStatus", (JsonElement query) => new
            {
                code = 0,
                msg = "",
                data = query.GetProperty("data").EnumerateArray().Select(x => new { stackerName = x.GetProperty("stackerName").GetString(), runStatus }).ToList()
            });
            app.MapPost("/api/TaskResult", (JsonElement result) =>
            {
                Console.WriteLine($"task result: {result}");
                Received.Enqueue(result.ToString());
                return new { code = 0, msg = "" };
            });
            return app;
        }
    }
}
