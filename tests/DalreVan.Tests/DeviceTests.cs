using System.Text.Json;
using System.Threading.Channels;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace DalreVan.Tests
{
    /// <summary>
    /// All classes in the "service" collection share one ServiceFixture and run one after another,
    /// so the database and PLC memory file carry over between tests; every expectation here has to
    /// hold whatever earlier tests left behind.
    /// </summary>
    [Collection("service")]
    public class DeviceTests
    {
        /// <summary>
        /// The seven RGVs a side-wide command must reach; checks use Assert.All, so order does not
        /// matter.
        /// </summary>
        private static readonly string[] InboundRgvs = { "RGV101", "RGV103", "RGV105", "RGV108", "RGV109", "RGV104", "RGV107" };
        private static readonly string[] OutboundRgvs = { "RGV110", "RGV112", "RGV114", "RGV115", "RGV111", "RGV116", "RGV118" };
        private readonly ServiceFixture _service;

        public DeviceTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Keys go in the body as a delKeys array; with no keys it is empty, which is how the
        /// side-wide commands are called.
        /// </summary>
        private Task<JsonElement> Command(string action, params object[] keys) => _service.Post($"/api/RgvOperation/{action}", new { delKeys = keys });

        [Fact]
        public async Task Initialization_and_manual_move_write_their_values_to_one_RGV()
        {
            await Command("WriteInitialization", "RGV110");
            await Command("ManualmovementRGV", "RGV112", "1131");

            // Task complete is registered under parameter type "RGV_taskcomplete", so it is read
            // with that type instead of the default.
            Assert.Equal(new long[] { 4, 1, 1, 1 }, new[] { _service.ReadPlc("RGV110", "RGV_RGVtasktypet"), _service.ReadPlc("RGV110", "RGV_Resetoperation"), _service.ReadPlc("RGV110", "RGV_DWorkingmode"), _service.ReadPlc("RGV110", "RGV_taskcomplete", "RGV_taskcomplete") });
            Assert.Equal(new long[] { 3, 1131, 30001, 30001 }, new[] { _service.ReadPlc("RGV112", "RGV_RGVtasktypet"), _service.ReadPlc("RGV112", "RGV_RGVTasklocationt"), _service.ReadPlc("RGV112", "RGV_Rgvtaskidt"), _service.ReadPlc("RGV112", "RGV_Lanjiantaskidt") });
        }

        [Theory]
        [InlineData("1", "RGV_DWorkingmode", "DeviceCommand")]
        [InlineData("2", "RGV_Resetoperation", "DeviceCommand")]
        [InlineData("3", "RGV_taskcomplete", "RGV_taskcomplete")]
        [InlineData("4", "RGV_RGVtasktypet", "DeviceCommand")]
        public async Task The_module_selector_picks_the_parameter_written(string selector, string name, string type)
        {
            // Every case writes 7 to RGV114; selectors 1 to 4 pick working mode, reset, task
            // complete and task type.
            await Command("WriteRGVmokuai", "RGV114", selector, "7");
            string before = File.ReadAllText(_service.PlcFile);
            // Selector "5" must write nothing: the memory file text has to stay exactly as it was
            // after the first write.
            await Command("WriteRGVmokuai", "RGV114", "5", "9");

            Assert.Equal(7, _service.ReadPlc("RGV114", name, type));
            Assert.Equal(before, File.ReadAllText(_service.PlcFile));
        }

        [Fact]
        public async Task Side_wide_commands_reach_every_RGV_of_that_side()
        {
            await Command("WriteInReset");
            await Command("InWriteOutbuttonpause");
            await Command("WriteOutReset");
            await Command("WriteOuttouchstart");
            // After the four commands each inbound RGV reads reset 1 and working mode 0, and each
            // outbound RGV reset 0 and working mode 1; WriteOutbuttonpause then sets the outbound
            // working mode to 0.
            Assert.All(InboundRgvs, rgv => Assert.Equal((1, 0), (_service.ReadPlc(rgv, "RGV_Resetoperation"), _service.ReadPlc(rgv, "RGV_DWorkingmode"))));
            Assert.All(OutboundRgvs, rgv => Assert.Equal((0, 1), (_service.ReadPlc(rgv, "RGV_Resetoperation"), _service.ReadPlc(rgv, "RGV_DWorkingmode"))));

            await Command("WriteOutbuttonpause");
            Assert.All(OutboundRgvs, rgv => Assert.Equal(0, _service.ReadPlc(rgv, "RGV_DWorkingmode")));
        }

        [Fact]
        public async Task A_held_inbound_task_is_released_or_rejected()
        {
            Dt_Task released = _service.Insert(new Dt_Task { TaskType = 200, TaskState = 300, RGVTaskType = 1, Roadway = "RGV101", NextAddress = "" });
            await Command("WriteInNormal");
            // Inserted only after WriteInNormal has run, so that command releases just the first
            // task and WriteInAbnormal finds just this one.
            Dt_Task rejected = _service.Insert(new Dt_Task { TaskType = 200, TaskState = 300, RGVTaskType = 1, Roadway = "RGV101", NextAddress = "" });
            await Command("WriteInAbnormal");

            released = _service.Live(released.TaskNum);
            Assert.Equal((200, 2, "1021"), (released.TaskState, released.RGVTaskType, released.NextAddress));
            Assert.Equal((296, 2, ""), (_service.Live(rejected.TaskNum).TaskState, _service.Live(rejected.TaskNum).RGVTaskType, _service.Live(rejected.TaskNum).NextAddress));
            // With both held tasks handled, none is left and both commands answer with the same
            // message.
            Assert.Equal("没有异常入库任务", (await Command("WriteInNormal")).GetProperty("message").GetString());
            Assert.Equal("没有异常入库任务", (await Command("WriteInAbnormal")).GetProperty("message").GetString());
        }

        [Fact]
        public async Task Alarms_are_read_from_each_RGVs_fault_code()
        {
            try
            {
                _service.SetPlc("RGV118", "RGV_Faultcode", "ReadDeviceCommand", 2);
                _service.SetPlc("RGV111", "RGV_Faultcode", "ReadDeviceCommand", 2);
                _service.SetPlc("RGV110", "RGV_Faultcode", "ReadDeviceCommand", 2);
                _service.SetPlc("RGV112", "RGV_Faultcode", "ReadDeviceCommand", 99);

                Assert.True((await _service.Post("/api/RgvOperation/AQMReadAlarminform?tasktype=2")).GetBoolean());
                Assert.False((await _service.Post("/api/RgvOperation/AQMReadAlarminform?tasktype=1")).GetBoolean());
                IDevice unloaded = Storage.Devices.Single(x => x.DeviceCode == "RGV111");
                // Removing RGV111 from the shared device list must not change the outbound answer,
                // since RGV118 and RGV110 still report code 2. The finally block puts it back
                // because ServiceFixture.Address looks devices up in this same list.
                Storage.Devices.Remove(unloaded);
                try
                {
                    Assert.True((await _service.Post("/api/RgvOperation/AQMReadAlarminform?tasktype=2")).GetBoolean());
                }
                finally
                {
                    Storage.Devices.Add(unloaded);
                }
                // Code 2 reads differently on RGV118 than on RGV111 and RGV110, so the text
                // depends on the device as well as the code; code 99 gives the unknown-code text
                // and an RGV with code 0 an empty string.
                foreach (var (rgv, text) in new[] { ("RGV118", "正转雷达报警"), ("RGV111", "前进限位报警"), ("RGV110", "前进限位报警"), ("RGV112", "未知报警代码"), ("RGV101", "") })
                {
                    Assert.Equal(text, (await Command("ReadAlarminformation", rgv)).GetProperty("data").GetString());
                }
                Assert.False((await Command("ReadAlarminformation", "RGV999")).GetProperty("status").GetBoolean());
            }
            finally
            {
                // Fault codes are reset even when an assertion fails, so later tests do not see
                // standing alarms; the last check confirms the outbound side then reports none.
                foreach (string rgv in new[] { "RGV118", "RGV111", "RGV110", "RGV112" })
                {
                    _service.SetPlc(rgv, "RGV_Faultcode", "ReadDeviceCommand", 0);
                }
            }
            Assert.False((await _service.Post("/api/RgvOperation/AQMReadAlarminform?tasktype=2")).GetBoolean());
        }

        private async Task<(HubConnection, Channel<JsonElement>)> Connect()
        {
            // Unbounded, so TryWrite in the hub callback always succeeds and never waits.
            var received = Channel.CreateUnbounded<JsonElement>();
            // Creating and dropping a client makes the factory build and start the test server
            // before Server is used below.
            _service.CreateClient().Dispose();
            HubConnection connection = new HubConnectionBuilder().WithUrl(new Uri(_service.Server.BaseAddress, "deviceStatusHub"), options =>
            {
                options.HttpMessageHandlerFactory = _ => _service.Server.CreateHandler();
                // The in-memory handler carries plain HTTP requests, so long polling reaches the
                // test server through it; a WebSockets connection would not use this handler.
                options.Transports = HttpTransportType.LongPolling;
            }).Build();
            connection.On<JsonElement>("ReceiveDeviceStatusUpdate", message => received.Writer.TryWrite(message));
            await connection.StartAsync();
            return (connection, received);
        }

        [Fact]
        public async Task Monitoring_returns_a_snapshot_and_pushes_to_hub_clients_until_stopped()
        {
            var (connection, received) = await Connect();
            await using var _ = connection;
            _service.SetPlc("AQM002", "OpenDoor", "DeviceCommand", 1);

            JsonElement started = await _service.Post("/api/Rgvoperainform/GetDeviceStatusDto?off=1&monitorType=safetydoor");
            // A push must arrive within ten seconds of starting, or WaitAsync throws
            // TimeoutException.
            JsonElement pushed = await received.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            // Starting again while monitoring runs must not start a second loop: no further push
            // may arrive in the next 1.5 seconds.
            await _service.Post("/api/Rgvoperainform/GetDeviceStatusDto?off=1&monitorType=safetydoor");
            await Task.Delay(1500);
            bool secondLoop = received.Reader.TryRead(out JsonElement _);
            JsonElement stopped = await _service.Post("/api/Rgvoperainform/GetDeviceStatusDto?off=0&monitorType=safetydoor");

            // The safety-door snapshot holds AQM001 to AQM003 in that order, eight fields each,
            // and shows the open-door value set on AQM002 before starting.
            Assert.Equal(new[] { "AQM001", "AQM002", "AQM003" }, started.GetProperty("data").EnumerateObject().Select(x => x.Name));
            Assert.All(started.GetProperty("data").EnumerateObject(), door => Assert.Equal(8, door.Value.EnumerateObject().Count()));
            Assert.Equal(1, started.GetProperty("data").GetProperty("AQM002").GetProperty("开门信息").GetInt32());
            Assert.Equal("safetydoor", pushed.GetProperty("monitorType").GetString());
            Assert.Equal(1, pushed.GetProperty("devices").GetProperty("AQM002").GetProperty("开门信息").GetInt32());
            Assert.False(secondLoop);
            Assert.Contains("已停止", stopped.GetProperty("message").GetString());
            Assert.Contains("当前状态", (await _service.Post("/api/Rgvoperainform/GetDeviceStatusDto?off=2&monitorType=inbound")).GetProperty("message").GetString());
        }

        [Fact]
        public async Task The_hub_answers_the_calling_client()
        {
            var (connection, received) = await Connect();
            await using var _ = connection;

            // The hub answers the caller with one string for start and another for stop, in call
            // order.
            await connection.InvokeAsync("StartDeviceStatusUpdates", 1);
            await connection.InvokeAsync("StartDeviceStatusUpdates", 0);

            Assert.Equal("开始设备状态监控", (await received.Reader.ReadAsync()).GetString());
            Assert.Equal("停止设备状态监控", (await received.Reader.ReadAsync()).GetString());
        }

        [Fact]
        public async Task Device_operations_write_their_values()
        {
            // "dz" writes the same values as ManualmovementRGV, "cs" the same as
            // WriteInitialization, and a one-click stop sets working mode 0 on every inbound RGV.
            await _service.Post("/api/Rgvoperainform/DeviceOperation?deviceName=RGV111&operationType=dz&parameter=1131");
            await _service.Post("/api/Rgvoperainform/DeviceOperation?deviceName=RGV116&operationType=cs&parameter=0");
            await _service.Post("/api/Rgvoperainform/OneClickOperation?monitorType=Inbound&operationType=stop");

            Assert.Equal(new long[] { 3, 1131, 30001, 30001 }, new[] { _service.ReadPlc("RGV111", "RGV_RGVtasktypet"), _service.ReadPlc("RGV111", "RGV_RGVTasklocationt"), _service.ReadPlc("RGV111", "RGV_Rgvtaskidt"), _service.ReadPlc("RGV111", "RGV_Lanjiantaskidt") });
            Assert.Equal(new long[] { 4, 1, 1, 1 }, new[] { _service.ReadPlc("RGV116", "RGV_RGVtasktypet"), _service.ReadPlc("RGV116", "RGV_DWorkingmode"), _service.ReadPlc("RGV116", "RGV_taskcomplete", "RGV_taskcomplete"), _service.ReadPlc("RGV116", "RGV_Resetoperation") });
            Assert.All(InboundRgvs, rgv => Assert.Equal(0, _service.ReadPlc(rgv, "RGV_DWorkingmode")));
            Assert.Equal("未找到此设备", (await _service.Post("/api/Rgvoperainform/DeviceOperation?deviceName=RGV999&operationType=fw")).GetProperty("message").GetString());
            // Monitor type is matched with case: "Inbound" finds the inbound RGVs, "inbound" finds
            // none.
            Assert.Equal("未找到相关设备", (await _service.Post("/api/Rgvoperainform/OneClickOperation?monitorType=inbound&operationType=stop")).GetProperty("message").GetString());
        }
    }
}
