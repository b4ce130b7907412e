/*
 * Smoke tests on the started service: an inbound task sent by the upstream is created with a
 * single recorded creation step, and every action listed for each controller has a route.
 */
using Xunit;

namespace DalreVan.Tests
{
    [Collection("service")]
    public class StartTests
    {
        private readonly ServiceFixture _service;

        public StartTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task An_inbound_task_from_the_upstream_is_created_with_its_first_step()
        {
            var task = await _service.SendTask(1, "1000", "1");

            // Upstream type 1 becomes TaskType 200 in state 200 on lane RGV101, with RGVTaskType
            // 1.
            Assert.Equal((200, 200, "RGV101", 1), (task.TaskType, task.TaskState, task.Roadway, task.RGVTaskType));
            var steps = (await _service.Post($"/api/TaskExecuteDetail/GetDetailDatas?taskNum={task.TaskNum}")).GetProperty("data");
            // Right after creation exactly one execution step exists, and it is the system's
            // create-task entry.
            Assert.Equal("系统自动流程，创建任务", Assert.Single(steps.EnumerateArray()).GetProperty("description").GetString());
        }

        [Theory]
        [InlineData("Task", "TaskInstruction,RgvStatus,StkPickPutStatus,StkErrorStatus,TaskCancel,StkRunStatus,UpdateDeliveryAddress,UpdateRGVTasktype,UpdateTaskExceptionMessage,TaskStatusRecovery,RollbackTaskStatusToLast,DeleteData,UpdateTaskStatus,HandleInAbnormal,CompletedManually,MHWCSTaskCancel,NextStepeXecuted")]
        [InlineData("TaskExecuteDetail", "GetDetailInfo,GetDetailDatas")]
        [InlineData("RgvOperation", "WriteInitialization,WriteRGVmokuai,ManualmovementRGV,WriteInReset,WriteOutReset,WriteOutbuttonpause,InWriteOutbuttonpause,WriteOuttouchstart,WriteInNormal,WriteInAbnormal,AQMReadAlarminform,ReadAlarminformation")]
        [InlineData("Rgvoperainform", "GetDeviceStatusDto,DeviceOperation,OneClickOperation")]
        public async Task Every_action_is_mapped(string controller, string actions)
        {
            using HttpClient client = _service.CreateClient();
            // Each action gets an empty JSON array. Only 404 counts as unmapped, so bad-request or
            // error replies to this input still pass.
            foreach (string action in actions.Split(','))
            {
                var response = await client.PostAsync($"/api/{controller}/{action}", new StringContent("[]", System.Text.Encoding.UTF8, "application/json"));
                Assert.NotEqual(System.Net.HttpStatusCode.NotFound, response.StatusCode);
            }
        }
    }
}
