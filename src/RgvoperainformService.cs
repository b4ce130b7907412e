/*
 * Lets callers watch and drive the RGV (rail-guided vehicle) and safety-door devices held in
 * Storage.Devices. GetDeviceStatusDto starts or stops up to three background loops: outbound,
 * inbound and safety door. Each loop pushes a fresh GetImmediateDeviceData snapshot to every
 * SignalR client every 30 seconds, and each request also returns its own snapshot. The loops and
 * requests share three run flags and three cancellation sources, guarded by _monitorLock.
 * DeviceOperation writes a command value to one device's PLC address, and OneClickOperation
 * repeats a command over a whole inbound or outbound group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_ISystemServices;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using Microsoft.AspNetCore.SignalR;

namespace DalreVan
{
    /// <summary>
    /// Holds the monitoring state in instance fields, so a stop request can only cancel loops that
    /// the same instance started. The task-history repository is passed through to ServiceBase.
    /// </summary>
    public class RgvoperainformService : ServiceBase<Dt_Task_hty, ITask_HtyRepository>, IRgvoperainformService
    {
        private readonly IAgvStationService _gvStationService;
        /// <summary>
        /// Used by each monitoring loop to open its own DI scope, which lives as long as the loop,
        /// and to resolve the hub context from it.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// True from the moment a start request launches the outbound loop until a stop request or
        /// the loop's own exit clears it. While it is true, a repeated start request launches
        /// nothing. The flags and token sources change only under _monitorLock.
        /// </summary>
        private bool _isOutboundMonitoring;
        /// <summary>
        /// Same rules as the outbound flag, for the loop started with type "inbound".
        /// </summary>
        private bool _isInboundMonitoring;
        /// <summary>
        /// Same rules as the outbound flag, for the loop started with type "safetydoor".
        /// </summary>
        private bool _isSafetyDoorMonitoring;
        /// <summary>
        /// Belongs to the most recently started outbound loop. Each start replaces it and a stop
        /// cancels it. When a loop ends, it compares its own token with this field to decide
        /// whether the flag is still its own to clear.
        /// </summary>
        private CancellationTokenSource _outboundCancellationTokenSource;
        private CancellationTokenSource _inboundCancellationTokenSource;
        private CancellationTokenSource _safetyDoorCancellationTokenSource;
        /// <summary>
        /// Makes the check of a flag and its change one step, so two requests that arrive together
        /// cannot both launch a loop for the same type.
        /// </summary>
        private readonly object _monitorLock = new object();

        /// <summary>
        /// Keeps the station service and the service provider. Only the provider is read by the
        /// methods below.
        /// </summary>
        public RgvoperainformService(ITask_HtyRepository BaseDal, IAgvStationService agvStationService, IServiceProvider serviceProvider) : base(BaseDal)
        {
            _gvStationService = agvStationService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// 设备状态数据接口
        /// </summary>
        public WebResponseContent GetDeviceStatusDto(int off, string monitorType = "outbound")
        {
            // 根据监控类型过滤设备
            var isOutboundMonitoring = monitorType == "outbound" || monitorType == "all";
            // "all" selects each of the three types. An unrecognised type selects none, so start
            // and stop do nothing for it. Its snapshot and status message still fall back to
            // outbound, so "xyz" with off=1 starts nothing and reports the outbound groups.
            var isInboundMonitoring = monitorType == "inbound" || monitorType == "all";
            var isSafetyDoorMonitoring = monitorType == "safetydoor" || monitorType == "all";

            // off=1 starts loops, off=0 stops them, and any other value, for example 2, only
            // reports the current flags and data.
            if (off == 1)
            {
                lock (_monitorLock)
                {
                    // 启动设备监控
                    if (isOutboundMonitoring && !_isOutboundMonitoring)
                    {
                        // The flag is set before Task.Run so that a repeated start, which checks
                        // this flag under the lock, sees the loop as running at once.
                        _isOutboundMonitoring = true;
                        _outboundCancellationTokenSource = new CancellationTokenSource();
                        // Fire-and-forget: the request does not wait for the loop, and the
                        // discarded task's outcome is not observed here.
                        _ = Task.Run(async () => await StartDeviceMonitoring(_outboundCancellationTokenSource.Token, "outbound"));
                    }
                
                    if (isInboundMonitoring && !_isInboundMonitoring)
                    {
                        _isInboundMonitoring = true;
                        _inboundCancellationTokenSource = new CancellationTokenSource();
                        _ = Task.Run(async () => await StartDeviceMonitoring(_inboundCancellationTokenSource.Token, "inbound"));
                    }

                    if (isSafetyDoorMonitoring && !_isSafetyDoorMonitoring)
                    {
                        _isSafetyDoorMonitoring = true;
                        _safetyDoorCancellationTokenSource = new CancellationTokenSource();
                        _ = Task.Run(async () => await StartDeviceMonitoring(_safetyDoorCancellationTokenSource.Token, "safetydoor"));
                    }
                }

                // The snapshot is read on the request thread, independently of any loop. The
                // message reflects the flags as they stand after the lock block.
                var deviceData = GetImmediateDeviceData(monitorType);
                var activeMonitors = GetMonitorStatusMessage(monitorType);
                return WebResponseContent.Instance.OK($"设备状态监控已启动 - {activeMonitors}", deviceData);
            }
            else if (off == 0)
            {
                // Stopping only clears flags and signals cancellation. The loop itself ends at its
                // next await.
                lock (_monitorLock)
                {
                    // 停止设备监控
                    if (isOutboundMonitoring && _isOutboundMonitoring)
                    {
                        // Clearing the flag here lets a new start launch a fresh loop at once,
                        // even before the old loop has exited. The token check at the loop's end
                        // keeps the old loop from clearing the new loop's flag.
                        _isOutboundMonitoring = false;
                        // Cancel makes the pending Task.Delay or SendAsync throw
                        // OperationCanceledException, which the loop catches before it breaks out.
                        _outboundCancellationTokenSource?.Cancel();
                    }
                
                    if (isInboundMonitoring && _isInboundMonitoring)
                    {
                        _isInboundMonitoring = false;
                        _inboundCancellationTokenSource?.Cancel();
                    }

                    if (isSafetyDoorMonitoring && _isSafetyDoorMonitoring)
                    {
                        _isSafetyDoorMonitoring = false;
                        _safetyDoorCancellationTokenSource?.Cancel();
                    }
                }

                var deviceData = GetImmediateDeviceData(monitorType);
                var activeMonitors = GetMonitorStatusMessage(monitorType);
                return WebResponseContent.Instance.OK($"设备状态监控已停止 - {activeMonitors}", deviceData);
            }
            else
            {
                // 返回当前监控状态和数据
                var deviceData = GetImmediateDeviceData(monitorType);
                // With off other than 0 or 1, the flags are left untouched.
                var activeMonitors = GetMonitorStatusMessage(monitorType);
                return WebResponseContent.Instance.OK($"设备状态监控当前状态 - {activeMonitors}", deviceData);
            }
        }

        /// <summary>
        /// 开始设备监控
        /// </summary>
        private async Task StartDeviceMonitoring(CancellationToken cancellationToken, string monitorType)
        {
            // The scope is disposed only when the method returns, that is after the loop has ended
            // and the flag has been updated.
            using var scope = _serviceProvider.CreateScope();
            var hubContext = scope.ServiceProvider.GetRequiredService<IHubContext<DeviceStatusHub>>();
            
            // Besides this check, the loop ends through the break in the
            // OperationCanceledException handler.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Reads the devices synchronously inside the async loop, so a slow PLC read
                    // delays the push by the same amount.
                    var deviceStatusData = GetImmediateDeviceData(monitorType);
                    // Clients receive an object with MonitorType and Devices, where Devices is the
                    // device-code to display-name to value map. Passing the token lets a stop
                    // interrupt a send that is still in progress.
                    await hubContext.Clients.All.SendAsync("ReceiveDeviceStatusUpdate", new { MonitorType = monitorType, Devices = deviceStatusData }, cancellationToken);
                    Console.WriteLine($"✅ {GetMonitorTypeDisplayName(monitorType)}设备数据推送完成，时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    // Waits 30 seconds between pushes. A cancellation during the wait throws, and
                    // the handler below then ends the loop.
                    await Task.Delay(30 * 1000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine($"{GetMonitorTypeDisplayName(monitorType)}设备监控已停止");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ {GetMonitorTypeDisplayName(monitorType)}设备监控异常: {ex.Message}");
                    // After any other error, the loop logs only the message, waits 5 seconds
                    // instead of 30 and tries again, so a failing device or hub does not end
                    // monitoring.
                    await Task.Delay(5 * 1000, cancellationToken);
                }
            }
            
            // 监控端停止时，更新对应的监控标志位
            // A flag that a newer loop took over, after a stop and a new start, is left to it.
            lock (_monitorLock)
            {
                // CancellationToken equality compares the source. After stop then start, the field
                // holds the new source, so the old loop's token differs and the new loop's flag
                // stays true.
                switch (monitorType)
                {
                    case "outbound":
                        if (_outboundCancellationTokenSource.Token == cancellationToken) _isOutboundMonitoring = false;
                        break;
                    case "inbound":
                        if (_inboundCancellationTokenSource.Token == cancellationToken) _isInboundMonitoring = false;
                        break;
                    case "safetydoor":
                        if (_safetyDoorCancellationTokenSource.Token == cancellationToken) _isSafetyDoorMonitoring = false;
                        break;
                }
            }
        }

        /// <summary>
        /// 获取即时设备数据
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> GetImmediateDeviceData(string monitorType = "all")
        {
            // 定义设备分组和对应的参数读取方法
            var deviceGroups = new Dictionary<string, List<string>>
            {
                { "MotherCar", new List<string> { "RGV112", "RGV110", "RGV114", "RGV115" } },        // 母车设备
                { "TransferCar", new List<string> { "RGV116", "RGV111" } },      // 传接车设备
                { "MaterialOut", new List<string> { "RGV118" } },        // 出料口设备
                { "InboundMotherCar", new List<string> { "RGV103", "RGV105", "RGV108", "RGV109" } },  // 入库母车设备
                { "InboundTransferCar", new List<string> { "RGV104", "RGV107" } },  // 入库传接车设备
                { "MaterialIn", new List<string> { "RGV101" } },          // 上料口设备
                { "SafetyDoor", new List<string> { "HCJ2000" } }          // 安全门设备
            };
            
            // 定义参数分组和对应的读取方法
            var parameterGroups = new Dictionary<string, List<(string DeviceProParamName, string DeviceProParamType, string DisplayName)>>
            {
                {
                    "TransferCar", new List<(string, string, string)>
                    {
                        ("RgvCraneAutoStatus", "RgvCraneAutoStatus", "工作模式"),
                        ("RGVCurrentlocation", "RGVCurrentlocation", "当前位置"),
                        ("RgvEquipmentStatus", "RgvEquipmentStatus", "有货状态"),
                        ("RGV_Targetaddress", "ReadDeviceCommand", "目标地址"),
                        ("RGV_Rgvtaskstutas", "RGV_Rgvtaskstutas", "任务状态"),
                        ("RGV_Rgvtaskid", "ReadDeviceCommand", "RGV任务编号"),
                        ("RGV_Faultcode", "ReadDeviceCommand", "故障代码"),
                        ("RGV_Risingsignalplace", "ReadDeviceCommand", "上升信号到位"),
                        ("RGV_Descentsignal", "ReadDeviceCommand", "下降信号到位"),
                        ("RGVInitialize", "RGVInitialize", "初始化未完成标志位")
                    }
                },
                {
                    "MotherCar", new List<(string, string, string)>
                    {
                        ("RgvCraneAutoStatus", "RgvCraneAutoStatus", "工作模式"),
                        ("RGVCurrentlocation", "RGVCurrentlocation", "当前位置"),
                        ("RgvEquipmentStatus", "RgvEquipmentStatus", "有货状态"),
                        ("RGV_Targetaddress", "ReadDeviceCommand", "目标地址"),
                        ("RGV_Rgvtaskstutas", "RGV_Rgvtaskstutas", "任务状态"),
                        ("RGV_Rgvtaskid", "ReadDeviceCommand", "RGV任务编号"),
                        ("RGV_Faultcode", "ReadDeviceCommand", "故障代码"),
                        ("RGVInitialize", "RGVInitialize", "初始化未完成标志位")
                    }
                },
                {
                    "MaterialOut", new List<(string, string, string)>
                    {
                        ("RgvCraneAutoStatus", "RgvCraneAutoStatus", "工作模式"),
                        ("RGVCurrentlocation", "RGVCurrentlocation", "当前位置"),
                        ("RgvEquipmentStatus", "RgvEquipmentStatus", "有货状态"),
                        ("RGV_Targetaddress", "ReadDeviceCommand", "目标地址"),
                        ("RGV_Rgvtaskstutas", "RGV_Rgvtaskstutas", "任务状态"),
                        ("RGV_Rgvtaskid", "ReadDeviceCommand", "RGV任务编号"),
                        ("RGV_Faultcode", "ReadDeviceCommand", "故障代码"),
                        ("RGV_Risingsignalplace", "ReadDeviceCommand", "上升信号到位"),
                        ("RGV_Descentsignal", "ReadDeviceCommand", "下降信号到位"),
                        ("RGV_Telescopicfork", "ReadDeviceCommand", "伸缩叉伸出信号"),
                        ("RGV_Retractionsignal", "ReadDeviceCommand", "伸缩叉缩回信号"),
                        ("RGV_Telescopicfork", "DeviceCommand", "伸出操作"),
                        ("RGVForkCurrentPosition", "RGVForkCurrentPosition", "当前位置（货叉）"),
                        ("RGVInitialize", "RGVInitialize", "初始化未完成标志位")
                    }
                },
                {
                    "MaterialIn", new List<(string, string, string)>
                    {
                        ("RgvCraneAutoStatus", "RgvCraneAutoStatus", "工作模式"),
                        ("RGVCurrentlocation", "RGVCurrentlocation", "当前位置"),
                        ("RgvEquipmentStatus", "RgvEquipmentStatus", "有货状态"),
                        ("RGV_Targetaddress", "ReadDeviceCommand", "目标地址"),
                        ("RGV_Rgvtaskstutas", "RGV_Rgvtaskstutas", "任务状态"),
                        ("RGV_Rgvtaskid", "ReadDeviceCommand", "RGV任务编号"),
                        ("RGV_Faultcode", "ReadDeviceCommand", "故障代码"),
                        ("RGV_Risingsignalplace", "ReadDeviceCommand", "上升信号到位"),
                        ("RGV_Descentsignal", "ReadDeviceCommand", "下降信号到位"),
                        ("RGV_Telescopicfork", "ReadDeviceCommand", "伸缩叉伸出信号"),
                        ("RGV_Retractionsignal", "ReadDeviceCommand", "伸缩叉缩回信号"),
                        ("RGV_Telescopicfork", "DeviceCommand", "伸出操作"),
                        ("RGVForkCurrentPosition", "RGVForkCurrentPosition", "当前位置（货叉）"),
                        ("RGVInitialize", "RGVInitialize", "初始化未完成标志位")
                    }
                },
                {
                    "InboundMotherCar", new List<(string, string, string)>
                    {
                        ("RgvCraneAutoStatus", "RgvCraneAutoStatus", "工作模式"),
                        ("RGVCurrentlocation", "RGVCurrentlocation", "当前位置"),
                        ("RgvEquipmentStatus", "RgvEquipmentStatus", "有货状态"),
                        ("RGV_Targetaddress", "ReadDeviceCommand", "目标地址"),
                        ("RGV_Rgvtaskstutas", "RGV_Rgvtaskstutas", "任务状态"),
                        ("RGV_Rgvtaskid", "ReadDeviceCommand", "RGV任务编号"),
                        ("RGV_Faultcode", "ReadDeviceCommand", "故障代码"),
                        ("RGVInitialize", "RGVInitialize", "初始化未完成标志位")
                    }
                },
                {
                    "InboundTransferCar", new List<(string, string, string)>
                    {
                        ("RgvCraneAutoStatus", "RgvCraneAutoStatus", "工作模式"),
                        ("RGVCurrentlocation", "RGVCurrentlocation", "当前位置"),
                        ("RgvEquipmentStatus", "RgvEquipmentStatus", "有货状态"),
                        ("RGV_Targetaddress", "ReadDeviceCommand", "目标地址"),
                        ("RGV_Rgvtaskstutas", "RGV_Rgvtaskstutas", "任务状态"),
                        ("RGV_Rgvtaskid", "ReadDeviceCommand", "RGV任务编号"),
                        ("RGV_Faultcode", "ReadDeviceCommand", "故障代码"),
                        ("RGV_Risingsignalplace", "ReadDeviceCommand", "上升信号到位"),
                        ("RGV_Descentsignal", "ReadDeviceCommand", "下降信号到位"),
                        ("RGVInitialize", "RGVInitialize", "初始化未完成标志位")
                    }
                },
                {
                    "SafetyDoor", new List<(string, string, string)>
                    {
                        ("IndicatorStatus", "ReadDeviceCommand", "安全门指示灯状态"),
                        ("DoorRequest", "ReadDeviceCommand", "安全门请求开门"),
                        ("PowerOffStatus", "ReadDeviceCommand", "安全门断电状态"),
                        ("EmergencyStopStatus", "ReadDeviceCommand", "安全门急停状态"),
                        ("SafetyLockStatus", "ReadDeviceCommand", "安全门锁状态"),
                        ("ResetStatus", "ReadDeviceCommand", "安全门复位状态"),
                        ("AlarmSummary", "DeviceCommand", "报警信息"),
                        ("OpenDoor", "DeviceCommand", "开门信息")
                    }
                }
            };

            // Outer key is a device code, or for the safety door a child code. Inner key is a
            // parameter's display name, and the value is the value read, or -1. In the tables
            // above, each tuple gives the parameter name and type used to look up the address,
            // then the display name. MaterialOut and MaterialIn list RGV_Telescopicfork twice,
            // once with type ReadDeviceCommand and once with DeviceCommand, under two different
            // display names. Both tables are rebuilt on every call.
            var result = new Dictionary<string, Dictionary<string, int>>();

            // 根据监控类型过滤设备分组
            var filteredDeviceGroups = deviceGroups.Where(group =>
            {
                // The default case matches "outbound", mirroring the fallback in the two status
                // helpers.
                switch (monitorType)
                {
                    case "outbound":
                        return group.Key == "MotherCar" || group.Key == "TransferCar" || group.Key == "MaterialOut";
                    case "inbound":
                        return group.Key == "MaterialIn" || group.Key == "InboundMotherCar" || group.Key == "InboundTransferCar";
                    case "safetydoor":
                        return group.Key == "SafetyDoor";
                    case "all":
                        return true;
                    default:
                        return group.Key == "MotherCar" || group.Key == "TransferCar" || group.Key == "MaterialOut";
                }
            }).ToDictionary(x => x.Key, x => x.Value);

            // 为每个分组的设备读取对应的参数
            foreach (var group in filteredDeviceGroups)
            {
                string groupName = group.Key;
                List<string> devices = group.Value;

                // 检查该分组是否有参数配置
                if (parameterGroups.ContainsKey(groupName))
                {
                    var parameters = parameterGroups[groupName];

                    foreach (string deviceChildCode in devices)
                    {
                        // A code with no device in Storage.Devices gives null, which matches
                        // neither type check and so ends in the empty-dictionary branch.
                        var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == deviceChildCode);
                        
                        // 处理SpeStackerCrane设备
                        if (device is SpeStackerCrane rgv)
                        {
                            // 创建该设备的参数字典
                            var deviceParameters = new Dictionary<string, int>();

                            // 为该分组的每个参数读取设备参数
                            foreach (var paramConfig in parameters)
                            {
                                // Each parameter is read on its own, so a failure only sets that
                                // one display name to -1. The other parameters of the device are
                                // still read.
                                try
                                {
                                    // 获取设备参数DTO
                                    var deviceProDTO = RgvOperationService.GetRGVDeviceProDTO(
                                        rgv,
                                        deviceChildCode,
                                        paramConfig.DeviceProParamName,
                                        paramConfig.DeviceProParamType);

                                    // A null DTO means no address is configured for this name and
                                    // type pair. The value is then -1, the same as after a failed
                                    // read, so -1 cannot tell the two cases apart.
                                    if (deviceProDTO != null)
                                    {
                                        // 读取设备参数值
                                        int paramValue = RgvOperationService.GetLine(rgv, deviceProDTO.DeviceProAddress);
                                        // 使用显示名称作为键
                                        deviceParameters[paramConfig.DisplayName] = paramValue;
                                    }
                                    else
                                    {
                                        // 参数配置不存在，使用默认值
                                        deviceParameters[paramConfig.DisplayName] = -1;
                                    }
                                }
                                catch (Exception)
                                {
                                    // 读取失败，使用默认值
                                    deviceParameters[paramConfig.DisplayName] = -1;
                                }
                            }

                            result[deviceChildCode] = deviceParameters;
                        }
                        // 处理CommonConveyorLine设备（安全门）
                        else if (device is CommonConveyorLine commonConveyorLine)
                        {
                            // 为安全门的各子设备分别读取参数
                            var virtualChildDevices = new List<string> { "AQM001", "AQM002", "AQM003" };
                            // The single HCJ2000 device is reported as three entries. The result
                            // holds the keys AQM001, AQM002 and AQM003, each with the eight
                            // safety-door parameters, and no key named HCJ2000.
                            foreach (string virtualChildCode in virtualChildDevices)
                            {
                                // 创建该子设备的参数字典
                                var deviceParameters = new Dictionary<string, int>();

                                // 为该分组的每个参数读取设备参数
                                foreach (var paramConfig in parameters)
                                {
                                    try
                                    {
                                        // 获取设备参数DTO
                                        var deviceProDTO = GetSafetyDoorDeviceProDTO(
                                            commonConveyorLine,
                                            virtualChildCode,
                                            paramConfig.DeviceProParamName,
                                            paramConfig.DeviceProParamType);

                                        if (deviceProDTO != null)
                                        {
                                            // 读取设备参数值
                                            int paramValue = ReadCommonConveyorLineData(commonConveyorLine, deviceProDTO.DeviceProAddress);
                                            // 使用显示名称作为键
                                            deviceParameters[paramConfig.DisplayName] = paramValue;
                                        }
                                        else
                                        {
                                            // 参数配置不存在，使用默认值
                                            deviceParameters[paramConfig.DisplayName] = -1;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // 读取失败，使用默认值
                                        deviceParameters[paramConfig.DisplayName] = -1;
                                    }
                                }

                                result[virtualChildCode] = deviceParameters;
                            }
                        }
                        // 处理其他类型设备 - 使用空字典
                        else
                        {
                            // An unknown or unsupported device still appears under its code, with
                            // no parameters, so clients can see that it was asked for.
                            var deviceParameters = new Dictionary<string, int>();
                            result[deviceChildCode] = deviceParameters;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 获取监控状态消息
        /// </summary>
        private string GetMonitorStatusMessage(string monitorType)
        {
            // Reads the flags without taking the lock, so a message built during a concurrent
            // start or stop may show the state from just before that change.
            switch (monitorType)
            {
                case "outbound":
                    return $"出库监控: {(_isOutboundMonitoring ? "运行中" : "已停止")}";
                case "inbound":
                    return $"入库监控: {(_isInboundMonitoring ? "运行中" : "已停止")}";
                case "safetydoor":
                    return $"安全门监控: {(_isSafetyDoorMonitoring ? "运行中" : "已停止")}";
                case "all":
                    return $"出库监控: {(_isOutboundMonitoring ? "运行中" : "已停止")}, 入库监控: {(_isInboundMonitoring ? "运行中" : "已停止")}, 安全门监控: {(_isSafetyDoorMonitoring ? "运行中" : "已停止")}";
                default:
                    return $"出库监控: {(_isOutboundMonitoring ? "运行中" : "已停止")}";
            }
        }

        /// <summary>
        /// 获取监控类型显示名称
        /// </summary>
        private string GetMonitorTypeDisplayName(string monitorType)
        {
            // Used only in the console log lines written by the monitoring loop.
            switch (monitorType)
            {
                case "outbound":
                    return "出库";
                case "inbound":
                    return "入库";
                case "safetydoor":
                    return "安全门";
                case "all":
                    return "全部";
                default:
                    return "出库";
            }
        }
        /// <summary>
        /// 获取共享输送线参数
        /// </summary>
        public static int ReadCommonConveyorLineData(CommonConveyorLine conveyorLine, string DeviceProDataBlock)
        {
            // Reads a 16-bit short and widens it to int, so values lie in -32768..32767. The
            // string argument is a DTO's DeviceProAddress.
            return conveyorLine.Communicator.Read<short>(DeviceProDataBlock);
        }

        /// <summary>
        /// 获取安全门设备参数DTO
        /// </summary>
        public static DeviceProDTO GetSafetyDoorDeviceProDTO(CommonConveyorLine conveyorLine,
            string deviceChildCode,
            string DeviceProParamName,
            string DeviceProParamType)
        {
            // Returns the first DTO that matches all three fields, or null when none does.
            // GetImmediateDeviceData turns that null into -1.
            return conveyorLine.DeviceProDTOs.FirstOrDefault(x => x.DeviceChildCode == deviceChildCode
            && x.DeviceProParamName == DeviceProParamName && x.DeviceProParamType == DeviceProParamType);
        }

        /// <summary>
        /// 设备操作
        /// </summary>
        public WebResponseContent DeviceOperation(string deviceName, string operationType, int parameter)
        {
            WebResponseContent content = new WebResponseContent();

            // Devices are matched by exact DeviceCode. The device name also serves as the child
            // code in every parameter lookup below.
            var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == deviceName);
            if (device == null)
                return content.Error("未找到此设备");

            SpeStackerCrane JYRGV = (SpeStackerCrane)device;
            string strNameOX = null;
            string strNameType = null;
            // Each case below sets the parameter name, the type and the value for the single write
            // at the end. This initial value is replaced by every listed case.
            int intValue = 1002011;

            try
            {
                switch (operationType)
                {
                    // Writes, in this order: task type 3, working mode 1, task type 4 at the same
                    // address, then RGV_taskcomplete 1. Only after that does the final write set
                    // RGV_Resetoperation to 1.
                    case "cs":
                        var rgvtasktypetOX = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, "RGV_RGVtasktypet", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, rgvtasktypetOX.DeviceProAddress, 3);
                        var DWorkingmodeOX = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, "RGV_DWorkingmode", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, DWorkingmodeOX.DeviceProAddress, 1);
                        RgvOperationService.RgvSetLine(JYRGV, rgvtasktypetOX.DeviceProAddress, 4);
                        var taskcompleteOX = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, "RGV_taskcomplete", "RGV_taskcomplete");
                        RgvOperationService.RgvSetLine(JYRGV, taskcompleteOX.DeviceProAddress, 1);
                        strNameOX = "RGV_Resetoperation";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;
                    case "sd":
                        strNameOX = "RGV_DWorkingmode";
                        strNameType = "DeviceCommand";
                        intValue = 0;
                        break;
                    case "zd":
                        strNameOX = "RGV_DWorkingmode";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;
                    // The cases "ss", "xj" and "dz" write the caller's parameter. Every other case
                    // writes a fixed value and ignores the parameter.
                    case "ss":
                        strNameOX = "RGV_Risingsignalplace";
                        strNameType = "DeviceCommand";
                        intValue = parameter;
                        break;
                    case "xj":
                        strNameOX = "RGV_Descentsignal";
                        strNameType = "DeviceCommand";
                        intValue = parameter;
                        break;
                    // First writes task type 3, then 30001 to both task-ID fields. The target
                    // location, which is the parameter, is written last by the common write below.
                    case "dz":
                        strNameOX = "RGV_RGVTasklocationt";
                        strNameType = "DeviceCommand";
                        intValue = parameter;
                        var rgvtasktypet = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, "RGV_RGVtasktypet", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, rgvtasktypet.DeviceProAddress, 3);
                        var rgvtaskidt = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, "RGV_Rgvtaskidt", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, rgvtaskidt.DeviceProAddress, 30001);
                        var rgvLanjiantaskidt = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, "RGV_Lanjiantaskidt", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, rgvLanjiantaskidt.DeviceProAddress, 30001);
                        break;
                    case "kld":
                        strNameOX = "RGV_Shieldradar";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;
                    case "gld":
                        strNameOX = "RGV_Shieldradar";
                        strNameType = "DeviceCommand";
                        intValue = 0;
                        break;
                    case "fw":
                        strNameOX = "RGV_Resetoperation";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;
                }


                var dto = RgvOperationService.GetRGVDeviceProDTO(JYRGV, deviceName, strNameOX, strNameType);
                // The value is cast to short, so in the default unchecked context a parameter such
                // as 40000 is written as -25536.
                RgvOperationService.RgvSetLine(JYRGV, dto.DeviceProAddress,(short)intValue);

                return content.OK("设备操作成功", null);
            }
            catch (Exception)
            {
                // Any failure in the lookups or writes gives the same generic error, and the
                // exception text is dropped. Writes made before the failure are not undone.
                return content.Error($"设备操作失败");
            }

        }

        /// <summary>
        /// 一键操作 - 批量操作同组所有设备
        /// </summary>
        public WebResponseContent OneClickOperation(string monitorType, string operationType)
        {
            // Unlike GetDeviceStatusDto, this method compares the monitor type with capitalised
            // "Inbound" and "Outbound".
            WebResponseContent content = new WebResponseContent();
            // 设备分组 - 根据monitorType确定要操作的设备
            List<string> Devices = new List<string>();
            // Any other value, including lowercase "inbound", leaves the list empty, so the lookup
            // below finds nothing and the method returns the "not found" error.
            if (monitorType == "Inbound")
            {
                // Lists the same codes as the InboundMotherCar, InboundTransferCar and MaterialIn
                // groups in GetImmediateDeviceData.
                Devices = new List<string> {
                    "RGV103", "RGV105", "RGV108", "RGV109",
                    "RGV104", "RGV107",
                    "RGV101" };
            }
            else if (monitorType == "Outbound")
            {
                // Lists the same codes as the MotherCar, TransferCar and MaterialOut groups in
                // GetImmediateDeviceData.
                Devices = new List<string> {
                    "RGV112", "RGV110", "RGV114", "RGV115",
                    "RGV116", "RGV111",
                    "RGV118" };
            }
           

            try
            {
                // Devices are processed in Storage.Devices order, not in list order. Listed codes
                // with no stored device are skipped without notice.
                var JYRGVList = Storage.Devices
                    .Where(x => Devices.Contains(x.DeviceCode))
                    .ToList();
                                 
                if (JYRGVList == null || !JYRGVList.Any())
                    return content.Error("未找到相关设备");

                string strNameOX = null;
                string strNameType = null;
                int intValue = 1002011;

                // "init" and "reset" choose the same final write, RGV_Resetoperation = 1. Only
                // "init" also runs the per-device sequence below.
                switch (operationType)
                {
                    case "init":
                        strNameOX = "RGV_Resetoperation";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;

                    case "reset":
                        strNameOX = "RGV_Resetoperation";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;
                    case "start":
                        strNameOX = "RGV_DWorkingmode";
                        strNameType = "DeviceCommand";
                        intValue = 1;
                        break;
                    case "stop":
                        strNameOX = "RGV_DWorkingmode";
                        strNameType = "DeviceCommand";
                        intValue = 0;
                        break;
                }

               

                // 循环操作每个设备
                foreach (var rgvDevice in JYRGVList)
                {
                    SpeStackerCrane JYRGV = (SpeStackerCrane)rgvDevice;

                    // 对所有设备执行初始化操作
                    if (operationType == "init")
                    {
                        var rgvtasktypetOX = RgvOperationService.GetRGVDeviceProDTO(JYRGV, JYRGV.DeviceCode, "RGV_RGVtasktypet", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, rgvtasktypetOX.DeviceProAddress, 3);
                        var DWorkingmodeOX = RgvOperationService.GetRGVDeviceProDTO(JYRGV, JYRGV.DeviceCode, "RGV_DWorkingmode", "DeviceCommand");
                        RgvOperationService.RgvSetLine(JYRGV, DWorkingmodeOX.DeviceProAddress, 1);
                        RgvOperationService.RgvSetLine(JYRGV, rgvtasktypetOX.DeviceProAddress, 4);
                        var taskcompleteOX = RgvOperationService.GetRGVDeviceProDTO(JYRGV, JYRGV.DeviceCode, "RGV_taskcomplete", "RGV_taskcomplete");
                        RgvOperationService.RgvSetLine(JYRGV, taskcompleteOX.DeviceProAddress, 1);
                    }

                    // Looks up the address for each device separately, using the device's own code
                    // as the child code.
                    var dto = RgvOperationService.GetRGVDeviceProDTO(JYRGV, JYRGV.DeviceCode, strNameOX, strNameType);
                    RgvOperationService.RgvSetLine(JYRGV, dto.DeviceProAddress, (short)intValue);
                }

                // Devices are written one after another. If one fails, the earlier devices keep
                // their new values, the later ones are never written, and the catch returns an
                // error.
                return content.OK("设备操作成功", null);
            }
            catch (Exception)
            {
                return content.Error($"设备操作失败");

            }
        }
    }
}
