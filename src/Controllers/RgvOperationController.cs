/*
 * Exposes the RGV operator commands as POST endpoints under api/RgvOperation/{action}, one per
 * method name. Each action hands its arguments straight to the injected IRgvOperationService and
 * returns that service's reply unchanged. No state, checks or error handling live here, so any
 * validation belongs to the service.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_ITaskInfoService;
using Microsoft.AspNetCore.Mvc;

namespace DalreVan.Controllers
{
    [ApiController]
    [Route("api/RgvOperation/[action]")]
    public class RgvOperationController : ControllerBase
    {
        private readonly IRgvOperationService _service;

        public RgvOperationController(IRgvOperationService service)
        {
            _service = service;
        }

        /// <summary>
        /// Every SaveModel action binds the request's SaveModel and returns the service's
        /// WebResponseContent. The URL segment is the method name, so renaming a method changes its
        /// route.
        /// </summary>
        [HttpPost] public WebResponseContent WriteInitialization(SaveModel saveModel) => _service.WriteInitialization(saveModel);
        [HttpPost] public WebResponseContent WriteRGVmokuai(SaveModel saveModel) => _service.WriteRGVmokuai(saveModel);
        [HttpPost] public WebResponseContent ManualmovementRGV(SaveModel saveModel) => _service.ManualmovementRGV(saveModel);
        [HttpPost] public WebResponseContent WriteInReset(SaveModel saveModel) => _service.WriteInReset(saveModel);
        [HttpPost] public WebResponseContent WriteOutReset(SaveModel saveModel) => _service.WriteOutReset(saveModel);
        [HttpPost] public WebResponseContent WriteOutbuttonpause(SaveModel saveModel) => _service.WriteOutbuttonpause(saveModel);
        [HttpPost] public WebResponseContent InWriteOutbuttonpause(SaveModel saveModel) => _service.InWriteOutbuttonpause(saveModel);
        [HttpPost] public WebResponseContent WriteOuttouchstart(SaveModel saveModel) => _service.WriteOuttouchstart(saveModel);
        [HttpPost] public WebResponseContent WriteInNormal(SaveModel saveModel) => _service.WriteInNormal(saveModel);
        [HttpPost] public WebResponseContent WriteInAbnormal(SaveModel saveModel) => _service.WriteInAbnormal(saveModel);
        /// <summary>
        /// The only action that takes a plain int and answers with a bare bool instead of a
        /// WebResponseContent, so its caller receives no message on failure.
        /// </summary>
        [HttpPost] public bool AQMReadAlarminform(int tasktype) => _service.AQMReadAlarminform(tasktype);
        [HttpPost] public WebResponseContent ReadAlarminformation(SaveModel saveModel) => _service.ReadAlarminformation(saveModel);
    }
}
