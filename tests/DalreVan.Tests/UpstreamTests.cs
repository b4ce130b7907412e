/*
 * Exercises the endpoints called from the upstream and stacker side: task intake, RGV readiness,
 * stacker pick and put reports, stacker error reports, upstream cancellation, the stacker
 * run-status check, and sending back a held task. Reply reads these endpoints' replies as (code,
 * msg) pairs, where 0 is accepted and 1 refused. Readiness cases are set up by writing PLC values
 * through the fixture before each query, and those values stay in the shared file afterwards.
 */
using System.Text.Json;
using DORDEBEXWCS_ISystemServices;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using Xunit;

namespace DalreVan.Tests
{
    [Collection("service")]
    public class UpstreamTests
    {
        private readonly ServiceFixture _service;

        public UpstreamTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Each item has container "C" followed by its taskNo, end address 1 and priority 1.
        /// </summary>
        private static object Item(int taskNo, int type, string startAddress) => new { taskNo, type, containerNo = "C" + taskNo, startAddress, endAddress = "1", priority = 1 };

        private List<Dt_Task> Received(int upstreamNumber) => _service.Resolve<ITaskRepository>().QueryData(x => x.LJTaskNum == upstreamNumber);

        private static (int, string) Reply(JsonElement reply) => (reply.GetProperty("code").GetInt32(), reply.GetProperty("msg").GetString());

        [Fact]
        public async Task Tasks_sent_are_created_once_on_their_lane_and_bad_items_are_reported()
        {
            int outbound = ServiceFixture.NewUpstreamNumber(), inbound = ServiceFixture.NewUpstreamNumber();

            // One request mixes a valid outbound item, a valid inbound item and an item of type 7.
            var unknownType = Reply(await _service.Post("/api/Task/TaskInstruction", new { data = new[] { Item(outbound, 2, "2"), Item(inbound, 1, "1000"), Item(ServiceFixture.NewUpstreamNumber(), 7, "1") } }));
            var repeated = Reply(await _service.Post("/api/Task/TaskInstruction", new { data = new[] { Item(outbound, 2, "2") } }));
            var noLane = Reply(await _service.Post("/api/Task/TaskInstruction", new { data = new[] { Item(ServiceFixture.NewUpstreamNumber(), 2, "9") } }));

            // The type 7 item is refused with a message naming the type, while the other two items
            // are still created.
            Assert.Equal((1, "任务类型错误，wcs接收到的类型为：7"), unknownType);
            Dt_Task created = Assert.Single(Received(outbound));
            // Outbound type 2 from start 2 becomes TaskType 100 in state 100 with RGVTaskType 3,
            // on lane RGV112 at 1112 heading for 1101.
            Assert.Equal((100, 100, 3, "RGV112", "1112", "1101"), (created.TaskType, created.TaskState, created.RGVTaskType, created.Roadway, created.CurrentAddress, created.NextAddress));
            // Items get task numbers in request order, so the inbound item gets the next number
            // after the outbound one.
            Assert.Equal(created.TaskNum + 1, Assert.Single(Received(inbound)).TaskNum);
            // Sending the same taskNo again is refused with code 1, and only one row exists for
            // it.
            Assert.Equal(1, repeated.Item1);
            // Start address 9 maps to no lane, so it is refused with a data-error message.
            Assert.Equal(1, noLane.Item1);
            Assert.StartsWith("数据错误", noLane.Item2);
        }

        private async Task<int> Readiness(string type, string rgv = "RGV114")
        {
            // The reply's data holds one entry per queried RGV, and only the first entry's status
            // is read.
            JsonElement reply = await _service.Post("/api/Task/RgvStatus", new { data = new[] { new { rgvTag = rgv, type } } });
            return reply.GetProperty("data")[0].GetProperty("status").GetInt32();
        }

        [Fact]
        public async Task An_RGV_at_its_station_in_automatic_mode_is_ready_to_pick_when_loaded_and_to_put_when_empty()
        {
            // RGV114 at 1113 in automatic mode.
            _service.SetPlc("RGV114", "RGVCurrentlocation", "RGVCurrentlocation", 1113);
            _service.SetPlc("RGV114", "RgvCraneAutoStatus", "RgvCraneAutoStatus", 1);
            _service.SetPlc("RGV114", "RgvEquipmentStatus", "RgvEquipmentStatus", 1);
            // With equipment status 1, pick reads 1 and put reads 0.
            var loaded = (await Readiness("pick"), await Readiness("put"));
            _service.SetPlc("RGV114", "RgvEquipmentStatus", "RgvEquipmentStatus", 0);
            // With equipment status 0, pick reads 0 and put reads 2.
            var empty = (await Readiness("pick"), await Readiness("put"));
            _service.SetPlc("RGV114", "RgvCraneAutoStatus", "RgvCraneAutoStatus", 0);
            // Manual mode, or a location of 1114, gives 0.
            var manual = await Readiness("put");
            _service.SetPlc("RGV114", "RgvCraneAutoStatus", "RgvCraneAutoStatus", 1);
            _service.SetPlc("RGV114", "RGVCurrentlocation", "RGVCurrentlocation", 1114);
            var elsewhere = await Readiness("put");

            Assert.Equal((1, 0), loaded);
            Assert.Equal((0, 2), empty);
            Assert.Equal((0, 0), (manual, elsewhere));
            // An unknown RGV tag and the type "move", which is neither pick nor put, are both
            // refused with code 1.
            Assert.Equal((1, "查询的RGV已断线"), Reply(await _service.Post("/api/Task/RgvStatus", new { data = new[] { new { rgvTag = "RGV999", type = "pick" } } })));
            Assert.Equal(1, Reply(await _service.Post("/api/Task/RgvStatus", new { data = new[] { new { rgvTag = "RGV114", type = "move" } } })).Item1);
        }

        [Fact]
        public async Task The_stacker_picks_an_inbound_task_at_its_station_which_is_then_archived()
        {
            // An inbound task to target 1 stepped to 290, its mother-car leg on RGV103. Reaching
            // 290 sent the upstream type 1 and status 2.
            Dt_Task task = await _service.StepUntil(await _service.SendTask(1, "1000", "1"), 290);
            JsonElement result = ServiceFixture.Result(task.LJTaskNum);
            object Pick(int status) => new { data = new[] { new { rgvTag = "RGV103", type = "pick", status } } };

            // A pick report with status 1 moves the task to 293, and status 2 archives it at 295.
            var picking = Reply(await _service.Post("/api/Task/StkPickPutStatus", Pick(1)));
            int state = _service.Live(task.TaskNum).TaskState;
            var picked = Reply(await _service.Post("/api/Task/StkPickPutStatus", Pick(2)));

            Assert.Equal((1, 2), (result.GetProperty("type").GetInt32(), result.GetProperty("status").GetInt32()));
            Assert.Equal((0, 293, 0), (picking.Item1, state, picked.Item1));
            Assert.Null(_service.Live(task.TaskNum));
            Assert.Equal(295, _service.History(task.TaskNum).TaskState);
            // With no task left to pick on RGV103 the pick report is refused, while a put report
            // is still answered with code 0.
            Assert.Equal((1, "明和WCS未找到需要取货的任务"), Reply(await _service.Post("/api/Task/StkPickPutStatus", Pick(1))));
            Assert.Equal(0, Reply(await _service.Post("/api/Task/StkPickPutStatus", new { data = new[] { new { rgvTag = "RGV103", type = "put", status = 1 } } })).Item1);
        }

        [Fact]
        public async Task Stacker_error_statuses_are_stored_and_an_unknown_stacker_is_refused()
        {
            // Known stacker SC02's error status 4 is stored in the equipment status, and an
            // unknown SC99 is refused.
            var ok = Reply(await _service.Post("/api/Task/StkErrorStatus", new { data = new[] { new { stackerName = "SC02", errorStatus = 4 } } }));
            var unknown = Reply(await _service.Post("/api/Task/StkErrorStatus", new { data = new[] { new { stackerName = "SC99", errorStatus = 4 } } }));

            Assert.Equal(0, ok.Item1);
            Assert.Equal(4, _service.Resolve<IEquipmentStatusService>().GetEquipmentStatus().Single(x => x.Equipment_Number == "SC02").Equipment_Status);
            Assert.Equal(1, unknown.Item1);
        }

        [Fact]
        public async Task The_upstream_cancels_an_inbound_task_that_has_not_started()
        {
            Dt_Task waiting = await _service.SendTask(1, "1000", "1");
            Dt_Task running = await _service.StepUntil(await _service.SendTask(1, "1000", "1"), 210);
            object Cancel(int taskNo) => new { data = new[] { new { taskNo } } };

            // A task still at 200 is cancelled and archived at 298.
            await _service.Post("/api/Task/TaskCancel", Cancel(waiting.LJTaskNum));
            // A task already at 210 is refused and keeps its state, and an unknown taskNo is
            // refused with a message naming it.
            var refused = Reply(await _service.Post("/api/Task/TaskCancel", Cancel(running.LJTaskNum)));
            var unknown = Reply(await _service.Post("/api/Task/TaskCancel", Cancel(999999)));

            Assert.Null(_service.Live(waiting.TaskNum));
            Assert.Equal(298, _service.History(waiting.TaskNum).TaskState);
            Assert.Equal($"当前任务已在执行中，不可取消！任务号：{running.LJTaskNum}", refused.Item2);
            Assert.Equal(210, _service.Live(running.TaskNum).TaskState);
            Assert.Equal("未找到入库任务，任务号：999999", unknown.Item2);
        }

        [Fact]
        public async Task The_stacker_run_status_is_asked_of_the_upstream()
        {
            // This first call goes to the default stub, which reports runStatus 0, and it
            // succeeds.
            JsonElement idle = await _service.Post("/api/Task/StkRunStatus");
            // A second stub reporting runStatus 1 makes the check refuse. The finally block points
            // the host back at the default stub.
            _service.PointUpstreamAt(ServiceFixture.StartUpstream(1));
            try
            {
                Assert.Equal("有堆垛机在运行中，不可限制", (await _service.Post("/api/Task/StkRunStatus")).GetProperty("message").GetString());
            }
            finally
            {
                _service.PointUpstreamAt(_service.Upstream);
            }
            Assert.True(idle.GetProperty("status").GetBoolean());
        }

        [Fact]
        public async Task A_held_task_sent_back_to_1001_is_reported_returned_and_archived()
        {
            // A held task at 300 with no next address.
            Dt_Task held = _service.Insert(new Dt_Task { TaskType = 200, TaskState = 300, NextAddress = "" });

            // The tasktype=1 edit sets its NextAddress to 1001.
            await _service.Post("/api/Task/UpdateDeliveryAddress?NextAddress=1001&tasktype=1");
            // The status update then reports type 1, status 3 and finalAddress 1001 upstream, and
            // archives the task at 302.
            await _service.Post($"/api/Task/UpdateTaskStatus?taskNum={held.TaskNum}");

            JsonElement result = ServiceFixture.Result(held.LJTaskNum);
            Assert.Equal((1, 3, "1001"), (result.GetProperty("type").GetInt32(), result.GetProperty("status").GetInt32(), result.GetProperty("finalAddress").GetString()));
            Assert.Null(_service.Live(held.TaskNum));
            Assert.Equal(302, _service.History(held.TaskNum).TaskState);
        }
    }
}
