/*
 * Sends short command values to RGV devices, reads their fault codes through the communicators
 * held in Storage.Devices, and moves waiting inbound task records to a new state. Each device
 * operation finds a device by code and casts it to SpeStackerCrane. It then finds a DeviceProDTO
 * by child code, parameter name and parameter type, and reads or writes a short at that entry's
 * address through GetLine or RgvSetLine. Single-device methods take the device code from
 * saveModel.DelKeys[0]. Group methods loop over station lists from the AGV station service and
 * skip codes that are not in Storage.Devices. Fault reads either poll a fixed in-side or out-side
 * device list, or turn one device's code into a message using one of three tables chosen by device
 * code.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_ISystemServices;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using System.Linq;
using System.Collections.Generic;
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using System;

namespace DalreVan
{
    /// <summary>
    /// The BaseDal is passed to ServiceBase over the history table, but task state changes in this
    /// class go through _taskRepository instead.
    /// </summary>
    public class RgvOperationService : ServiceBase<Dt_Task_hty, ITask_HtyRepository>, IRgvOperationService
    {
        /// <summary>
        /// Gives the station lists whose ChildPosiDeviceCode values name the devices that the group
        /// reset, pause and touch methods write to.
        /// </summary>
        private readonly IAgvStationService _gvStationService;
        /// <summary>
        /// The live task table that WriteInNormal and WriteInAbnormal read and update.
        /// </summary>
        private readonly ITaskRepository _taskRepository;
        public RgvOperationService(ITask_HtyRepository BaseDal, IAgvStationService agvStationService, ITaskRepository taskRepository) : base(BaseDal)
        {
            _gvStationService = agvStationService;
            _taskRepository = taskRepository;
        }
        //初始化按钮
        public WebResponseContent WriteInitialization(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            // DelKeys must hold at least one element, or indexing throws before any write happens.
            string DeviceName = saveModel.DelKeys[0].ToString();
            // If no device matches, Commonstacker is null and the first lookup below throws a
            // NullReferenceException. A device of another type makes the cast throw
            // InvalidCastException.
            SpeStackerCrane Commonstacker = (SpeStackerCrane)Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
            // The writes happen in a fixed order: task type 3, reset 1, working mode 1, task type
            // 4, task complete 1.
            DeviceProDTO RGVtaskaddress = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_RGVtasktypet", "DeviceCommand");
            RgvSetLine(Commonstacker, RGVtaskaddress.DeviceProAddress, 3);

            DeviceProDTO ResetstateDWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Resetoperation", "DeviceCommand");
            RgvSetLine(Commonstacker, ResetstateDWorking.DeviceProAddress, 1);

            DeviceProDTO DWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_DWorkingmode", "DeviceCommand");
            RgvSetLine(Commonstacker, DWorking.DeviceProAddress, 1);

            // Reuses the address found at the start, so the task type ends at 4 after the earlier
            // write of 3.
            RgvSetLine(Commonstacker, RGVtaskaddress.DeviceProAddress, 4);

            // This entry is registered under the parameter type "RGV_taskcomplete", not
            // "DeviceCommand", so the lookup must use that type or it returns null.
            DeviceProDTO RGVtaskcomplete = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_taskcomplete", "RGV_taskcomplete");
            RgvSetLine(Commonstacker, RGVtaskcomplete.DeviceProAddress, 1);
            // RgvSetLine's bool results are ignored, so OK is returned even if a write reports
            // failure.
            return content.OK();
        }
        //模块上下线
        public WebResponseContent WriteRGVmokuai(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            string DeviceName = saveModel.DelKeys[0].ToString();
            // DelKeys[1] picks which parameter to write and DelKeys[2] holds the value to write.
            string Onlineoroffline = saveModel.DelKeys[1].ToString();
            // short.Parse throws FormatException on non-numeric text and OverflowException outside
            // -32768..32767, before any device write.
            short line = short.Parse(saveModel.DelKeys[2].ToString());
            SpeStackerCrane Commonstacker = (SpeStackerCrane)Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
            // "1" writes working mode, "2" reset, "3" task complete and "4" task type. Any other
            // selector writes nothing and still returns OK. For example, DelKeys
            // ["RGV110","2","0"] writes 0 to RGV110's RGV_Resetoperation address.
            switch (Onlineoroffline)
            {
                case "1":
                    DeviceProDTO RgvAutotask = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_DWorkingmode", "DeviceCommand");
                    RgvSetLine(Commonstacker, RgvAutotask.DeviceProAddress, line);
                    break;
                case "2":
                    DeviceProDTO RgvResetstate = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Resetoperation", "DeviceCommand");
                    RgvSetLine(Commonstacker, RgvResetstate.DeviceProAddress, line);
                    break;
                case "3":
                    DeviceProDTO RGVtaskcompletet = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_taskcomplete", "RGV_taskcomplete");
                    RgvSetLine(Commonstacker, RGVtaskcompletet.DeviceProAddress, line);
                    break;
                case "4":
                    DeviceProDTO RGVtaskaddress = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_RGVtasktypet", "DeviceCommand");
                    RgvSetLine(Commonstacker, RGVtaskaddress.DeviceProAddress, line);
                    break;
            }
            return content.OK();
        }
        //手动移动RGV
        public WebResponseContent ManualmovementRGV(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            string DeviceName = saveModel.DelKeys[0].ToString();
            // The target location the RGV is sent to, parsed as a short with the same overflow and
            // format rules as the other parsed values.
            short line = short.Parse(saveModel.DelKeys[1].ToString());
            SpeStackerCrane Commonstacker = (SpeStackerCrane)Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
            DeviceProDTO RGVtasktypet = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_RGVtasktypet", "DeviceCommand");
            // Task type 3 is written first, then the location, then the same constant to both task
            // id parameters.
            RgvSetLine(Commonstacker, RGVtasktypet.DeviceProAddress, 3);
            DeviceProDTO RGVTasklocation = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_RGVTasklocationt", "DeviceCommand");
            RgvSetLine(Commonstacker, RGVTasklocation.DeviceProAddress, line);
            DeviceProDTO RGVtaskidt = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Rgvtaskidt", "DeviceCommand");
            // 30001 fits in a short, so the Write<short> call gets it unchanged.
            RgvSetLine(Commonstacker, RGVtaskidt.DeviceProAddress, 30001);
            DeviceProDTO RGVsidetaskidt = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Lanjiantaskidt", "DeviceCommand");
            RgvSetLine(Commonstacker, RGVsidetaskidt.DeviceProAddress, 30001);
            // OK is returned whatever the four writes reported.
            return content.OK();

        }
        //重置按钮 入
        public WebResponseContent WriteInReset(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            // Only stations from GetInStroller are touched. A device code missing from
            // Storage.Devices is skipped silently.
            var agvStation = _gvStationService.GetInStroller();
            foreach (var items in agvStation)
            {
                string DeviceName = items.ChildPosiDeviceCode;
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
                if (device != null)
                {
                    SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
                    DeviceProDTO ResetstateDWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Resetoperation", "DeviceCommand");
                    // The in-side reset writes 1 to RGV_Resetoperation, while WriteOutReset writes
                    // 0 to the same parameter on out-side devices.
                    RgvSetLine(Commonstacker, ResetstateDWorking.DeviceProAddress, 1);
                }
            }
            return content.OK();
        }
        //重置按钮 出
        public WebResponseContent WriteOutReset(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            // Walks the out-side station list and writes to each device that is found.
            var agvStation = _gvStationService.GetOutStroller();
            foreach (var items in agvStation)
            {
                string DeviceName = items.ChildPosiDeviceCode;
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
                if (device != null)
                {
                    SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
                    DeviceProDTO ResetstateDWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Resetoperation", "DeviceCommand");
                    // Writes 0 to RGV_Resetoperation. WriteInitialization and WriteInReset write 1
                    // to this parameter.
                    RgvSetLine(Commonstacker, ResetstateDWorking.DeviceProAddress, 0);
                }
            }
            return content.OK();
        }
        //暂停按钮OUT
        public WebResponseContent WriteOutbuttonpause(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            // Pause writes 0 to the working-mode parameter of every found out-side device.
            // WriteOuttouchstart writes 1 to the same parameter.
            var agvStation = _gvStationService.GetOutStroller();
            foreach (var items in agvStation)
            {
                string DeviceName = items.ChildPosiDeviceCode;
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
                if (device != null)
                {
                    SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
                    DeviceProDTO DWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_DWorkingmode", "DeviceCommand");
                    RgvSetLine(Commonstacker, DWorking.DeviceProAddress, 0);
                }
            }
            return content.OK();
        }

        public WebResponseContent InWriteOutbuttonpause(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            // The same pause write as WriteOutbuttonpause, but the station list comes from
            // InGetOutStroller.
            var agvStation = _gvStationService.InGetOutStroller();
            foreach (var items in agvStation)
            {
                string DeviceName = items.ChildPosiDeviceCode;
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
                if (device != null)
                {
                    SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
                    DeviceProDTO DWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_DWorkingmode", "DeviceCommand");
                    // Working mode 0 is the same value the out-side pause writes.
                    RgvSetLine(Commonstacker, DWorking.DeviceProAddress, 0);
                }
            }
            return content.OK();
        }
        //触控开启OUT
        public WebResponseContent WriteOuttouchstart(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            // Restarts what WriteOutbuttonpause stopped by writing 1 to the same working-mode
            // parameter on the same station list.
            var agvStation = _gvStationService.GetOutStroller();

            foreach (var items in agvStation)
            {
                string DeviceName = items.ChildPosiDeviceCode;
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
                if (device != null)
                {
                    SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
                    DeviceProDTO DWorking = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_DWorkingmode", "DeviceCommand");
                    // Devices missing from Storage.Devices are skipped, so the response is OK even
                    // if nothing was written.
                    RgvSetLine(Commonstacker, DWorking.DeviceProAddress, 1);
                }
            }
            return content.OK();
        }
        /// <summary>
        /// Returns null when no entry matches all three keys: child code, parameter name and
        /// parameter type. deviceChildCode is compared with DeviceChildCode, and every caller passes the
        /// device code here.
        /// </summary>
        public static DeviceProDTO GetRGVDeviceProDTO(SpeStackerCrane Commonstacker, string deviceChildCode, string DeviceProParamName, string DeviceProParamType)
        {
            // Callers read DeviceProAddress straight from the result, so a missing entry surfaces
            // there as a NullReferenceException.
            return Commonstacker.DeviceProDTOs.FirstOrDefault(x => x.DeviceChildCode == deviceChildCode && x.DeviceProParamName == DeviceProParamName && x.DeviceProParamType == DeviceProParamType);
        }

        /// <summary>
        /// Reads one short at the given address and widens it to int. The name aside, it can read
        /// any address.
        /// </summary>
        public static int GetLine(SpeStackerCrane Commonstacker, string DeviceProDataBlock)
        {
            return Commonstacker.Communicator.Read<short>(DeviceProDataBlock);
        }
        /// <summary>
        /// Returns the communicator's Write result. No method in this class checks it.
        /// </summary>
        public static bool RgvSetLine(SpeStackerCrane Commonstacker, string DeviceProDataBlock, short rgvvalues)
        {
            return Commonstacker.Communicator.Write<short>(DeviceProDataBlock, rgvvalues);
        }
        //正常入放行 放入和排除
        public WebResponseContent WriteInNormal(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            try
            {
                // QueryFirst picks one task in NotconfirmedSource state. If several are waiting,
                // each call handles only one.
                var task = _taskRepository.QueryFirst(x => x.TaskState == (int)TaskStatusEnum.NotconfirmedSource);
                // An empty match returns an error response without updating anything.
                if (task == null) { return content.Error("没有异常入库任务"); }

                // The task returns to Create as a transfer task, and its next address is set to
                // "1021".
                task.TaskState = (int)TaskStatusEnum.Create;
                task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;
                task.NextAddress = "1021";
                // All three field changes are saved in one UpdateData call.
                _taskRepository.UpdateData(task);
                return content.OK();
            }
            catch (Exception ex)
            {
                // Any exception from the query or the update is returned as an error carrying the
                // exception message, not thrown further.
                return content.Error($"正常入库调取异常，原因：{ex.Message}");
            }
        }

        public WebResponseContent WriteInAbnormal(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            try
            {
                // Uses the same selection as WriteInNormal, so both methods compete for the first
                // waiting task.
                var task = _taskRepository.QueryFirst(x => x.TaskState == (int)TaskStatusEnum.NotconfirmedSource);
                if (task == null) { return WebResponseContent.Instance.Error("没有异常入库任务"); }

                // Marks the task Abnormality with transfer type. NextAddress is left as it was,
                // unlike the normal path.
                task.TaskState = (int)TaskStatusEnum.Abnormality;
                task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;
                _taskRepository.UpdateData(task);
                return content.OK();
            }
            catch (Exception ex)
            {
                return content.Error($"异常排除调取异常，原因：{ex.Message}");
            }
        }


        /// <summary>
        /// The order matters to AQMReadAlarminform, which stops at the first faulty device in list
        /// order. These codes are also the ones ReadAlarminformation has tables for.
        /// </summary>
        public static List<string> OutStationareaList = new List<string> { "RGV111", "RGV116", "RGV110", "RGV112", "RGV114", "RGV115", "RGV118" };
        /// <summary>
        /// The in-side list is polled when tasktype is 1. ReadAlarminformation maps none of these
        /// codes to a message table.
        /// </summary>
        public static List<string> InStationareaList = new List<string> { "RGV101", "RGV103", "RGV105", "RGV108", "RGV109", "RGV104", "RGV107" };
        /// <summary>
        ///总控调取报警信息轮询
        /// </summary>
        public bool AQMReadAlarminform(int tasktype)
        {
            //1是入库2是出库
            List<string> stationareaList = tasktype == 1 ? InStationareaList : OutStationareaList;

            // Stops at the first device whose fault code is not 0 and returns true. A listed
            // device missing from Storage.Devices is skipped, so later devices are still read.
            // Any tasktype other than 1 polls the out-side list.
            foreach (var deviceName in stationareaList)
            {
                var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == deviceName);
                if (device == null) { continue; };
                SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
                // Fault codes use the parameter type "ReadDeviceCommand", unlike the command
                // writes, which use "DeviceCommand".
                DeviceProDTO faultCodeDto = GetRGVDeviceProDTO(Commonstacker, deviceName, "RGV_Faultcode", "ReadDeviceCommand");
                // A null faultCodeDto, meaning no RGV_Faultcode entry, throws here instead of being
                // skipped.
                if (GetLine(Commonstacker, faultCodeDto.DeviceProAddress) != 0)
                {
                    // For example, with tasktype 2, RGV111 missing, RGV116 reading 0 and RGV110
                    // reading 5, the method returns true without reading RGV112 or later devices.
                    return true;
                }
            }
            // Reached when every listed device that exists reads 0, or when none of them is in
            // Storage.Devices.
            return false;
        }
        /// <summary>
        ///UI界面报警显示
        /// </summary>
        public WebResponseContent ReadAlarminformation(SaveModel saveModel)
        {
            WebResponseContent content = new WebResponseContent();
            string DeviceName = saveModel.DelKeys[0].ToString();
            var device = Storage.Devices.FirstOrDefault(x => x.DeviceCode == DeviceName);
            // A missing device gives an error response with a null message instead of throwing.
            if (device == null) { return content.Error(null); };
            SpeStackerCrane Commonstacker = (SpeStackerCrane)device;
            DeviceProDTO faultCodeDto = GetRGVDeviceProDTO(Commonstacker, DeviceName, "RGV_Faultcode", "ReadDeviceCommand");
            // Assumes the device has an RGV_Faultcode entry, because a null DTO throws here.
            var value = GetLine(Commonstacker, faultCodeDto.DeviceProAddress);
            string message = "";
            // RGV118 uses the material-out table, RGV111 and RGV116 the transfer-car table, and
            // RGV110, RGV112, RGV114 and RGV115 the mother-car table. Any other code, including
            // every in-side device, keeps the empty message.
            if (DeviceName == "RGV118")
            {
                message = GetMaterialOutAlarmMessage(value);
            }
            else if (DeviceName == "RGV111" || DeviceName == "RGV116")
            {
                message = GetTransferCarAlarmMessage(value);
            }
            else if (DeviceName == "RGV110" || DeviceName == "RGV112" || DeviceName == "RGV114" || DeviceName == "RGV115")
            {
                message = GetMotherCarAlarmMessage(value);
            }
            // A nonzero fault code still returns OK. The message text is the only signal, and the
            // data is null.
            return content.OK(null, message);
        }
        /// <summary>
        /// 重载分析器报警数据
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <returns></returns>
        private string GetMaterialOutAlarmMessage(int alarmCode)
        {
            // The table is built again on each call and covers codes 0 to 31. Code 6 maps to an
            // empty text.
            var alarmMessages = new Dictionary<int, string>
             {
                 {0, "无报警"},
                 {1, "RGV小车急停被按下"},
                 {2, "正转雷达报警"},
                 {3, "反转雷达报警"},
                 {4, "前进限位报警"},
                 {5, "后退限位报警"},
                 {6, ""},
                 {7, "PLC摸块故障"},
                 {8, "PLC扩展模块故障"},
                 {9, "称重模块故障"},
                 {10, "扫码定位故障"},
                 {11, "RGV长时间空转故障"},
                 {12, "目的地不等于实际位置故障"},
                 {13, "与总控通讯故障"},
                 {14, "前雷达屏蔽警告"},
                 {15, "后雷达屏蔽警告"},
                 {16, "行走变频器故障"},
                 {17, "伸缩叉变频器故障"},
                 {18, "液压单元过载保护故障"},
                 {19, "液压上升超时报警"},
                 {20, "液压下降超时报警"},
                 {21, "伸缩叉伸出超时报警"},
                 {22, "伸缩叉缩回超时报警"},
                 {23, "外形检测报警"},
                 {24, "称重超重报警"},
                 {25, "货叉伸出极限限位报警"},
                 {26, "货叉缩回极限限位报警"},
                 {27, "取货时自身有货物报警"},
                 {28, "放货时自身无货物报警"},
                 {29, "货叉未回到初始位报警"},
                 {30, "触发仅移动命令时货叉不在初始位报警"},
                 {31, "货叉到达初始位但中位传感器未检测到报警"}

             };
            // Codes outside the table, such as 32 or a negative value, return the unknown-code
            // text instead of throwing.
            if (!alarmMessages.ContainsKey(alarmCode))
            {
                return "未知报警代码";
            }
            return alarmMessages[alarmCode];
        }
        /// <summary>
        /// 分析器线报警数据
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <returns></returns>
        private string GetTransferCarAlarmMessage(int alarmCode)
        {
            // Covers codes 0 to 16. The same number means a different alarm here than in the other
            // two tables, so the device code must pick the right table.
            var alarmMessages = new Dictionary<int, string>
            {
                {0, "无报警"},
                {1, "RGV小车急停被按下"},
                {2, "前进限位报警"},
                {3, "后退限位报警"},
                {4, "PLC摸块故障"},
                {5, "PLC扩展模块故障"},
                {6, "扫码定位故障"},
                {7, "RGV长时间空转故障"},
                {8, "目的地不等于实际位置故障"},
                {9, "与总控通讯故障"},
                {10, "行走变频器故障"},
                {11, "液压单元过载保护故障"},
                {12, "液压上升超时报警"},
                {13, "液压下降超时报警"},
                {14, "取货时自身有货物报警"},
                {15, "放货时自身无货物报警"},
                {16, "取货检测不到货物报警"}

            };
            // Codes above 16 or below 0 return the unknown-code text.
            if (!alarmMessages.ContainsKey(alarmCode))
            {
                return "未知报警代码";
            }
            return alarmMessages[alarmCode];
        }
        /// <summary>
        /// 穿梭车报警数据
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <returns></returns>
        private string GetMotherCarAlarmMessage(int alarmCode)
        {
            // Covers codes 0 to 12 for the devices RGV110, RGV112, RGV114 and RGV115.
            var alarmMessages = new Dictionary<int, string>
            {
                {0, "无报警"},
                {1, "RGV小车急停被按下"},
                {2, "前进限位报警"},
                {3, "后退限位报警"},
                {4, "PLC摸块故障"},
                {5, "PLC扩展模块故障"},
                {6, "RGV长时间空转故障"},
                {7, "目的地不等于实际位置故障"},
                {8, "与总控通讯故障"},
                {9, "行走变频器故障"},
                {10, "取货时自身有货物报警"},
                {11, "放货时自身无货物报警"},
                {12, "停止时位置过冲报警"}

            };
            // For example, a code of 13 read from RGV112 falls outside this table and returns the
            // unknown-code text.
            if (!alarmMessages.ContainsKey(alarmCode))
            {
                return "未知报警代码";
            }
            return alarmMessages[alarmCode];
        }
    }
}
