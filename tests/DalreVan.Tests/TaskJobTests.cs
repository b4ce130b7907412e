/*
 * Drives tasks through the manual next-step, rollback, suspend and recover, manual complete and
 * cancel, delete and edit endpoints, then checks the rows, recorded steps and upstream reports
 * that result. A few tests call ITaskService, ITaskExecuteDetailService and ITask_HtyService
 * directly. All tests share the ServiceFixture host and database, so each makes its own tasks and
 * picks them out by task number instead of counting rows. Steps and Step turn recorded execution
 * details into "state current>next roadway" strings, so a whole route compares as one list.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using Xunit;

namespace DalreVan.Tests
{
    [Collection("service")]
    public class TaskJobTests
    {
        private readonly ServiceFixture _service;

        public TaskJobTests(ServiceFixture service)
        {
            _service = service;
        }

        private async Task<List<JsonElement>> Steps(int taskNum) =>
            (await _service.Post($"/api/TaskExecuteDetail/GetDetailDatas?taskNum={taskNum}")).GetProperty("data").EnumerateArray().ToList();

        /// <summary>
        /// Example: state 100 from 1111 to 1101 on RGV110 prints "100 1111&gt;1101 RGV110". An
        /// empty next address leaves nothing after the "&gt;".
        /// </summary>
        private static string Step(JsonElement row) =>
            $"{row.GetProperty("taskState")} {row.GetProperty("currentAddress")}>{row.GetProperty("nextAddress")} {row.GetProperty("roadway")}";

        /// <summary>
        /// Refusals come back as HTTP success, so tests check them by the message text.
        /// </summary>
        private async Task<string> Message(string path) => (await _service.Post(path)).GetProperty("message").GetString();

        [Fact]
        public async Task Next_step_runs_an_outbound_task_from_lane_1_to_the_end_and_reports_it()
        {
            // An outbound task (type 2) from lane 1 with no end address, stepped until it reaches
            // 190.
            Dt_Task task = await _service.SendTask(2, "1", "");
            task = await _service.StepUntil(task, 190);

            var steps = (await Steps(task.TaskNum)).Select(Step);
            // The expected route runs from 100 to 110 on RGV110. Then come two conveyor legs, one
            // on RGV116 and one on RGV118, each passing 115, 120, 125 and 130. Then come 135 to
            // 150 at 1171 with no next address, and 190 last.
            Assert.Equal(new[]
            {
                "100 1111>1101 RGV110", "110 1111>1101 RGV110", "115 1101>1131 RGV116", "120 1101>1131 RGV116", "125 1101>1131 RGV116", "130 1101>1131 RGV116",
                "115 1131>1171 RGV118", "120 1131>1171 RGV118", "125 1131>1171 RGV118", "130 1131>1171 RGV118",
                "135 1171> RGV118", "140 1171> RGV118", "145 1171> RGV118", "150 1171> RGV118", "190 1171> RGV118"
            }, steps);
            // By 190 the upstream has been sent a result with type 2 and status 2.
            JsonElement result = ServiceFixture.Result(task.LJTaskNum);
            Assert.Equal((2, 2), (result.GetProperty("type").GetInt32(), result.GetProperty("status").GetInt32()));
            // A task at 190 refuses another step, and an unknown task id gets the not-found
            // message.
            Assert.Equal("任务状态错误，执行下一步失败", await Message($"/api/Task/NextStepeXecuted?taskid={task.TaskNum}"));
            Assert.Equal("未查询到任务", await Message("/api/Task/NextStepeXecuted?taskid=999999"));
        }

        [Theory]
        [InlineData("1", "225 1021>1081 RGV104", "245 1081>2001 RGV103")]
        [InlineData("3", "225 1021>1061 RGV104,225 1061>1091 RGV107", "245 1091>2003 RGV108")]
        public async Task Next_step_runs_an_inbound_task_along_the_route_of_its_target(string target, string childCarLegs, string motherCarLeg)
        {
            // Target 1 takes one child-car leg, 1021>1081 on RGV104, and then RGV103 to 2001.
            // Target 3 takes two legs, through 1061 on RGV104 and then to 1091 on RGV107, and then
            // RGV108 to 2003.
            Dt_Task task = await _service.SendTask(1, "1000", target);
            task = await _service.StepUntil(task, 290);

            var steps = (await Steps(task.TaskNum)).Select(Step).ToList();
            // x[..3] takes the three-digit state at the start of each step string. Every inbound
            // task starts with 200, 210, 215 and 220.
            Assert.Equal(new[] { 200, 210, 215, 220 }, steps.Take(4).Select(x => int.Parse(x[..3])));
            Assert.Equal(childCarLegs.Split(','), steps.Where(x => x.StartsWith("225")));
            Assert.Equal(motherCarLeg, Assert.Single(steps, x => x.StartsWith("245")));
            // At 290 a further manual step is refused.
            Assert.Equal("RGV部分任务已走位,不可往下执行", await Message($"/api/Task/NextStepeXecuted?taskid={task.TaskNum}"));
            await _service.Post("/api/Task/DeleteData", new[] { task.TaskId });
        }

        [Fact]
        public async Task Rollback_returns_to_the_step_before()
        {
            // The outbound task goes 115, 130 and back to 115, which puts it on its second
            // conveyor leg (1131>1171 on RGV118).
            Dt_Task outbound = await _service.StepUntil(await _service.SendTask(2, "1", ""), 115);
            outbound = await _service.StepUntil(outbound, 130);
            outbound = await _service.StepUntil(outbound, 115);
            // The inbound task stops at 240 on its first child-car leg, then moves on to the 225
            // that opens its second leg (1061>1091 on RGV107).
            Dt_Task inbound = await _service.StepUntil(await _service.SendTask(1, "1000", "3"), 240);
            inbound = await _service.StepUntil(inbound, 225);
            // The fresh task goes only from 200 to 210.
            Dt_Task fresh = await _service.StepUntil(await _service.SendTask(1, "1000", "1"), 210);

            foreach (Dt_Task task in new[] { outbound, inbound, fresh })
            {
                Assert.True((await _service.Post($"/api/Task/RollbackTaskStatusToLast?taskNum={task.TaskNum}")).GetProperty("status").GetBoolean());
            }

            // Rollback restores the previous recorded step's state, addresses, roadway and
            // RGVTaskType. The outbound task goes back to 130 on RGV116, the inbound task to 240
            // on RGV104, and the fresh task to its created state 200.
            Assert.Equal(("130", "1101", "1131", "RGV116", 2), Row(_service.Live(outbound.TaskNum)));
            Assert.Equal(("240", "1021", "1061", "RGV104", 2), Row(_service.Live(inbound.TaskNum)));
            Assert.Equal(("200", "1000", "", "RGV101", 1), Row(_service.Live(fresh.TaskNum)));
        }

        private static (string, string, string, string, int) Row(Dt_Task task) => (task.TaskState.ToString(), task.CurrentAddress, task.NextAddress, task.Roadway, task.RGVTaskType);

        [Fact]
        public async Task Rollback_without_steps_goes_to_creation_from_110_and_is_refused_otherwise()
        {
            // Rows inserted directly have no recorded steps to roll back to.
            Dt_Task at110 = _service.Insert(new Dt_Task { TaskType = 100, TaskState = 110, NextAddress = "1101" });
            Dt_Task at100 = _service.Insert(new Dt_Task { TaskType = 100, TaskState = 100, NextAddress = "1101" });

            await _service.Post($"/api/Task/RollbackTaskStatusToLast?taskNum={at110.TaskNum}");
            JsonElement refused = await _service.Post($"/api/Task/RollbackTaskStatusToLast?taskNum={at100.TaskNum}");

            // Without steps, a task at 110 drops to 100, while one already at 100 gets status
            // false and stays at 100.
            Assert.Equal(100, _service.Live(at110.TaskNum).TaskState);
            Assert.False(refused.GetProperty("status").GetBoolean());
            Assert.Equal(100, _service.Live(at100.TaskNum).TaskState);
        }

        [Theory]
        [InlineData(2, "1", 110, 197)]
        [InlineData(1, "1000", 215, 297)]
        public async Task A_suspended_task_recovers_the_state_it_had(int type, string start, int state, int suspended)
        {
            // Outbound at 110 suspends to 197, and inbound at 215 suspends to 297.
            Dt_Task task = await _service.StepUntil(await _service.SendTask(type, start, "1"), state);

            await _service.Post($"/api/Task/UpdateTaskExceptionMessage?taskNum={task.TaskNum}&message=blocked");
            Assert.Equal((suspended, "blocked"), (_service.Live(task.TaskNum).TaskState, _service.Live(task.TaskNum).ExceptionMessage));
            await _service.Post($"/api/Task/TaskStatusRecovery?taskNum={task.TaskNum}");

            // Recovery restores the exact earlier state and sets the exception message to an empty
            // string.
            Assert.Equal((state, ""), (_service.Live(task.TaskNum).TaskState, _service.Live(task.TaskNum).ExceptionMessage));
            // Once recovered, the task refuses a second recovery.
            Assert.StartsWith("该任务状态不可恢复", await Message($"/api/Task/TaskStatusRecovery?taskNum={task.TaskNum}"));
        }

        [Fact]
        public async Task An_operator_completes_or_cancels_a_task_by_hand_and_the_upstream_is_told()
        {
            // The name in the token is what the archive later records as Creater.
            string token = _service.Token(7, "operator7");
            Dt_Task completed = await _service.StepUntil(await _service.SendTask(1, "1000", "1"), 210);
            Dt_Task cancelled = await _service.SendTask(2, "2", "");

            // This manual step, taken with the token, moves the task from 210 to 215 and is
            // recorded with isManual true.
            await _service.Post($"/api/Task/NextStepeXecuted?taskid={completed.TaskNum}", null, token);
            await _service.Post($"/api/Task/CompletedManually?id={completed.TaskId}&CompletionType=1", null, token);
            // The outbound task is cancelled before it takes any step.
            await _service.Post($"/api/Task/MHWCSTaskCancel?id={cancelled.TaskId}", null, token);

            JsonElement manualStep = (await Steps(completed.TaskNum)).Last();
            Assert.StartsWith("人工手动", manualStep.GetProperty("description").GetString());
            Assert.True(manualStep.GetProperty("isManual").GetBoolean());
            Assert.Null(_service.Live(completed.TaskNum));
            Assert.Null(_service.Live(cancelled.TaskNum));
            Dt_Task_hty completedHistory = _service.History(completed.TaskNum);
            Dt_Task_hty cancelledHistory = _service.History(cancelled.TaskNum);
            // Completion archives the task at the state it reached, 215, and cancellation archives
            // at 198, both under the token's user name.
            Assert.Equal(("人工手动完成", "operator7", 215), (completedHistory.Remark, completedHistory.Creater, completedHistory.TaskState));
            Assert.Equal(("人工手动取消任务", "operator7", 198), (cancelledHistory.Remark, cancelledHistory.Creater, cancelledHistory.TaskState));
            // The upstream receives status 2 for the manual completion and status 3 for the
            // cancellation.
            Assert.Equal((2, "手动完成"), (ServiceFixture.Result(completed.LJTaskNum).GetProperty("status").GetInt32(), ServiceFixture.Result(completed.LJTaskNum).GetProperty("remark").GetString()));
            Assert.Equal((3, "任务取消"), (ServiceFixture.Result(cancelled.LJTaskNum).GetProperty("status").GetInt32(), ServiceFixture.Result(cancelled.LJTaskNum).GetProperty("remark").GetString()));
        }

        [Fact]
        public async Task Completing_or_cancelling_changes_nothing_when_the_upstream_does_not_answer()
        {
            Dt_Task task = await _service.SendTask(1, "1000", "1");
            // Binding port 0 and stopping at once yields a loopback port with nothing listening on
            // it, so calls to it fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _service.PointUpstreamAt($"http://127.0.0.1:{port}/");
            try
            {
                // Both operations need an answer from the upstream. Without one they return a
                // failure message and change nothing.
                Assert.Equal("任务完成失败！", await Message($"/api/Task/CompletedManually?id={task.TaskId}&CompletionType=1"));
                Assert.Equal("取消任务失败！", await Message($"/api/Task/MHWCSTaskCancel?id={task.TaskId}"));
            }
            finally
            {
                // Restored even when an assert fails, so the other tests keep a working upstream.
                _service.PointUpstreamAt(_service.Upstream);
            }
            Assert.NotNull(_service.Live(task.TaskNum));
            Assert.Null(_service.History(task.TaskNum));
        }

        [Fact]
        public async Task Deleted_tasks_are_archived_and_their_progress_still_reads()
        {
            // An outbound task from lane 3 stepped to 115, which records three steps and puts it
            // at 1121>1131.
            Dt_Task task = await _service.StepUntil(await _service.SendTask(2, "3", ""), 115);
            JsonElement live = (await _service.Post($"/api/TaskExecuteDetail/GetDetailInfo?taskNum={task.TaskNum}")).GetProperty("data");

            await _service.Post("/api/Task/DeleteData", new[] { task.TaskId });
            // The same progress query is read once from the live row and once after deletion has
            // moved the task to the archive.
            JsonElement archived = (await _service.Post($"/api/TaskExecuteDetail/GetDetailInfo?taskNum={task.TaskNum}")).GetProperty("data");

            Assert.Null(_service.Live(task.TaskNum));
            Assert.Equal((115, "1121"), (_service.History(task.TaskNum).TaskState, _service.History(task.TaskNum).CurrentAddress));
            foreach (JsonElement info in new[] { live, archived })
            {
                // Both views agree: lastIndex 3, a detailList of 11 entries even though only 3
                // steps are recorded, and the current and next addresses 1121 and 1131.
                Assert.Equal(3, info.GetProperty("lastIndex").GetInt32());
                Assert.Equal(11, info.GetProperty("detailList").GetArrayLength());
                Assert.Equal(("1121", "1131"), (info.GetProperty("currentAddress").GetString(), info.GetProperty("nextAddress").GetString()));
            }
            // The recorded steps stay readable after the task is deleted.
            Assert.Equal(3, (await Steps(task.TaskNum)).Count);
        }

        [Fact]
        public async Task Operators_change_delivery_address_RGV_type_and_abnormal_state()
        {
            // With no matching task the edit is refused with a message.
            Assert.Equal("未找到需要修改的任务，无需修改", await Message("/api/Task/UpdateDeliveryAddress?NextAddress=1091&tasktype=1"));
            // A held task (TaskType 200, state 300, empty NextAddress) is what the tasktype=1
            // address edit changes.
            Dt_Task held = _service.Insert(new Dt_Task { TaskType = 200, TaskState = 300, NextAddress = "" });
            Dt_Task task = await _service.SendTask(1, "1000", "1");

            await _service.Post("/api/Task/UpdateDeliveryAddress?NextAddress=1091&tasktype=1");
            // An RGVTaskType of 3 is stored as given, while 5 leaves the value at 0.
            await _service.Post($"/api/Task/UpdateRGVTasktype?taskNum={task.TaskNum}&RGVTasktype=3");
            int three = _service.Live(task.TaskNum).RGVTaskType;
            await _service.Post($"/api/Task/UpdateRGVTasktype?taskNum={task.TaskNum}&RGVTasktype=5");
            int other = _service.Live(task.TaskNum).RGVTaskType;
            // Abnormal handling sets state 296 and RGVTaskType 2.
            await _service.Post($"/api/Task/HandleInAbnormal?taskNum={task.TaskNum}");

            Assert.Equal("1091", _service.Live(held.TaskNum).NextAddress);
            Assert.Equal((3, 0), (three, other));
            Assert.Equal((296, 2), (_service.Live(task.TaskNum).TaskState, _service.Live(task.TaskNum).RGVTaskType));
            await _service.Post("/api/Task/DeleteData", new[] { held.TaskId });
        }

        [Fact]
        public async Task The_batch_records_one_step_per_task_and_none_when_one_is_unknown()
        {
            Dt_Task first = await _service.SendTask(1, "1000", "1");
            Dt_Task second = await _service.SendTask(1, "1000", "1");
            Dt_Task suspended = await _service.SendTask(2, "1", "");
            // Suspends the outbound task so its batch row can be told apart from the others.
            await _service.Post($"/api/Task/UpdateTaskExceptionMessage?taskNum={suspended.TaskNum}&message=blocked");
            var details = _service.Resolve<ITaskExecuteDetailService>();
            List<Dt_TaskExecuteDetail> BatchRows(Dt_Task task) => _service.Resolve<ITaskExecuteDetailRepository>().QueryData(x => x.TaskNum == task.TaskNum && x.Description == "batch");

            // One unknown task number (999999) makes the whole batch record nothing, even for the
            // two known tasks.
            details.AddTaskExecuteDetail(new List<int> { first.TaskNum, 999999, second.TaskNum }, "batch");
            Assert.All(new[] { first, second }, task => Assert.Empty(BatchRows(task)));
            details.AddTaskExecuteDetail(new List<int> { first.TaskNum, second.TaskNum, suspended.TaskNum }, "batch");

            // With all numbers known, each task gets one row, and IsNormal is false only for the
            // suspended task.
            Assert.All(new[] { first, second }, task => Assert.True(Assert.Single(BatchRows(task)).IsNormal));
            Assert.False(Assert.Single(BatchRows(suspended)).IsNormal);
        }

        [Fact]
        public void The_history_job_purges_rows_created_more_than_30_days_ago()
        {
            var history = _service.Resolve<ITask_HtyRepository>();
            // The two rows are 31 and 29 days old, one on each side of the 30-day cut, so the job
            // removes only the older one.
            var old = new Dt_Task_hty { TaskNum = 900001, CreateDate = DateTime.Now.AddDays(-31) };
            var recent = new Dt_Task_hty { TaskNum = 900002, CreateDate = DateTime.Now.AddDays(-29) };
            history.AddData(new List<Dt_Task_hty> { old, recent });

            _service.Resolve<ITask_HtyService>().Task_Hty_Job();

            Assert.Null(_service.History(900001));
            Assert.NotNull(_service.History(900002));
        }

        [Fact]
        public void The_stacker_queue_gives_the_lower_grade_then_the_older_task_unless_a_higher_one_needs_the_mother_car()
        {
            var queue = _service.Resolve<ITaskService>();
            // The lane matches tasks by Roadway through ChildPosiDeviceCode. The station is in
            // area 3, with mother car 9001.
            var lane = new AGVStation { ChildPosiDeviceCode = "RGVQ1" };
            var station = new AGVStation { Station_Area = 3, MotherCarDeviceCode = 9001, HCJStorageaddress = 9002 };
            Dt_Task older = _service.Insert(new Dt_Task { Roadway = "RGVQ1", RGVTaskType = 3, TaskState = 100, Grade = 5, CreateDate = DateTime.Now.AddMinutes(-5) });
            _service.Insert(new Dt_Task { Roadway = "RGVQ1", RGVTaskType = 3, TaskState = 100, Grade = 5 });
            Dt_Task urgent = _service.Insert(new Dt_Task { Roadway = "RGVQ1", RGVTaskType = 3, TaskState = 100, Grade = 3 });
            // The lower Grade wins, so urgent (Grade 3) comes before the two rows at Grade 5.
            Assert.Equal(urgent.TaskNum, queue.QueryStackerCraneTask(lane, station).TaskNum);
            _service.Resolve<ITaskRepository>().DeleteData(_service.Live(urgent.TaskNum));
            // With urgent gone, the row dated five minutes back beats the other Grade 5 row.
            Assert.Equal(older.TaskNum, queue.QueryStackerCraneTask(lane, station).TaskNum);

            // A Grade 1 task on another lane whose NextAddress is the station's
            // MotherCarDeviceCode, 9001.
            _service.Insert(new Dt_Task { Roadway = "RGVQ2", RGVTaskType = 3, TaskState = 100, Grade = 1, NextAddress = "9001" });

            // With that task present the lane gets nothing, and a station in area 2 gets nothing
            // either.
            Assert.Null(queue.QueryStackerCraneTask(lane, station));
            Assert.Null(queue.QueryStackerCraneTask(lane, new AGVStation { Station_Area = 2 }));
        }

        [Fact]
        public void The_mother_car_queries_find_an_outbound_task_under_way_at_110()
        {
            var queue = _service.Resolve<ITaskService>();
            Dt_Task underWay = _service.Insert(new Dt_Task { Roadway = "RGVQ3", RGVTaskType = 3, TaskState = 110, Grade = -1 });
            // A task on RGVQ3 at 110 is found both by ObtainMuChetaskbool given null and by
            // OutMothermaTask for that lane.
            Assert.Equal(underWay.TaskNum, queue.ObtainMuChetaskbool(null)?.TaskNum);
            Assert.Equal(underWay.TaskNum, queue.OutMothermaTask("RGVQ3")?.TaskNum);
            _service.Resolve<ITaskRepository>().DeleteData(_service.Live(underWay.TaskNum));
        }
    }
}
