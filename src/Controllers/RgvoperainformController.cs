/*
 * Maps the device-status and device-operation POST calls under api/Rgvoperainform/{action} onto
 * IRgvoperainformService, passing simple parameters through and returning its WebResponseContent
 * unchanged.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_ITaskInfoService;
using Microsoft.AspNetCore.Mvc;

namespace DalreVan.Controllers
{
    [ApiController]
    [Route("api/Rgvoperainform/[action]")]
    public class RgvoperainformController : ControllerBase
    {
        private readonly IRgvoperainformService _service;

        public RgvoperainformController(IRgvoperainformService service)
        {
            _service = service;
        }

        /// <summary>
        /// When the caller leaves monitorType out, it falls back to "outbound". The service decides
        /// what off selects.
        /// </summary>
        [HttpPost] public WebResponseContent GetDeviceStatusDto(int off, string monitorType = "outbound") => _service.GetDeviceStatusDto(off, monitorType);
        [HttpPost] public WebResponseContent DeviceOperation(string deviceName, string operationType, int parameter) => _service.DeviceOperation(deviceName, operationType, parameter);
        [HttpPost] public WebResponseContent OneClickOperation(string monitorType, string operationType) => _service.OneClickOperation(monitorType, operationType);
    }
}
