/*
 * Declares the service contracts behind the controllers. ITaskService holds the task life cycle:
 * accepting upstream tasks, Dt_Task lookups by station or device code, state steps, manual
 * recovery, completion and cancellation, and result feedback. The history, execute-detail and two
 * RGV operation services sit beside it. IRgvOperationService and IRgvoperainformService both
 * extend IService<Dt_Task_hty>.
 */
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_DTO.TaskInfo;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_ITaskInfoService
{
    public interface ITaskService : IService<Dt_Task>
    {
        ExpoReverse TaskInstruction(ExpoTaskDTO expoTask);
        /// <summary>
        /// None of the controllers above exposes these Dt_Task finders. They take an AGVStation or
        /// a device or address code.
        /// </summary>
        Dt_Task QueryStackerCraneTask(AGVStation GdMuChe, AGVStation GdZiche);
        Dt_Task ObtainHCJtask(string curraderr);
        Dt_Task ObtainMuChetask(string Nextaderr);
        Dt_Task ObtainMuChetaskbool(AGVStation ZicheinnerSide);
        Dt_Task GetChariotTaskBool(string ChildPosiDeviceCode);
        Dt_Task GetHCJTaskBool(string ChildPosiDeviceCode, int HCJaddres);
        Dt_Task ChildVehicleMission(AGVStation aGVStation);
        Dt_Task GetFinhuoTask(string DeviceCode);
        Dt_Task ChacheGetFinhuoTask(string DeviceCode);
        Dt_Task GetOutkouFinhuoTask(string DeviceCode, string curraderr);
        Dt_Task GetOutchachekouFinhuoTask(string DeviceCode, string curraderr);
        Dt_Task PickupWarehouse(string DeviceCode);
        Dt_Task GetInkouFinhuoTask(string DeviceCode);
        Dt_Task MothermachinemovementTask(string DeviceCode);
        Dt_Task MothermachinemovementTask2(string DeviceCode);
        Dt_Task MothermacTask(string DeviceCode);
        Dt_Task OutMothermaTask(string DeviceCode);
        Dt_Task ViceChariotPlacingTask(string DeviceCode);
        Dt_Task ViceChariotPickupTask(string DeviceCode);
        Dt_Task OutPickupZiche(string DeviceCode);
        Dt_Task ViceChariotPickupTask2(string DeviceCode);
        WebResponseContent UpdateDeliveryAddress(string NextAddress, int tasktype);
        WebResponseContent UpdateRGVTasktype(int taskNum, int RGVTasktype);
        WebResponseContent UpdateTaskExceptionMessage(int taskNum, string message);
        /// <summary>
        /// Takes the entity rather than a task number, and no controller action maps to it, unlike
        /// UpdateTaskStatus, TaskStatusRecovery and RollbackTaskStatusToLast.
        /// </summary>
        WebResponseContent UpdateTaskStatusToNext(Dt_Task task);
        WebResponseContent TaskStatusRecovery(int taskNum);
        WebResponseContent RollbackTaskStatusToLast(int taskNum);
        /// <summary>
        /// keys is the untyped array that TaskController binds from the request body.
        /// </summary>
        WebResponseContent DeleteData(object[] keys);
        WebResponseContent UpdateTaskStatus(int taskNum);
        WebResponseContent HandleInAbnormal(int taskNum);
        RGVStoResponse RgvStatus(StatusqueryReception statusquery);
        ExpoReverse StkPickPutStatus(SCstatusReception sCstatus);
        ExpoReverse StkErrorStatus(SCErrorStatusReception sCErrorStatus);
        ExpoReverse TaskCancel(TaskcanceledReception taskcanceled);
        WebResponseContent StkRunStatus();
        /// <summary>
        /// taskNo is a string like TaskfeedbackData.taskNo, and status and remark match that
        /// class's fields.
        /// </summary>
        WebResponseContent TaskResultIn(string taskNo, string finalAddress, int status, string remark);
        WebResponseContent TaskResultOut(string taskNo, string finalAddress, int status, string remark);
        /// <summary>
        /// Takes the entity and has no controller action, unlike CompletedManually, which
        /// TaskController exposes by id with a CompletionType.
        /// </summary>
        WebResponseContent AutomaticTaskCompleted(Dt_Task dt_task);
        WebResponseContent CompletedManually(int id, int CompletionType);
        WebResponseContent MHWCSTaskCancel(int id);
        WebResponseContent NextStepeXecuted(int taskid);
    }

    public interface ITask_HtyService : IService<Dt_Task_hty>
    {
        WebResponseContent AddTaskHty(Dt_Task task);
        /// <summary>
        /// Takes no input and returns nothing, and no controller action maps to it.
        /// </summary>
        void Task_Hty_Job();
    }

    public interface ITaskExecuteDetailService : IService<Dt_TaskExecuteDetail>
    {
        /// <summary>
        /// One overload records a step for a single task id, the other for a list of task numbers.
        /// description defaults to the empty string.
        /// </summary>
        void AddTaskExecuteDetail(int taskId, string description = "");
        void AddTaskExecuteDetail(List<int> taskNums, string description = "");
        WebResponseContent GetDetailInfo(int taskNum);
        WebResponseContent GetDetailDatas(int taskNum);
        string GetEnumDescription(int enumValue);
        string GetRGVTaskTypeDescription(int enumValue);
    }

    public interface IRgvOperationService : IService<Dt_Task_hty>
    {
        WebResponseContent WriteInitialization(SaveModel saveModel);
        WebResponseContent WriteRGVmokuai(SaveModel saveModel);
        WebResponseContent ManualmovementRGV(SaveModel saveModel);
        WebResponseContent WriteInReset(SaveModel saveModel);
        WebResponseContent WriteOutReset(SaveModel saveModel);
        WebResponseContent WriteOutbuttonpause(SaveModel saveModel);
        WebResponseContent InWriteOutbuttonpause(SaveModel saveModel);
        WebResponseContent WriteOuttouchstart(SaveModel saveModel);
        WebResponseContent WriteInNormal(SaveModel saveModel);
        WebResponseContent WriteInAbnormal(SaveModel saveModel);
        bool AQMReadAlarminform(int tasktype);
        WebResponseContent ReadAlarminformation(SaveModel saveModel);
    }

    public interface IRgvoperainformService : IService<Dt_Task_hty>
    {
        /// <summary>
        /// The "outbound" default is also declared on the controller action. C# takes a default
        /// from the static type at the call site, so callers through this interface get the value
        /// declared here.
        /// </summary>
        WebResponseContent GetDeviceStatusDto(int off, string monitorType = "outbound");
        WebResponseContent DeviceOperation(string deviceName, string operationType, int parameter);
        WebResponseContent OneClickOperation(string monitorType, string operationType);
    }
}
