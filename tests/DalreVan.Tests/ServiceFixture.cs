/*
 * Hosts the real service in process through WebApplicationFactory<Program>. Its WCS database
 * connection string and PLC memory file point into a fresh temporary folder, and its upstream URL
 * points at an UpstreamStub app listening on a loopback port the OS picks. Every test class in the
 * "service" collection shares one instance, so the tasks, the upstream numbers and the stub's
 * Received log pile up across tests. Post carries every HTTP call. SendTask, StepUntil, Live and
 * History drive tasks through the API and read them back through the repositories. ReadPlc and
 * SetPlc edit the PLC memory file by addresses looked up in Storage.Devices.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using LanJianWcs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace DalreVan.Tests
{
    /// <summary>
    /// Binds every class marked [Collection("service")] to one shared ServiceFixture, so xUnit runs
    /// those classes one after another against the same host and database.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The service as Program starts it, with its database and PLC memory in a temporary folder
    /// and the upstream stand-in on a free loopback port.
    /// </summary>
    public class ServiceFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Static, so all tests draw from one sequence: NewUpstreamNumber hands out 70001, 70002
        /// and so on, and no two sent tasks share an upstream taskNo.
        /// </summary>
        private static int _upstreamNumber = 70000;
        /// <summary>
        /// A new temp folder per fixture, so wcs.db and plc.json start absent and hold only what
        /// this test run writes.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("dalrevan").FullName;
        /// <summary>
        /// Created by Post on first use and reused for later calls.
        /// </summary>
        private HttpClient _client;

        public ServiceFixture()
        {
            // Started in the constructor so that Upstream is set before ConfigureWebHost reads it,
            // which happens when the host is first built. This default stub reports runStatus 0.
            Upstream = StartUpstream(0);
        }

        public string Upstream { get; }

        public string PlcFile => Path.Combine(_folder, "plc.json");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // These in-memory values are added after the app's own sources, so they override the
            // same keys.
            builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:WCS"] = $"Data Source={Path.Combine(_folder, "wcs.db")}",
                ["PlcMemoryFile"] = PlcFile,
                ["urlLanJianWCSAPI"] = Upstream
            }));
        }

        public static string StartUpstream(int runStatus)
        {
            // Port 0 lets the OS choose a free port, and the real address is read back from Urls
            // after StartAsync. Wait blocks because a constructor cannot await. The trailing slash
            // lets callers join relative paths onto the URL.
            WebApplication upstream = UpstreamStub.Build(new[] { "--urls", "http://127.0.0.1:0", "--runStatus", runStatus.ToString() });
            upstream.StartAsync().Wait();
            return upstream.Urls.First() + "/";
        }

        /// <summary>
        /// The last task result the upstream stand-in took for this upstream task number.
        /// </summary>
        public static JsonElement Result(int upstreamNumber) => UpstreamStub.Received.Select(body => JsonDocument.Parse(body).RootElement.GetProperty("data")[0])
            .Last(x => x.GetProperty("taskNo").GetString() == upstreamNumber.ToString());

        /// <summary>
        /// Writes into the running host's IConfiguration. Tests that change the URL restore
        /// Upstream in a finally block.
        /// </summary>
        public void PointUpstreamAt(string url) => Services.GetRequiredService<IConfiguration>()["urlLanJianWCSAPI"] = url;

        public static int NewUpstreamNumber() => Interlocked.Increment(ref _upstreamNumber);

        /// <summary>
        /// Reply bodies are parsed as JSON. Refusals by the application arrive as successful HTTP
        /// replies that carry a status, code or message field.
        /// </summary>
        public async Task<JsonElement> Post(string path, object body = null, string token = null)
        {
            _client ??= CreateClient();
            // A null body is sent as an empty JSON object rather than as no content.
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body ?? new { }) };
            if (token != null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            HttpResponseMessage response = await _client.SendAsync(request);
            // Any non-success HTTP status fails the test here, naming the path and the code.
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode}");
            // Clone makes the element independent of the JsonDocument it was parsed from.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        }

        /// <summary>
        /// Sends one task from the upstream and returns it as created.
        /// </summary>
        public async Task<Dt_Task> SendTask(int type, string startAddress, string endAddress, int priority = 1)
        {
            int upstreamNumber = NewUpstreamNumber();
            // The container number is "P" followed by the upstream number, and the item goes out
            // as the only entry of data.
            await Post("/api/Task/TaskInstruction", new { data = new[] { new { taskNo = upstreamNumber, type, containerNo = "P" + upstreamNumber, startAddress, endAddress, priority } } });
            // The created row is found by LJTaskNum, which holds the upstream taskNo.
            return Resolve<ITaskRepository>().QueryFirst(x => x.LJTaskNum == upstreamNumber);
        }

        /// <summary>
        /// Runs the manual next step until the task leaves the given states.
        /// </summary>
        public async Task<Dt_Task> StepUntil(Dt_Task task, int state)
        {
            while (task.TaskState != state)
            {
                // Each pass asserts that the manual step reported status true, then reloads the
                // row, because the Dt_Task passed in is only a snapshot.
                Assert.True((await Post($"/api/Task/NextStepeXecuted?taskid={task.TaskNum}")).GetProperty("status").GetBoolean());
                task = Live(task.TaskNum);
            }
            return task;
        }

        /// <summary>
        /// Opens a new DI scope on each call, so scoped repositories and services come back as
        /// fresh instances.
        /// </summary>
        public T Resolve<T>() => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

        public Dt_Task Live(int taskNum) => Resolve<ITaskRepository>().QueryFirst(x => x.TaskNum == taskNum);

        public Dt_Task_hty History(int taskNum) => Resolve<ITask_HtyRepository>().QueryFirst(x => x.TaskNum == taskNum);

        public Dt_Task Insert(Dt_Task task)
        {
            // Bypasses the HTTP API. The task number comes from the repository's GetTaskNo,
            // blocking on Result, and a fresh upstream number lets Result and the upstream
            // endpoints find the row.
            task.TaskNum = Resolve<ITaskRepository>().GetTaskNo().Result;
            task.LJTaskNum = NewUpstreamNumber();
            Resolve<ITaskRepository>().AddData(task);
            return task;
        }

        public string Token(int userId, string userName)
        {
            string key = Services.GetRequiredService<IConfiguration>()["Jwt:SecretKey"];
            // Signs an HS256 JWT with the host's Jwt:SecretKey, carrying the user id as sub and
            // the user name as name.
            return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Claims = new Dictionary<string, object> { ["sub"] = userId.ToString(), ["name"] = userName },
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)
            });
        }

        /// <summary>
        /// The PLC address of a device's parameter, as the plant data gives it.
        /// </summary>
        public static string Address(string childCode, string name, string type)
        {
            // Looks through every device, treating each one as either a SpeStackerCrane or a
            // CommonConveyorLine. Single throws unless exactly one parameter matches the child
            // code, name and type.
            return Storage.Devices.Select(d => d is SpeStackerCrane rgv ? rgv.DeviceProDTOs : ((CommonConveyorLine)d).DeviceProDTOs)
                .SelectMany(x => x).Single(x => x.DeviceChildCode == childCode && x.DeviceProParamName == name && x.DeviceProParamType == type).DeviceProAddress;
        }

        /// <summary>
        /// A missing plc.json reads as empty memory, so ReadPlc returns 0 for any address not yet
        /// written.
        /// </summary>
        private Dictionary<string, long> PlcMemory() =>
            File.Exists(PlcFile) ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(PlcFile)) : new Dictionary<string, long>();

        public long ReadPlc(string rgv, string name, string type = "DeviceCommand")
        {
            return PlcMemory().GetValueOrDefault(Address(rgv, name, type));
        }

        public void SetPlc(string rgv, string name, string type, long value)
        {
            // Reads the whole file, changes one address and writes it all back, so other addresses
            // keep their values for the host to read from the same file.
            var memory = PlcMemory();
            memory[Address(rgv, name, type)] = value;
            File.WriteAllText(PlcFile, JsonSerializer.Serialize(memory));
        }
    }
}
