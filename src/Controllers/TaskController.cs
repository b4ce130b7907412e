/*
 * Serves the task endpoints under api/Task/{action}, each a one-line pass-through to ITaskService.
 * The first five actions take the upstream's DTO envelopes and answer with ExpoReverse or
 * RGVStoResponse, which use the code/msg shape. The rest are operator-screen calls that answer
 * with WebResponseContent. The controller itself checks and stores nothing.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_DTO.TaskInfo;
using DORDEBEXWCS_ITaskInfoService;
using Microsoft.AspNetCore.Mvc;

namespace DalreVan.Controllers
{
    [ApiController]
    [Route("api/Task/[action]")]
    public class TaskController : ControllerBase
    {
        private readonly ITaskService _service;

        public TaskController(ITaskService service)
        {
            _service = service;
        }

        /// <summary>
        /// Upstream-facing group: bodies are the DTO classes, and replies carry code and msg rather
        /// than Status and Message.
        /// </summary>
        [HttpPost] public ExpoReverse TaskInstruction(ExpoTaskDTO expoTask) => _service.TaskInstruction(expoTask);
        [HttpPost] public RGVStoResponse RgvStatus(StatusqueryReception statusquery) => _service.RgvStatus(statusquery);
        [HttpPost] public ExpoReverse StkPickPutStatus(SCstatusReception sCstatus) => _service.StkPickPutStatus(sCstatus);
        [HttpPost] public ExpoReverse StkErrorStatus(SCErrorStatusReception sCErrorStatus) => _service.StkErrorStatus(sCErrorStatus);
        [HttpPost] public ExpoReverse TaskCancel(TaskcanceledReception taskcanceled) => _service.TaskCancel(taskcanceled);
        /// <summary>
        /// Operator-facing group: under [ApiController], scalar parameters without a binding
        /// attribute are bound from the query string, not from the body.
        /// </summary>
        [HttpPost] public WebResponseContent StkRunStatus() => _service.StkRunStatus();
        [HttpPost] public WebResponseContent UpdateDeliveryAddress(string NextAddress, int tasktype) => _service.UpdateDeliveryAddress(NextAddress, tasktype);
        [HttpPost] public WebResponseContent UpdateRGVTasktype(int taskNum, int RGVTasktype) => _service.UpdateRGVTasktype(taskNum, RGVTasktype);
        [HttpPost] public WebResponseContent UpdateTaskExceptionMessage(int taskNum, string message) => _service.UpdateTaskExceptionMessage(taskNum, message);
        [HttpPost] public WebResponseContent TaskStatusRecovery(int taskNum) => _service.TaskStatusRecovery(taskNum);
        [HttpPost] public WebResponseContent RollbackTaskStatusToLast(int taskNum) => _service.RollbackTaskStatusToLast(taskNum);
        /// <summary>
        /// keys is the only body-bound parameter in this group. With System.Text.Json its elements
        /// arrive as JsonElement values, and the service receives them unconverted.
        /// </summary>
        [HttpPost] public WebResponseContent DeleteData([FromBody] object[] keys) => _service.DeleteData(keys);
        [HttpPost] public WebResponseContent UpdateTaskStatus(int taskNum) => _service.UpdateTaskStatus(taskNum);
        [HttpPost] public WebResponseContent HandleInAbnormal(int taskNum) => _service.HandleInAbnormal(taskNum);
        [HttpPost] public WebResponseContent CompletedManually(int id, int CompletionType) => _service.CompletedManually(id, CompletionType);
        [HttpPost] public WebResponseContent MHWCSTaskCancel(int id) => _service.MHWCSTaskCancel(id);
        [HttpPost] public WebResponseContent NextStepeXecuted(int taskid) => _service.NextStepeXecuted(taskid);
    }
}
