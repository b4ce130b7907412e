/*
 * Exposes the recorded steps of one task, looked up by task number, as two POST endpoints under
 * api/TaskExecuteDetail/{action} that forward to ITaskExecuteDetailService.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_ITaskInfoService;
using Microsoft.AspNetCore.Mvc;

namespace DalreVan.Controllers
{
    [ApiController]
    [Route("api/TaskExecuteDetail/[action]")]
    public class TaskExecuteDetailController : ControllerBase
    {
        private readonly ITaskExecuteDetailService _service;

        public TaskExecuteDetailController(ITaskExecuteDetailService service)
        {
            _service = service;
        }

        [HttpPost] public WebResponseContent GetDetailInfo(int taskNum) => _service.GetDetailInfo(taskNum);
        [HttpPost] public WebResponseContent GetDetailDatas(int taskNum) => _service.GetDetailDatas(taskNum);
    }
}
