/*
 * Keeps the Dt_Task table of a conveying system built from mother cars, child cars, transfer
 * stations and stackers. Tasks arrive from a remote WCS in batches, move step by step along routes
 * read from the router repository, and are finally copied to history and deleted. Many small
 * lookups return the first task for a lane, station or address in given states, ordered by
 * TaskOrderBy, so that scheduling code can decide what a device does next. State changes are saved
 * through BaseDal and usually logged through the execution detail service, and
 * RollbackTaskStatusToLast and TaskStatusRecovery read those detail rows back to restore earlier
 * states. End states and cancellations are reported to the remote WCS by HTTP posts whose URLs
 * come from configuration. The same remote side calls in to query RGV readiness and to report pick
 * progress, alarm states and cancellations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AutoMapper;
using SqlSugar;
using StackExchange.Profiling.Internal;
using DORDEBEX_Comm.Http;
using DORDEBEX_Common.Log;
using DORDEBEXWCS_Common;
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_Core.Helper;
using DORDEBEXWCS_Core.Utilities;
using DORDEBEXWCS_DTO.TaskInfo;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_ISystemServices;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob;
using DORDEBEXWCS_QuartzJob.DTO;
using DORDEBEXWCS_QuartzJob.Models;
using DORDEBEXWCS_QuartzJob.Repository;
using DORDEBEXWCS_QuartzJob.Service;
using AGVStation = DORDEBEXWCS_Model.Models.AGVStation;
using EquipmentStatus = DORDEBEXWCS_Model.Models.EquipmentStatus;

namespace DalreVan
{
    /// <summary>
    /// Every Dt_Task read and write goes through BaseDal, the ITaskRepository handed to ServiceBase
    /// by the constructor. Apart from TaskOrderBy and three configuration strings read when an
    /// instance is built, the class keeps no state of its own, and task progress lives in the
    /// database rows.
    /// </summary>
    public class TaskService : ServiceBase<Dt_Task, ITaskRepository>, ITaskService
    {

        private readonly IRouterService _routerService;
        private readonly IRouterRepository _routerRepository;
        /// <summary>
        /// Writes the per-task execution detail log and turns state numbers into enum descriptions
        /// for the log text.
        /// </summary>
        private readonly ITaskExecuteDetailService _taskExecuteDetailService;
        /// <summary>
        /// Read directly by RollbackTaskStatusToLast and TaskStatusRecovery to find an earlier
        /// state recorded for a task, newest TaskDetailId first.
        /// </summary>
        private readonly ITaskExecuteDetailRepository _taskExecuteDetailRepository;
        /// <summary>
        /// Receives the history copy of a task before the live row is deleted by cancellation or
        /// DeleteData.
        /// </summary>
        private readonly ITask_HtyService _task_HtyService;
        private readonly IMapper _mapper;
        private readonly IEquipmentStatusService _equipmentStatusService;
        /// <summary>
        /// Maps a roadway or RGV code to its AGVStation row, whose address fields feed task
        /// addresses and the position checks in RgvStatus.
        /// </summary>
        private readonly IAgvStationService _gvStationService;



        /// <summary>
        /// Column-to-direction map passed as the ordering to most QueryFirst lookups, so it decides
        /// which task wins when several match. The setter replaces the map for this instance, which
        /// changes the pick of every lookup that uses it.
        /// </summary>
        public Dictionary<string, OrderByType> TaskOrderBy
        {
            get
            {
                return _taskOrderBy;

            }
            set
            { _taskOrderBy = value; }
        }



        /// <summary>
        /// Both lists are rebuilt through TaskEnumHelper on each access and hold the index values
        /// of the inbound and outbound task type enums.
        /// </summary>
        public List<int> TaskInboundTypes => TaskEnumHelper.GetEnumIndexList(typeof(TaskInboundTypeEnum));
        public List<int> TaskOutboundTypes => TaskEnumHelper.GetEnumIndexList(typeof(TaskOutboundTypeEnum));


        /// <summary>
        /// Default ordering is lowest Grade first, then earliest CreateDate. For example, a Grade 1
        /// task created later still comes before a Grade 2 task created earlier, and two Grade 1
        /// tasks are taken oldest first.
        /// </summary>
        private Dictionary<string, OrderByType> _taskOrderBy = new()
        {
            { "Grade", OrderByType.Asc },                  //优先级字段升序
            { "CreateDate", OrderByType.Asc }              //创建时间升序
        };
        /// <summary>
        /// Base address of the remote WCS, read from configuration when the instance is built.
        /// StkRunStatus and the two feedback methods append the path settings held in the next two
        /// fields to form the posted URL.
        /// </summary>
        public string urlLanJianWCSAPI = AppSettings.Configuration["urlLanJianWCSAPI"];
        public string LanJianStkRunStatus = AppSettings.Configuration["LanJianStkRunStatus"];
        public string LanJiantaskResult = AppSettings.Configuration["LanJiantaskResult"];



        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="BaseDal"></param>
        /// <param name="routerService"></param>
        /// <param name="taskExecuteDetailService"></param>
        /// <param name="taskExecuteDetailRepository"></param>
        /// <param name="mapper"></param>
        /// <param name="task_HtyService"></param>
        /// <param name="routerRepository"></param>
        /// <param name="equipmentStatus"></param>
        /// <param name="agvStationService"></param>
        public TaskService(ITaskRepository BaseDal,
            IRouterService routerService,
            ITaskExecuteDetailService taskExecuteDetailService,
            ITaskExecuteDetailRepository taskExecuteDetailRepository,
            IMapper mapper,
            ITask_HtyService task_HtyService,
            IRouterRepository routerRepository,
            IEquipmentStatusService equipmentStatus,
            IAgvStationService agvStationService
            ) : base(BaseDal)
        {
            _routerService = routerService;
            _taskExecuteDetailService = taskExecuteDetailService;
            _taskExecuteDetailRepository = taskExecuteDetailRepository;
            _task_HtyService = task_HtyService;
            _mapper = mapper;
            _routerRepository = routerRepository;
            _equipmentStatusService = equipmentStatus;
            _gvStationService = agvStationService;
        }

        /// <summary>
        /// 组盘任务与堆垛机
        /// </summary>
        public ExpoReverse TaskInstruction(ExpoTaskDTO expoTask)
        {
            // One response object serves the whole batch and each item overwrites its code, so
            // without an early return the caller sees the code of the last item handled.
            ExpoReverse expoReverse = new ExpoReverse();
            try
            {
                // Items are stored one by one with no transaction, so when a later item is a
                // duplicate or throws, the tasks created for earlier items remain in the table.
                foreach (var item in expoTask.data)
                {
                    // Duplicates are detected by the upstream number LJTaskNum among live tasks,
                    // and finding one stops the whole batch with code 1.
                    var dt_task = BaseDal.QueryFirst(x => x.LJTaskNum == item.taskNo);
                    if (dt_task != null)
                    {
                        expoReverse.code = 1;
                        expoReverse.msg = $"明和WCS已有当前任务ID，请勿重新下发，任务号：{dt_task.TaskNum}";
                        WriteLog.Write_Log("任务接收", "任务重复", "异常任务", $"任务号：{dt_task.TaskNum}重复,兰剑系统下发重复任务！！！");
                        return expoReverse;

                    }
                    // Type 1 becomes an inbound child car task on RGV101 in state InNew, sitting
                    // at its start address with no next address yet; PickupWarehouse matches
                    // exactly this combination. TargetAddress is kept and later steers routing in
                    // HandleInboundRelease and HandleInboundZichemove.
                    if (item.type == 1)
                    {
                        var Task = new Dt_Task();
                        // GetTaskNo is waited on synchronously through Result to obtain the next
                        // internal task number.
                        Task.TaskNum = BaseDal.GetTaskNo().Result;
                        Task.PalletCode = item.containerNo;
                        Task.Roadway = "RGV101";
                        Task.TaskType = (int)TaskInboundTypeEnum.Inbound;
                        Task.RGVTaskType = (int)RGVTaskTypeEnum.ChildCarTask;
                        Task.RGVCurrentexecution = "";
                        Task.TaskState = (int)TaskInStatusEnum.InNew;
                        Task.SourceAddress = item.startAddress;
                        Task.TargetAddress = item.endAddress;
                        Task.CurrentAddress = item.startAddress;
                        Task.NextAddress = "";
                        Task.Grade = item.priority;
                        Task.WMSId = 0;
                        Task.LJTaskNum = item.taskNo;
                        BaseDal.AddData(Task);
                        expoReverse.code = 0;
                        // The execution detail is keyed by TaskId, so this branch reads the stored
                        // row back by its new TaskNum and logs against that row's id.
                        var createdTask = BaseDal.QueryFirst(x => x.TaskNum == Task.TaskNum);
                        _taskExecuteDetailService.AddTaskExecuteDetail(createdTask.TaskId, "系统自动流程，创建任务");
                    }
                    else if (item.type == 2)
                    {
                        // Type 2 is an outbound mother car task. Start address "1" to "4" selects
                        // the roadway, for example "3" gives RGV114; any other start address
                        // leaves Roadway empty.
                        string Roadway = "";
                        switch (item.startAddress)
                        {
                            case "1": Roadway = "RGV110"; break;
                            case "2": Roadway = "RGV112"; break;
                            case "3": Roadway = "RGV114"; break;
                            case "4": Roadway = "RGV115"; break;
                        }
                        // The station of that roadway supplies the addresses: Motherinlaw becomes
                        // CurrentAddress and ZicheMotherinlaw becomes NextAddress, which
                        // HandleOutboundTask later uses as the start of the first child car route.
                        AGVStation aGVStation = _gvStationService.Corridorequipment(Roadway);
                        var Task = new Dt_Task();
                        Task.TaskNum = BaseDal.GetTaskNo().Result;
                        Task.PalletCode = item.containerNo;
                        Task.Roadway = Roadway;
                        // TargetAddress stays empty and the task starts in OutNew, the state that
                        // QueryStackerCraneTask, ObtainMuChetask and OutMothermaTask look for.
                        Task.TaskType = (int)TaskOutboundTypeEnum.Outbound;
                        Task.RGVTaskType = (int)RGVTaskTypeEnum.MotherCarTask;
                        Task.RGVCurrentexecution = "";
                        Task.TaskState = (int)TaskOutStatusEnum.OutNew;
                        Task.SourceAddress = item.startAddress;
                        Task.TargetAddress = "";
                        Task.CurrentAddress = aGVStation.Motherinlaw.ToString();
                        Task.NextAddress = aGVStation.ZicheMotherinlaw.ToString();
                        Task.Grade = item.priority;
                        Task.WMSId = 0;
                        Task.LJTaskNum = item.taskNo;
                        BaseDal.AddData(Task);
                        expoReverse.code = 0;
                        _taskExecuteDetailService.AddTaskExecuteDetail(Task.TaskId, "系统自动流程，创建任务");
                    }
                    else
                    {
                        // An unknown type sets code 1 and a message but does not stop the loop;
                        // later items still run and may set the code back to 0.
                        expoReverse.code = 1;
                        expoReverse.msg = $"任务类型错误，wcs接收到的类型为：{item.type}";

                    }

                }
                // The whole request is logged as JSON once the loop finishes, whatever codes the
                // items produced.
                WriteLog.Write_Log("任务接收", "接收兰剑下发任务", "成功", "接收到的数据为：" + expoTask.ToJson());

            }
            catch (Exception ex)
            {

                // Any exception, such as a failed insert or station lookup, ends the batch here
                // with code 1, and items handled before it stay stored.
                expoReverse.code = 1;
                expoReverse.msg = "数据错误，原因：" + ex.Message;
                WriteLog.Write_Log("任务接收", "接收兰剑下发任务异常", "异常", ex.Message);

            }
            return expoReverse;
        }


        /// <summary>
        /// 堆垛机自动取任务
        /// </summary>
        /// <param name="GdMuChe">母车站台数据</param>
        /// <param name="GdZiche">子车站台数据</param>
        /// <returns></returns>
        public Dt_Task QueryStackerCraneTask(AGVStation GdMuChe, AGVStation GdZiche)
        {

            // Only a child station in area 3 can receive a task; every other area returns null
            // without querying.
            if (GdZiche.Station_Area == 3)
            {
                // The candidate is the first new mother car task in the lane named by the mother
                // station's ChildPosiDeviceCode, ordered by TaskOrderBy.
                Dt_Task taskZGC = BaseDal.QueryFirst(x => x.Roadway == GdMuChe.ChildPosiDeviceCode && x.RGVTaskType == (int)RGVTaskTypeEnum.MotherCarTask && x.TaskState == (int)TaskOutStatusEnum.OutNew, TaskOrderBy);  
                if (taskZGC != null)
                {
                    Dt_Task dt_Task3 = BaseDal.QueryFirst(x => x.RGVTaskType == (int)RGVTaskTypeEnum.MotherCarTask && x.TaskState == (int)TaskOutStatusEnum.OutNew && x.NextAddress == GdZiche.MotherCarDeviceCode.ToString() && x.Grade < taskZGC.Grade, TaskOrderBy);//工位母车到子车的流程会经过母车多一次，判断是否有工位母到站点子车任务
                    Dt_Task dt_Task2 = BaseDal.QueryFirst(x => x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask && x.TaskState == (int)TaskOutStatusEnum.ChildCarWaiting && x.CurrentAddress == GdZiche.HCJStorageaddress.ToString() && x.Grade < taskZGC.Grade, TaskOrderBy);//子车到货拆机构下的流程会经过母车多一次，判断货拆机构下的任务
                    // The candidate is withheld while either check found a task with a strictly
                    // lower Grade, which TaskOrderBy ranks ahead. Example: a candidate of Grade 5
                    // and a waiting child car task of Grade 3 at the HCJ storage address give
                    // null. With Grade 5 on both, the equal grade does not block and the candidate
                    // is returned.
                    if (dt_Task3 == null && dt_Task2 == null)
                    {
                        return taskZGC;
                    }
                }
                // Reached when there is no candidate or when a higher-ranked task blocks it.
                return null;
            }
            else 
            {
               return null;

            }
        }
        /// <summary>
        /// 获取接驳台的任务
        /// </summary>
        /// <param name="curraderr">接驳台的地址</param>
        /// <returns></returns>
        public Dt_Task ObtainHCJtask(string curraderr)
        {

            // Matches child car tasks at the given address in any of the four waiting or executing
            // child car and transfer states, so a non-null result means that address still holds a
            // task in progress; the first one by TaskOrderBy is returned.
            return BaseDal.QueryFirst(x => x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask && (x.TaskState == (int)TaskOutStatusEnum.ChildCarWaiting || x.TaskState == (int)TaskOutStatusEnum.ChildCarExecuting
                || x.TaskState == (int)TaskOutStatusEnum.TransferWaiting 
                || x.TaskState == (int)TaskOutStatusEnum.TransferExecuting) && x.CurrentAddress == curraderr, TaskOrderBy);
        }

        /// <summary>
        /// 获取最近的母车子车任务
        /// </summary>
        /// <param name="Nextaderr">下一地址</param>
        /// <returns></returns>
        public Dt_Task ObtainMuChetask(string Nextaderr)
        {
            // Only new mother car tasks match, and NextAddress must equal the given string
            // exactly, for example a station address converted with ToString as in
            // QueryStackerCraneTask.
            return BaseDal.QueryFirst(x => x.RGVTaskType == (int)RGVTaskTypeEnum.MotherCarTask
            && x.TaskState == (int)TaskOutStatusEnum.OutNew && x.NextAddress == Nextaderr, TaskOrderBy);
        }


        /// <summary>
        /// 获取母车子车的位置是否有任务
        /// </summary>
        /// <param name="ZicheinnerSide">接驳台内侧子车</param>
        /// <returns></returns>
        public Dt_Task ObtainMuChetaskbool(AGVStation ZicheinnerSide)
        {
            // Any outbound mother car task, waiting (100) or under way (110), matches; the
            // station argument is not part of the filter.
            return BaseDal.QueryFirst(x => x.RGVTaskType == (int)RGVTaskTypeEnum.MotherCarTask 
            && (x.TaskState == (int)TaskOutStatusEnum.OutNew || x.TaskState == (int)TaskOutStatusEnum.MotherCarExecuting), TaskOrderBy);
        }
        /// <summary>
        /// 获取该巷道是否有任务，包括出，入库
        /// </summary>
        /// <param name="ChildPosiDeviceCode">当前巷道编号</param>
        /// <returns></returns>
        public Dt_Task GetChariotTaskBool(string ChildPosiDeviceCode)
        {

            // There is no type or state filter: any inbound or outbound task whose Roadway equals
            // the code counts, including tasks in a pending or exception state.
            return BaseDal.QueryFirst(x => x.Roadway == ChildPosiDeviceCode, TaskOrderBy);//巷道内有任务

        }
        /// <summary>
        /// 获取该巷道是否有任务，包括出，入库
        /// </summary>
        /// <param name="ChildPosiDeviceCode">当前巷道编号</param>
        /// <returns></returns>
        public Dt_Task GetHCJTaskBool(string ChildPosiDeviceCode,int HCJaddres)
        {

            // The integer address is compared as text, so 1061 matches CurrentAddress "1061"; both
            // the roadway and the position must match.
            return BaseDal.QueryFirst(x => x.Roadway == ChildPosiDeviceCode&& x.CurrentAddress==HCJaddres.ToString(), TaskOrderBy);//巷道内有任务

        }

        /// <summary>
        /// 获取该巷道内有没有母车任务
        /// </summary>
        /// <param name="aGVStation">当前巷道站台</param>
        /// <returns></returns>
        public Dt_Task ChildVehicleMission(AGVStation aGVStation)
        {

            // The lane is checked at three positions in a fixed order (deputy mother car, mother
            // car, then HCJ storage), and the first child car task found is returned. Any state
            // counts, so a non-null result only says that a child car task occupies one of these
            // positions.
            Dt_Task TaskHcj = BaseDal.QueryFirst(x => x.Roadway == aGVStation.ChildPosiDeviceCode && x.CurrentAddress == aGVStation.MotherCardeputy.ToString() && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask, TaskOrderBy);//副车在副车到母车的位置，那么接驳台内侧的子车禁止动  
            if (TaskHcj != null)
            {
                return TaskHcj;
            }

            Dt_Task TaskZc = BaseDal.QueryFirst(x => x.Roadway == aGVStation.ChildPosiDeviceCode && x.CurrentAddress == aGVStation.MotherCarDeviceCode.ToString() && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask, TaskOrderBy);//副车在副子车到母车的位置，那么接驳台内侧的子车禁止动
            if (TaskZc != null)
            {
                return TaskZc;
            }

            Dt_Task TaskHc = BaseDal.QueryFirst(x => x.Roadway == aGVStation.ChildPosiDeviceCode && x.CurrentAddress == aGVStation.HCJStorageaddress.ToString() && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask, TaskOrderBy);//副车在副子车到母车到货拆机构，那么接驳台内侧的子车禁止动
            if (TaskHc != null)
            {
                return TaskHc;
            }
            return null;

        }


        /// <summary>
        /// 获取该接驳台的完成任务信息
        /// </summary>
        /// <param name="DeviceCode">接驳台的DeviceCode编号</param>
        /// <returns></returns>
        public Dt_Task GetFinhuoTask(string DeviceCode)
        {

            // Only transfer tasks in TransferWaiting on this roadway match; HandleOutboundTask
            // puts an outbound task in this state when its child car leg finishes.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskOutStatusEnum.TransferWaiting && x.RGVTaskType == (int)RGVTaskTypeEnum.TransferTask, TaskOrderBy);

        }
        /// <summary>
        /// 获取拆垛完成的信息
        /// </summary>
        /// <param name="DeviceCode">接驳台的DeviceCode编号</param>
        /// <returns></returns>
        public Dt_Task ChacheGetFinhuoTask(string DeviceCode)
        {

            // Any RGV task type matches here; the filter is only the roadway and OutletExecuting.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskOutStatusEnum.OutletExecuting, TaskOrderBy);

        }

        public Dt_Task GetOutkouFinhuoTask(string DeviceCode, string curraderr)
        {

            // A task waiting to be unstacked is offered only once NextAddress is non-empty.
            // HandleOutboundZicheRelease clears NextAddress when it moves a task to the outlet,
            // and UpdateDeliveryAddress with an outbound type fills it in again.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode 
            && x.TaskState == (int)TaskOutStatusEnum.UnstackWaiting 
            && x.RGVTaskType == (int)RGVTaskTypeEnum.TransferTask && x.NextAddress != "", TaskOrderBy);
        }


        public Dt_Task GetOutchachekouFinhuoTask(string DeviceCode, string curraderr)
        {

            // HandleOutboundZicheRelease leaves tasks that end their route in exactly this
            // combination: roadway RGV118, OutletWaiting, child car type and current address
            // "1171".
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskOutStatusEnum.OutletWaiting && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask && x.CurrentAddress == curraderr, TaskOrderBy);

        }
        public Dt_Task PickupWarehouse(string DeviceCode)
        {

            // Matches the inbound tasks created by TaskInstruction for type 1: InNew with the
            // child car type in the given roadway.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskInStatusEnum.InNew && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask, TaskOrderBy);

        }

        public Dt_Task GetInkouFinhuoTask(string DeviceCode)
        {

            // A task in TransferWaiting or SourceUnconfirmed is only offered once it has a
            // NextAddress. The FeedInExecuting step sets it to "1021", and for SourceUnconfirmed
            // tasks the inbound branch of UpdateDeliveryAddress supplies it.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode 
            && x.NextAddress != "" && (x.TaskState == (int)TaskInStatusEnum.TransferWaiting || x.TaskState == (int)TaskInStatusEnum.SourceUnconfirmed) 
            && x.RGVTaskType == (int)RGVTaskTypeEnum.TransferTask, TaskOrderBy);
        }

        public Dt_Task MothermachinemovementTask(string DeviceCode)
        {

            // Only mother car tasks in MotherCarWaiting match; HandleInboundZichemove puts inbound
            // tasks in this state when their next route is an end route.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskInStatusEnum.MotherCarWaiting && x.RGVTaskType == (int)RGVTaskTypeEnum.MotherCarTask, TaskOrderBy);
        }
        public Dt_Task MothermachinemovementTask2(string DeviceCode)
        {

            // Matches any task in the lane in the five listed states from MotherCarWaiting through
            // InFinish, regardless of RGV type; MothermacTask below uses the same filter.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && (x.TaskState == (int)TaskInStatusEnum.MotherCarWaiting
            || x.TaskState == (int)TaskInStatusEnum.MotherCarExecuting || x.TaskState == (int)TaskInStatusEnum.AtPickStation
            || x.TaskState == (int)TaskInStatusEnum.StackerPicking || x.TaskState == (int)TaskInStatusEnum.InFinish), TaskOrderBy);
        }
        public Dt_Task MothermacTask(string DeviceCode)
        {

            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && 
            (x.TaskState == (int)TaskInStatusEnum.MotherCarWaiting 
            || x.TaskState == (int)TaskInStatusEnum.MotherCarExecuting 
            || x.TaskState == (int)TaskInStatusEnum.AtPickStation 
            || x.TaskState == (int)TaskInStatusEnum.StackerPicking 
            || x.TaskState == (int)TaskInStatusEnum.InFinish), TaskOrderBy);
        }

        public Dt_Task OutMothermaTask(string DeviceCode)
        {

            // The && binds tighter than ||. This matches state 100 on its own, or state 110
            // together with RGV type 3, the mother car task that an outbound task holds there.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && (x.TaskState == (int)TaskOutStatusEnum.OutNew
                || x.TaskState == (int)TaskOutStatusEnum.MotherCarExecuting && x.RGVTaskType == (int)RGVTaskTypeEnum.MotherCarTask
                ), TaskOrderBy);
        }
        //获取母车放置子车任务
        public Dt_Task ViceChariotPlacingTask(string DeviceCode)
        {

            // HandleInboundTask moves an inbound task into this combination, transfer type in
            // ChildCarPlacingWaiting, when its child car leg finishes.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskInStatusEnum.ChildCarPlacingWaiting && x.RGVTaskType == (int)RGVTaskTypeEnum.TransferTask, TaskOrderBy);
        }
        //获取母车拿取子车任务
        public Dt_Task ViceChariotPickupTask(string DeviceCode)
        {

            // Inbound child car tasks in ChildCarWaiting, the state produced by
            // HandleInboundRelease and by the child-to-child branch of HandleInboundZichemove.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && x.TaskState == (int)TaskInStatusEnum.ChildCarWaiting && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask, TaskOrderBy);
        }
        //获取副车路线任务
        public Dt_Task OutPickupZiche(string DeviceCode)
        {

            // Outbound child car tasks either waiting or executing in the lane, so a non-null
            // result means a child car leg is pending or running there.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode &&
            (x.TaskState == (int)TaskOutStatusEnum.ChildCarWaiting || x.TaskState == (int)TaskOutStatusEnum.ChildCarExecuting) && x.RGVTaskType == (int)RGVTaskTypeEnum.ChildCarTask, TaskOrderBy);
        }
        //接收子车放置子车任务
        public Dt_Task ViceChariotPickupTask2(string DeviceCode)
        {

            // A task of any RGV type matches in the five listed inbound states, from
            // ChildCarWaiting to MotherCarWaiting.
            return BaseDal.QueryFirst(x => x.Roadway == DeviceCode && (x.TaskState == (int)TaskInStatusEnum.ChildCarWaiting || x.TaskState == (int)TaskInStatusEnum.ChildCarExecuting || x.TaskState == (int)TaskInStatusEnum.ChildCarPlacingWaiting || x.TaskState == (int)TaskInStatusEnum.ChildCarPlacing || x.TaskState == (int)TaskInStatusEnum.MotherCarWaiting), TaskOrderBy);
        }

        /// <summary>
        /// 更改任务放货位置信息
        /// </summary>
        /// <param name="NextAddress">更改放货位置</param>
        /// <param name="tasktype">任务类型</param>
        /// <returns></returns>
        public WebResponseContent UpdateDeliveryAddress(string NextAddress,int tasktype)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            try
            {
                Dt_Task dt_Task = null;
                // tasktype 1 edits an inbound task; every other value takes the outbound branch.
                if (tasktype == 1)
                {
                    // The task is not chosen by number: the first inbound task in
                    // SourceUnconfirmed is taken, with no ordering argument. Its state is left as
                    // it is and only NextAddress changes, which makes it visible to
                    // GetInkouFinhuoTask.
                    dt_Task = BaseDal.QueryFirst(x => x.TaskType == (int)TaskInboundTypeEnum.Inbound && x.TaskState == (int)TaskInStatusEnum.SourceUnconfirmed);
                    if (dt_Task == null)
                    {
                        return webResponseContent.Error("未找到需要修改的任务，无需修改");
                    }
                    dt_Task.NextAddress = NextAddress;
                    BaseDal.UpdateData(dt_Task);
                    return webResponseContent.OK("任务放货地址修改成功");
                }
                else
                {
                    // Picks the first outbound task whose NextAddress is empty, such as one that
                    // HandleOutboundZicheRelease sent to "1171", so that GetOutkouFinhuoTask can
                    // offer it once it is waiting to be unstacked.
                    dt_Task = BaseDal.QueryFirst(x => x.TaskType == (int)TaskOutboundTypeEnum.Outbound && x.NextAddress == "");
                    if (dt_Task == null)
                    {
                        return webResponseContent.Error("未找到需要修改的任务，无需修改");
                    }
                    dt_Task.NextAddress = NextAddress;
                    BaseDal.UpdateData(dt_Task);
                    return webResponseContent.OK("任务放货地址修改成功");
                }
               
            }
            catch (Exception e)
            {
                return webResponseContent.Error("任务放货地址修改失败！原因：" + e.Message);
            }
        }

        ///<summary> 
        ///更改任务RGV任务类型
        /// </summary>    
        public WebResponseContent UpdateRGVTasktype(int taskNum, int RGVTasktype)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            try
            {
                var DtTask = BaseDal.QueryFirst(x => x.TaskNum == taskNum);
                if (DtTask == null)
                {
                    return WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
                }
                // Values 1, 2 and 3 are stored as given; any other value, for example 5, stores 0.
                // No execution detail is written for this change.
                int rgvtype = 0;
                switch (RGVTasktype) {
                    case 1: rgvtype = 1; break;
                    case 2: rgvtype = 2; break;
                    case 3: rgvtype = 3; break;
                }
                DtTask.RGVTaskType = rgvtype; //母车子车子车类型
                BaseDal.UpdateData(DtTask);
                webResponseContent = WebResponseContent.Instance.OK();

            }
            catch (System.Exception ex)
            {
                // The catch rethrows, so failures reach the caller as exceptions and the error
                // response built here is not returned.
                webResponseContent = WebResponseContent.Instance.Error(ex.Message);
                throw;
            }
            return webResponseContent;
        }

        /// <summary>
        /// 手动更改任务异常信息
        /// </summary>
        /// <param name="taskNum">任务号</param>
        /// <param name="message">更改异常信息</param>
        /// <returns></returns>
        public WebResponseContent UpdateTaskExceptionMessage(int taskNum, string message)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            try
            {
                var DtTask = BaseDal.QueryFirst(x => x.TaskNum == taskNum);
                if (DtTask == null)
                {
                    return WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
                }
                // Suspending puts the task in the pending state of its direction. A task of any
                // other type keeps its state but still gets the message and a new ModifyDate.
                // TaskStatusRecovery accepts only these two pending states.
                if (DtTask.TaskType == (int)TaskInboundTypeEnum.Inbound)
                {
                    DtTask.TaskState = (int)TaskInStatusEnum.InPending;
                }
                else if (DtTask.TaskType == (int)TaskOutboundTypeEnum.Outbound)
                {
                    DtTask.TaskState = (int)TaskOutStatusEnum.OutPending;
                }

                DtTask.ExceptionMessage = message;
                DtTask.ModifyDate = DateTime.Now;
                BaseDal.UpdateData(DtTask);
                _taskExecuteDetailService.AddTaskExecuteDetail(DtTask.TaskId, $"更新任务异常：" + DtTask.ExceptionMessage);
                webResponseContent = WebResponseContent.Instance.OK();
            }
            catch (Exception e)
            {
                webResponseContent = WebResponseContent.Instance.Error(e.Message);
            }
            return webResponseContent;
        }
        /// <summary>
        /// 更新任务取走到下一步
        /// </summary>
        /// <param name="task">任务</param>
        /// <returns></returns>
        public WebResponseContent UpdateTaskStatusToNext([NotNull] Dt_Task task)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            try
            {
                // Kept to describe the old state in the execution detail text.
                var oldTaskStatus = task.TaskState;
                // Branch order matters: the first branch excludes SourceUnconfirmed, so inbound
                // tasks in that state fall through to the third branch and become Returning
                // instead of taking the enum successor.
                if (task.TaskType == (int)TaskInboundTypeEnum.Inbound && task.TaskState != (int)TaskInStatusEnum.SourceUnconfirmed)
                {
                    // InFinish and any higher state cannot be advanced further, and nothing is
                    // saved.
                    if (task.TaskState >= (int)TaskInStatusEnum.InFinish)
                    {
                        return webResponseContent = WebResponseContent.Instance.Error($"该任务状态不可跳转到下一步,任务号:【{task.TaskNum}】,任务状态:【{task.TaskState}】");
                    }
                    // The next state comes from TaskEnumHelper over TaskInStatusEnum. Only
                    // TaskState changes here, not addresses, RGV type or roadway, which
                    // UpdateTaskStatus does change.
                    task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskInStatusEnum>(task.TaskState);
                }
                else if (task.TaskType == (int)TaskOutboundTypeEnum.Outbound)
                {
                    if (task.TaskState >= (int)TaskOutStatusEnum.OutFinish)
                    {
                        return webResponseContent = WebResponseContent.Instance.Error($"该任务状态不可跳转到下一步,任务号:【{task.TaskNum}】,任务状态:【{task.TaskState}】");
                    }
                    task.TaskState = TaskEnumHelper.GetNextNotCompletedStatus<TaskOutStatusEnum>(task.TaskState);
                }
                else if (task.TaskType == (int)TaskInboundTypeEnum.Inbound && task.TaskState == (int)TaskInStatusEnum.SourceUnconfirmed)
                {
                    task.TaskState = (int)TaskInStatusEnum.Returning;
                }
                else
                {
                    // Other task types throw, and the catch turns this into an error response with
                    // nothing saved.
                    throw new Exception($"任务类型错误,未找到该任务类型,任务号:【{task.TaskNum}】,任务类型:【{task.TaskType}】");

                }

                // A result of zero or below is treated as having no next state, and the task is
                // not saved.
                if (task.TaskState <= 0)
                {
                    return webResponseContent = WebResponseContent.Instance.Error($"该任务状态不可跳转到下一步,任务号:【{task.TaskNum}】,任务状态:【{task.TaskState}】");
                }
                task.ModifyDate = DateTime.Now;
                task.Modifier = "System";
                BaseDal.UpdateData(task);
                var oldTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(oldTaskStatus);
                var newTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(task.TaskState);
                // App.User.UserId above 0 labels the change as manual; otherwise it is recorded as
                // an automatic step.
                _taskExecuteDetailService.AddTaskExecuteDetail(task.TaskId, App.User.UserId > 0 ? $"人工手动将任务状态从【{oldTaskStatusStr}】跳转到【{newTaskStatusStr}】" : $"系统自动流程，任务状态从【{oldTaskStatusStr}】转到【{newTaskStatusStr}】");
                webResponseContent = WebResponseContent.Instance.OK();
            }
            catch (Exception e)
            {
                webResponseContent = WebResponseContent.Instance.Error(e.Message);
            }
            return webResponseContent;
        }

        /// <summary>
        /// 手动恢复已挂起任务
        /// </summary>
        /// <param name="taskNum"></param>
        /// <returns></returns>
        public WebResponseContent TaskStatusRecovery(int taskNum)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            try
            {
                var task = BaseDal.QueryFirst(x => x.TaskNum == taskNum);
                if (task == null)
                {
                    return WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
                }
                // Only the two pending states can be recovered. The check does not look at task
                // type, so either pending value is accepted for any task.
                if (task.TaskState != (int)TaskInStatusEnum.InPending && task.TaskState != (int)TaskOutStatusEnum.OutPending)
                {
                    return webResponseContent = WebResponseContent.Instance.Error($"该任务状态不可恢复,任务号:【{taskNum}】,任务状态:【{task.TaskState}】");
                }
                // The newest detail row flagged IsNormal, highest TaskDetailId first, supplies the
                // state to return to. Only TaskState is restored; addresses, roadway and RGV type
                // stay as they are on the task.
                Dt_TaskExecuteDetail taskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.IsNormal, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                if (taskExecuteDetail != null)
                {
                    task.TaskState = taskExecuteDetail.TaskState;
                }
                else
                {
                    // Without such a row the task restarts at the new state of its type group. A
                    // group that is neither TaskIn nor ExTask keeps its pending state, though the
                    // exception message is still cleared and saved.
                    switch (TaskEnumHelper.GetTaskTypeGroup(task.TaskType))
                    {
                        case TaskTypeGroup.TaskIn:
                            task.TaskState = (int)TaskInStatusEnum.InNew;
                            break;
                        case TaskTypeGroup.ExTask:
                            task.TaskState = (int)TaskOutStatusEnum.OutNew;
                            break;
                    }
                }

                task.ExceptionMessage = string.Empty;
                BaseDal.UpdateData(task);
                var newTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(task.TaskState);
                _taskExecuteDetailService.AddTaskExecuteDetail(task.TaskId, $"人工恢复挂起任务,恢复挂起时任务状态【" + newTaskStatusStr + "】");
                webResponseContent = WebResponseContent.Instance.OK();
            }
            catch (Exception e)
            {
                webResponseContent = WebResponseContent.Instance.Error(e.Message);
            }
            return webResponseContent;
        }

        /// <summary>
        /// 更新任务状态到上一步
        /// </summary>
        /// <param name="taskNum">任务号</param>
        /// <returns></returns>
        public WebResponseContent RollbackTaskStatusToLast(int taskNum)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            try
            {
                var task = BaseDal.QueryFirst(x => x.TaskNum == taskNum);
                if (task == null)
                {
                    return WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
                }

                // Kept for the detail log text.
                var oldStatus = task.TaskState;

                Dt_TaskExecuteDetail LatestTaskExecuteDetail = null;
                #region 回滚规则
                // The special branches cover fixed address pairs on the inbound 1021 and 1061 legs
                // and on the outbound legs through 1131. On these legs a task passes the same
                // child car and transfer states more than once, so each branch names the exact
                // state and address the task held one step earlier instead of taking the newest
                // lower state.
                if (task.TaskState == (int)TaskInStatusEnum.ChildCarWaiting && task.CurrentAddress == "1061" && (task.NextAddress == "1091" || task.NextAddress == "1081"))
                {
                    // Example: an inbound task in ChildCarWaiting at 1061 heading to 1091 or 1081
                    // returns to the newest ChildCarPlacing row whose NextAddress was 1061, which
                    // is the placing step of the previous leg.
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskInStatusEnum.ChildCarPlacing && x.NextAddress == "1061" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskInStatusEnum.ChildCarPlacing && task.CurrentAddress == "1021" && task.NextAddress == "1061")
                {
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskInStatusEnum.ChildCarPlacingWaiting && x.CurrentAddress == "1021" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskInStatusEnum.ChildCarPlacingWaiting && task.CurrentAddress == "1021" && task.NextAddress == "1061")
                {
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskInStatusEnum.ChildCarExecuting && x.CurrentAddress == "1021" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskInStatusEnum.ChildCarExecuting && task.CurrentAddress == "1021" && task.NextAddress == "1061")
                {
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskInStatusEnum.ChildCarWaiting && x.CurrentAddress == "1021" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskOutStatusEnum.ChildCarWaiting && task.CurrentAddress == "1131" && task.NextAddress == "1171")
                {
                    // An outbound task in ChildCarWaiting at 1131 heading to 1171 returns to the
                    // newest TransferExecuting row that had 1131 as its next address.
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskOutStatusEnum.TransferExecuting && x.NextAddress == "1131" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskOutStatusEnum.TransferExecuting && (task.CurrentAddress == "1101" || task.CurrentAddress == "1121") && task.NextAddress == "1131")
                {
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskOutStatusEnum.TransferWaiting && x.NextAddress == "1131" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskOutStatusEnum.TransferWaiting && (task.CurrentAddress == "1101" || task.CurrentAddress == "1121") && task.NextAddress == "1131")
                {
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskOutStatusEnum.ChildCarExecuting && x.NextAddress == "1131" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else if (task.TaskState == (int)TaskOutStatusEnum.ChildCarExecuting && (task.CurrentAddress == "1101" || task.CurrentAddress == "1121") && task.NextAddress == "1131")
                {
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState == (int)TaskOutStatusEnum.ChildCarWaiting && x.NextAddress == "1131" && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                else
                {
                    // The general rule takes the newest detail row with a positive state lower
                    // than the current one. Ordering is by TaskDetailId, not by state, so if rows
                    // 10 and 11 both hold lower states, row 11 is chosen even when row 10's state
                    // is higher.
                    LatestTaskExecuteDetail = _taskExecuteDetailRepository.QueryFirst(x => x.TaskId == task.TaskId && x.TaskState < task.TaskState && x.TaskState > 0, new Dictionary<string, OrderByType> { { "TaskDetailId", OrderByType.Desc } });
                }
                // The whole position is restored from the detail row (state, both addresses, RGV
                // type and roadway), so the task returns to the lane and device of that step.
                if (LatestTaskExecuteDetail != null)
                {
                    task.TaskState = LatestTaskExecuteDetail.TaskState;
                    task.CurrentAddress = LatestTaskExecuteDetail.CurrentAddress;
                    task.NextAddress = LatestTaskExecuteDetail.NextAddress;
                    task.RGVTaskType = LatestTaskExecuteDetail.RGVTaskType;
                    task.Roadway = LatestTaskExecuteDetail.Roadway;
                }
                else if (task.TaskState == (int)TaskInStatusEnum.FeedInExecuting)
                {
                    task.TaskState = (int)TaskInStatusEnum.InNew;
                }
                else if (task.TaskState == (int)TaskOutStatusEnum.MotherCarExecuting)
                {
                    task.TaskState = (int)TaskOutStatusEnum.OutNew;
                }
                else
                {
                    return webResponseContent = WebResponseContent.Instance.Error($"未找到任务明细信息,该任务状态不可回滚到上一步,任务号:【{taskNum}】,任务状态:【{task.TaskState}】");
                }
                #endregion
                task.ExceptionMessage = string.Empty;
                BaseDal.UpdateData(task);
                var oldTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(oldStatus);
                var newTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(task.TaskState);
                _taskExecuteDetailService.AddTaskExecuteDetail(task.TaskId, $"人工手动将任务状态从【{oldTaskStatusStr}】回归到【{newTaskStatusStr}】");
                webResponseContent = WebResponseContent.Instance.OK();
            }
            catch (Exception e)
            {
                webResponseContent = WebResponseContent.Instance.Error(e.Message);
            }
            return webResponseContent;
        }

        /// <summary>
        /// 删除数据，同时删除任务管理历史表中任务信息
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public virtual WebResponseContent DeleteData(object[] keys)
        {
            try
            {
                // Every task is copied to history before anything is deleted, outside any
                // transaction, so the history rows exist even when the delete below fails.
                var deleteTaskList = BaseDal.QueryDataByIds(keys);
                foreach (var item in deleteTaskList)
                {                  
                    _task_HtyService.AddTaskHty(item);

                }
                //判断实体是否使用特性
                var entity = EntityProperties.GetNavigatePro(typeof(Dt_Task));
                if (entity == null)
                {
                    return BaseDal.DeleteDataByIds(keys) ? WebResponseContent.Instance.OK() : WebResponseContent.Instance.Error();
                }
                else
                {
                    if (keys != null)
                    {
                        Type type = EntityProperties.GetDetailType(typeof(Dt_Task));
                        string mainKey = EntityProperties.GetMainIdByDetail(typeof(Dt_Task));
                        List<object> mainKeys = new List<object>();
                        // The keys are copied one for one into a list that becomes the IN
                        // parameter.
                        for (int i = 0; i < keys.Length; i++)
                        {
                            mainKeys.Add(keys[i]);
                        }

                        BaseDal.Db.BeginTran();
                        if (mainKeys.Count > 0)
                        {
                            // The detail table name comes from the detail type and the key column
                            // from GetMainIdByDetail; the key values go in as the @id parameter.
                            BaseDal.Db.Deleteable<object>().AS(type.Name).Where(mainKey + " in (@id)", new { id = mainKeys.ToArray() }).ExecuteCommandHasChange();
                        }
                        // If deleting the task rows fails, the detail deletion is rolled back as
                        // well.
                        if (!BaseDal.DeleteDataByIds(keys))
                        {
                            BaseDal.Db.RollbackTran();
                            return WebResponseContent.Instance.Error();
                        }
                        BaseDal.Db.CommitTran();
                        return WebResponseContent.Instance.OK();
                    }
                    else
                    {
                        return WebResponseContent.Instance.Error("参数错误");
                    }
                }
            }
            catch (Exception e)
            {
                BaseDal.Db.RollbackTran();
                return WebResponseContent.Instance.Error(e.Message);
            }
        }

        /// <summary>
        /// 更新任务状态到下一步，mini端完成，与WMS接口对接
        /// </summary>
        /// <param name="taskNum">任务号</param>
        /// <returns></returns>
        public WebResponseContent UpdateTaskStatus(int taskNum)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            // The lookup happens before the try block, so an exception here reaches the caller
            // instead of becoming an error response.
            var task = BaseDal.QueryFirst(x => x.TaskNum == taskNum);
            if (task == null)
            {
                return WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
            }

            var oldTaskStatus = task.TaskState;
            try
            {
                if (task.TaskType == (int)TaskInboundTypeEnum.Inbound)
                {
                    // An inbound task headed for 1001 or 1002 finishes at once as ReturnFinish,
                    // without passing through HandleInboundTask.
                    if (task.NextAddress == "1001" || task.NextAddress == "1002")
                    {
                        task.TaskState = (int)TaskInStatusEnum.ReturnFinish;
                    }
                    else
                    {
                        // Otherwise the route-driven inbound handler sets the next state and may
                        // change RGV type, addresses and roadway. A state it does not handle
                        // throws, and nothing is saved.
                        HandleInboundTask(task);
                    }
                }
                else if (task.TaskType == (int)TaskOutboundTypeEnum.Outbound)
                {
                    HandleOutboundTask(task);
                }
                else
                {
                    return WebResponseContent.Instance.Error("未知的任务类型");
                }
                task.ExceptionMessage = string.Empty;
                // The task is saved before the end-state reporting below. Example: an inbound task
                // in MotherCarExecuting becomes AtPickStation, is saved and logged, then reported
                // with status 2 and an empty final address.
                BaseDal.UpdateData(task);
                var oldTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(oldTaskStatus);
                var newTaskStatusStr = _taskExecuteDetailService.GetEnumDescription(task.TaskState);
                _taskExecuteDetailService.AddTaskExecuteDetail(task.TaskId, App.User.UserId > 0 ? $"人工手动将任务状态从【{oldTaskStatusStr}】跳转到【{newTaskStatusStr}】" : $"系统自动流程，任务状态从【{oldTaskStatusStr}】转到【{newTaskStatusStr}】");

                if (task.TaskState == (int)TaskInStatusEnum.AtPickStation || task.TaskState == (int)TaskOutStatusEnum.OutFinish || task.TaskState == (int)TaskInStatusEnum.ReturnFinish)
                {
                    // When the destination is "1001"/"1002", the task is archived and deleted
                    // right after reporting, so it leaves the live table in this call; a failed
                    // archive keeps it there. Other inbound and outbound end states stay in the
                    // table.
                    if (task.NextAddress == "1001" || task.NextAddress == "1002")
                    {
                        // Reported as status 3 with the return address as the final address.
                        TaskResultIn(task.LJTaskNum.ToString(), task.NextAddress, 3, "");
                        if (AutomaticTaskCompleted(task).Status)
                        {
                            BaseDal.DeleteData(task);
                        }
                    }
                    else if (task.TaskType == (int)TaskInboundTypeEnum.Inbound && task.NextAddress != "1001" && task.NextAddress != "1002")
                    {
                        TaskResultIn(task.LJTaskNum.ToString(), "", 2, "");
                    }
                    else if (task.TaskType == (int)TaskOutboundTypeEnum.Outbound)
                    {
                        // Outbound completion carries the task's NextAddress as the final address.
                        TaskResultOut(task.LJTaskNum.ToString(), task.NextAddress, 2, "");//出库任务带目标地址回复
                    }
                }

                return WebResponseContent.Instance.OK();
            }
            catch (Exception)
            {
                // The exception text is not returned. An exception thrown after UpdateData, in
                // reporting or archiving, leaves the new state saved even though an error is
                // returned.
                return WebResponseContent.Instance.Error("更新任务状态时发生系统错误");
            }
        }



        /// <summary>
        /// 更新入库异常的任务状态
        /// </summary>
        /// <param name="taskNum">任务号</param>
        /// <returns></returns>
        public WebResponseContent HandleInAbnormal(int taskNum)
        {
            var task = BaseDal.QueryFirst(x => x.TaskNum == taskNum);
            if (task == null)
            {
                return WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
            }
            // The current state is not checked: any task found is put into InException with the
            // transfer type, and no execution detail is written.
            task.TaskState = (int)TaskInStatusEnum.InException;
            task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;

            BaseDal.UpdateData(task);
            return WebResponseContent.Instance.OK();

        }


        /// <summary>
        /// 更新入库任务状态
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private void HandleInboundTask(Dt_Task task)
        {
            // Only the five executing states are handled, and a waiting state throws. This is why
            // NextStepeXecuted sends waiting states to UpdateTaskStatusToNext and executing states
            // to UpdateTaskStatus.
            switch (task.TaskState)
            {

                // Feed-in done: the task waits for transfer with next address 1021, which makes it
                // visible to GetInkouFinhuoTask.
                case (int)TaskInStatusEnum.FeedInExecuting:
                    task.TaskState = (int)TaskInStatusEnum.TransferWaiting;
                    task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;
                    task.NextAddress = "1021";
                    break;
                case (int)TaskInStatusEnum.TransferExecuting:
                    // 判断任务所走的巷道
                    HandleInboundRelease(task);
                    break;
                // Child car leg done: the task waits for placement under the transfer type, as
                // ViceChariotPlacingTask expects, and its addresses stay unchanged.
                case (int)TaskInStatusEnum.ChildCarExecuting:
                    task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;
                    task.TaskState = (int)TaskInStatusEnum.ChildCarPlacingWaiting;
                    break;
                case (int)TaskInStatusEnum.ChildCarPlacing:
                    HandleInboundZichemove(task);
                    break;
                // Mother car done: AtPickStation is the state that UpdateTaskStatus reports
                // upstream and that a pick report with status 1 in StkPickPutStatus moves on.
                case (int)TaskInStatusEnum.MotherCarExecuting:
                    task.TaskState = (int)TaskInStatusEnum.AtPickStation;
                    break;
                default:
                    throw new InvalidOperationException($"未知的入库任务状态: {task.TaskState}");
            }
        }

        //入库任务的母车道路释放分支
        private void HandleInboundRelease(Dt_Task task)
        {
            // After transfer the task always becomes a waiting child car task; the route only
            // decides the roadway and the addresses.
            task.TaskState = (int)TaskInStatusEnum.ChildCarWaiting; 
            task.RGVTaskType = (int)RGVTaskTypeEnum.ChildCarTask;

            // Routes are looked up from the address the task was heading to. Target "1" or "2"
            // uses the non-end inbound route toward that target, and any other target uses the
            // route toward 1061. Example: NextAddress 1021 with target "3" takes the route that
            // starts at 1021 and has ChildPosi 1061.
            var router = _routerRepository.QueryFirst(x => x.StartPosi == task.NextAddress && x.InOutType == 1 && x.IsEnd == false && x.ChildPosi == task.TargetAddress);         
            if (task.TargetAddress != "1" && task.TargetAddress != "2")
            {
                router = _routerRepository.QueryFirst(x => x.StartPosi == task.NextAddress && x.InOutType == 1 && x.IsEnd == false && x.ChildPosi == "1061");
            }
            // The task moves into the route's lane: the route start becomes the current position
            // and the route's next position becomes the new NextAddress.
            task.Roadway = router.ChildPosiDeviceCode;
            task.CurrentAddress = router.StartPosi;
            task.NextAddress = router.NextPosi;
        }

        //入库任务的子车到母车分支
        private void HandleInboundZichemove(Dt_Task task)
        {
            Dt_Router router;
            // Targets "1" and "2" go straight to the mother car, and the end route starting at
            // NextAddress gives the new lane and addresses.
            if (task.TargetAddress == "1" || task.TargetAddress == "2")
            {
                task.TaskState = (int)TaskInStatusEnum.MotherCarWaiting;
                task.RGVTaskType = (int)RGVTaskTypeEnum.MotherCarTask;

                router = _routerRepository.QueryFirst(x => x.IsEnd == true && x.StartPosi == task.NextAddress && x.InOutType == 1);
                task.CurrentAddress = router.StartPosi;
                task.NextAddress = router.NextPosi;
                task.Roadway = router.ChildPosiDeviceCode;
            }
            else
            {
                // Other targets first try a further non-end route toward the target from
                // NextAddress, which gives another child car leg; when none exists, the end route
                // toward the target hands the task to the mother car. For example, after placing
                // at 1061 with target "3", a non-end route from 1061 to "3" yields
                // ChildCarWaiting, otherwise MotherCarWaiting.
                var nextRouterStart = _routerRepository.QueryFirst(x => x.StartPosi == task.NextAddress && x.InOutType == 1 && x.ChildPosi == task.TargetAddress && x.IsEnd == false);
                if (nextRouterStart != null)
                {
                    //子车到子车
                    task.TaskState = (int)TaskInStatusEnum.ChildCarWaiting; 
                    task.RGVTaskType = (int)RGVTaskTypeEnum.ChildCarTask;
                    task.CurrentAddress = nextRouterStart.StartPosi;
                    task.NextAddress = nextRouterStart.NextPosi;
                    task.Roadway = nextRouterStart.ChildPosiDeviceCode;
                }
                else
                {
                    //子车到站点
                    var nextRouterEnd = _routerRepository.QueryFirst(x => x.StartPosi == task.NextAddress && x.InOutType == 1 && x.ChildPosi == task.TargetAddress && x.IsEnd == true);
                    task.TaskState = (int)TaskInStatusEnum.MotherCarWaiting;
                    task.RGVTaskType = (int)RGVTaskTypeEnum.MotherCarTask;
                    task.CurrentAddress = nextRouterEnd.StartPosi;
                    task.NextAddress = nextRouterEnd.NextPosi;
                    task.Roadway = nextRouterEnd.ChildPosiDeviceCode;
                }
            }
        }

        /// <summary>
        /// 更新出库任务状态
        /// </summary>
        /// <param name="task"></param>
        private void HandleOutboundTask(Dt_Task task)
        {
            switch (task.TaskState)
            {
                case (int)TaskOutStatusEnum.MotherCarExecuting:
                    // Mother car done: the first outbound route starting at NextAddress becomes
                    // the first child car leg. For tasks from TaskInstruction, NextAddress is the
                    // station's ZicheMotherinlaw.
                    var router = _routerRepository.QueryFirst(x => x.StartPosi == task.NextAddress && x.InOutType == 2);

                    task.CurrentAddress = router.StartPosi;
                    task.NextAddress = router.NextPosi;
                    task.Roadway = router.ChildPosiDeviceCode;
                    task.TaskState = (int)TaskOutStatusEnum.ChildCarWaiting;
                    task.RGVTaskType = (int)RGVTaskTypeEnum.ChildCarTask;
                    break;
                // Child car leg done: the task waits for transfer, which GetFinhuoTask finds, and
                // its addresses stay unchanged.
                case (int)TaskOutStatusEnum.ChildCarExecuting:
                    task.TaskState = (int)TaskOutStatusEnum.TransferWaiting;
                    task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;
                    break;
                case (int)TaskOutStatusEnum.TransferExecuting:
                    HandleOutboundZicheRelease(task);
                    break;
                // Outlet done: the task waits to be unstacked under the transfer type, and
                // GetOutkouFinhuoTask offers it only once NextAddress is set.
                case (int)TaskOutStatusEnum.OutletExecuting:
                    task.TaskState = (int)TaskOutStatusEnum.UnstackWaiting;
                    task.RGVTaskType = (int)RGVTaskTypeEnum.TransferTask;
                    break;
                // Unstacking done: OutFinish, which UpdateTaskStatus reports as outbound status 2.
                case (int)TaskOutStatusEnum.Unstacking:
                    task.TaskState = (int)TaskOutStatusEnum.OutFinish;
                    break;
                default:
                    throw new InvalidOperationException($"未知的出库任务状态: {task.TaskState}");
            }
        }

        // 释放出库任务的子车的逻辑
        private void HandleOutboundZicheRelease(Dt_Task task)
        {
            // Unlike the other route lookups, this one uses CurrentAddress, the start of the leg
            // just finished, to learn whether that leg was the last.
            var router = _routerRepository.QueryFirst(x => x.StartPosi == task.CurrentAddress && x.InOutType == 2);
            if (router == null)
            {
                throw new InvalidOperationException("未找到对应的路由信息");
            }

            // Last leg: the task moves to the outlet station RGV118 at 1171 with an empty
            // NextAddress, the shape that GetOutchachekouFinhuoTask and the outbound branch of
            // UpdateDeliveryAddress look for.
            if (router.IsEnd)
            {
                task.TaskState = (int)TaskOutStatusEnum.OutletWaiting;
                task.RGVTaskType = (int)RGVTaskTypeEnum.ChildCarTask;
                task.Roadway = "RGV118";
                task.CurrentAddress = "1171";
                task.NextAddress = "";
            }
            else
            {
                // Otherwise the next leg starts at NextAddress and the task waits for a child car
                // again. A missing route throws, and UpdateTaskStatus then saves nothing.
                var nextRouter = _routerRepository.QueryFirst(x => x.StartPosi == task.NextAddress && x.InOutType == 2);
                if (nextRouter == null)
                {
                    throw new InvalidOperationException("未找到下一个路由信息");
                }
                task.TaskState = (int)TaskOutStatusEnum.ChildCarWaiting;
                task.RGVTaskType = (int)RGVTaskTypeEnum.ChildCarTask;
                task.CurrentAddress = nextRouter.StartPosi;
                task.NextAddress = nextRouter.NextPosi;
                task.Roadway = nextRouter.ChildPosiDeviceCode;
            }
        }


        /// <summary>
        /// 堆垛机输送机/机械手在库检查状态查询
        /// </summary>
        public RGVStoResponse RgvStatus(StatusqueryReception statusquery)
        {

            var rgvStoResponse = new RGVStoResponse();
            try
            {
                // Each item replaces data with a one-element list, so the response carries the
                // result of the last item only.
                foreach (var item in statusquery.data)
                {
                    if (statusquery == null)
                    {

                        rgvStoResponse.code = 1;
                        rgvStoResponse.msg = "明和WCS接收到的参数为空，请检查";
                        return rgvStoResponse;
                    }
                    if (item.rgvTag == null)
                    {
                        rgvStoResponse.code = 1;
                        rgvStoResponse.msg = "明和WCS接收到RGV编号为空，请检查";
                        return rgvStoResponse;
                    }
                    // The RGV must be among the devices in Storage.Devices by DeviceCode, and a
                    // missing one is answered as disconnected.
                    IDevice rgvPost = Storage.Devices.FirstOrDefault(x => x.DeviceCode == item.rgvTag);
                    if (rgvPost == null)
                    {
                        rgvStoResponse.code = 1;
                        rgvStoResponse.msg = "查询的RGV已断线";
                        return rgvStoResponse;
                    }
                    //将对象类型设置为SpeStackerCrane
                    var spe = (SpeStackerCrane)rgvPost;
                    //获取RGV所有设备参数信息
                    List<DeviceProDTO> rgvAllPrograms = spe.DeviceProDTOs;
                    //查询RGV当前位置
                    DeviceProDTO rgvlocation = rgvAllPrograms.FirstOrDefault(x => x.DeviceChildCode == item.rgvTag && x.DeviceProParamName == "RGVCurrentlocation" && x.DeviceProParamType == "RGVCurrentlocation");

                    // pick reports status 1 when the RGV is at the station's Motherinlaw position
                    // with equipment status 1 and auto status 1. put reports status 2 at the same
                    // position with equipment status 0 and auto status 1. Anything else is status
                    // 0. Example: position equal to Motherinlaw, equipment 0 and auto 1 gives 0
                    // for pick and 2 for put.
                    if (item.type == "pick")
                    {
                        AGVStation aGVStation = _gvStationService.Corridorequipment(item.rgvTag);
                        if (aGVStation == null) 
                        {
                            rgvStoResponse.code = 1;
                            rgvStoResponse.msg = "未查找到该RGV";
                            return rgvStoResponse;
                        }
                        DeviceProDTO EquipmentStatus = rgvAllPrograms.FirstOrDefault(x => x.DeviceChildCode == item.rgvTag && x.DeviceProParamName == "RgvEquipmentStatus" && x.DeviceProParamType == "RgvEquipmentStatus");
                        DeviceProDTO RgvAutoStatus = rgvAllPrograms.FirstOrDefault(x => x.DeviceChildCode == item.rgvTag && x.DeviceProParamName == "RgvCraneAutoStatus" && x.DeviceProParamType == "RgvCraneAutoStatus");
                        // All three values are read live from the device as Int16 at the addresses
                        // held in its parameter list.
                        var Equipmentvalue = spe.Communicator.Read<Int16>(EquipmentStatus.DeviceProAddress);//设备状态
                        var RgvAutovalue = spe.Communicator.Read<Int16>(RgvAutoStatus.DeviceProAddress);//是否为自动状态
                        var rgvvalue = spe.Communicator.Read<Int16>(rgvlocation.DeviceProAddress);//位置信息 

                        if ((rgvvalue == aGVStation.Motherinlaw) && Equipmentvalue == 1 && RgvAutovalue == 1)
                        {
                            rgvStoResponse.code = 0;
                            rgvStoResponse.data = new List<RgvOperation> {new RgvOperation { 
                                rgvTag=item.rgvTag,type=item.type,status=1
                            } };
                        }
                        else 
                        {
                            rgvStoResponse.code = 0;
                            rgvStoResponse.data = new List<RgvOperation> {new RgvOperation {
                                rgvTag=item.rgvTag,type=item.type,status=0
                            } };
                        }
                    }
                    else if (item.type == "put")
                    {
                        AGVStation aGVStation = _gvStationService.Corridorequipment(item.rgvTag);
                        var rgvvalue = spe.Communicator.Read<Int16>(rgvlocation.DeviceProAddress);//位置信息 

                        List<DeviceProDTO> rgvAllPrograms2 = spe.DeviceProDTOs;
                        DeviceProDTO EquipmentStatus = rgvAllPrograms2.FirstOrDefault(x => x.DeviceChildCode == item.rgvTag && x.DeviceProParamName == "RgvEquipmentStatus" && x.DeviceProParamType == "RgvEquipmentStatus");
                        DeviceProDTO RgvAutoStatus = rgvAllPrograms2.FirstOrDefault(x => x.DeviceChildCode == item.rgvTag && x.DeviceProParamName == "RgvCraneAutoStatus" && x.DeviceProParamType == "RgvCraneAutoStatus");


                        var Equipmentvalue = spe.Communicator.Read<Int16>(EquipmentStatus.DeviceProAddress);
                        var RgvAutovalue = spe.Communicator.Read<Int16>(RgvAutoStatus.DeviceProAddress);
                        if ((aGVStation.Motherinlaw == rgvvalue) && Equipmentvalue == 0 && RgvAutovalue == 1)
                        {
                            rgvStoResponse.code = 0;
                            rgvStoResponse.data = new List<RgvOperation> {new RgvOperation {
                                rgvTag=item.rgvTag,type=item.type,status=2
                            } };
                        }
                        else 
                        {
                            rgvStoResponse.code = 0;
                            rgvStoResponse.data = new List<RgvOperation> {new RgvOperation {
                                rgvTag=item.rgvTag,type=item.type,status=0
                            } };
                        }

                    }
                    else
                    {
                        // An unknown type sets code 1, but the loop continues with the next item.
                        rgvStoResponse.code = 1;
                        rgvStoResponse.msg = "明和WCS接收的参数类型错误，实际接收值为：" + item.type;
                    }
                }


                return rgvStoResponse;
            }
            catch (Exception e)
            {
                // Any exception, including a device that is not a SpeStackerCrane, ends the call
                // with code 1 and the exception message.
                rgvStoResponse.code = 1;
                rgvStoResponse.msg = $"明和WCS接口错误：{e.Message}";
                return rgvStoResponse;
            }
        }

        /// <summary>
        /// 堆垛机取放货位置查询
        /// </summary>
        public ExpoReverse StkPickPutStatus(SCstatusReception sCstatus)
        {

            ExpoReverse expoReverse = new ExpoReverse();
            try
            {
                foreach (var item in sCstatus.data)
                {
                    if (sCstatus == null)
                    {

                        expoReverse.code = 1;
                        expoReverse.msg = $"明和WCS接收到的参数为空，请检查";
                        return expoReverse;
                    }
                    if (item.rgvTag == null)
                    {
                        expoReverse.code = 1;
                        expoReverse.msg = $"明和WCS接收到RGV编号为空，请检查";
                        return expoReverse;
                    }
                    // Only pick reports change tasks. Status 1 moves the roadway's inbound task
                    // from AtPickStation to StackerPicking, and status 2 finishes a task in
                    // StackerPicking. Other pick statuses and every put report leave tasks alone.
                    if (item.type == "pick")
                    {
                        if (item.status == 1)
                        {
                            // The task's roadway must equal the reported rgvTag; the routing
                            // helpers set Roadway from a route's ChildPosiDeviceCode.
                            var dt_task = BaseDal.QueryFirst(x => x.TaskType == (int)TaskInboundTypeEnum.Inbound && x.TaskState == (int)TaskInStatusEnum.AtPickStation && x.Roadway == item.rgvTag);
                            if (dt_task == null)
                            {

                                expoReverse.code = 1;
                                expoReverse.msg = $"明和WCS未找到需要取货的任务";
                                return expoReverse;
                            }
                            // No execution detail is written for this step.
                            dt_task.TaskState = (int)TaskInStatusEnum.StackerPicking;
                            BaseDal.UpdateData(dt_task);
                            expoReverse.code = 0;
                        }
                        else if (item.status == 2)
                        {
                            var dt_task = BaseDal.QueryFirst(x => x.TaskType == (int)TaskInboundTypeEnum.Inbound && x.TaskState == (int)TaskInStatusEnum.StackerPicking && x.Roadway == item.rgvTag);
                            if (dt_task == null)
                            {

                                expoReverse.code = 1;
                                expoReverse.msg = $"明和WCS未找到需要取货的任务";
                                return expoReverse;
                            }
                            dt_task.TaskState = (int)TaskInStatusEnum.InFinish;
                            // The history row is written with state 295 before the live row is
                            // deleted. A failed history insert keeps the live task and is reported.
                            // There is no transaction, so a failed delete leaves the task in both
                            // tables.
                            if (!AutomaticTaskCompleted(dt_task).Status)
                            {
                                expoReverse.code = 1;
                                expoReverse.msg = $"明和WCS任务完成失败";
                                return expoReverse;
                            }
                            BaseDal.DeleteData(dt_task);
                            expoReverse.code = 0;
                        }
                    }
                    else if (item.type == "put")
                    {

                        expoReverse.code = 0;
                    }
                    else
                    {
                        expoReverse.code = 1;
                        // An unknown type sets code 1, but later items can set it back to 0.
                        expoReverse.msg =$"明和WCS接收的参数类型错误，实际接收值为：" + item.type;
                    }
                }


                return expoReverse;
            }
            catch (Exception e)
            {
                expoReverse.code = 1;
                expoReverse.msg = $"明和WCS接口错误：{e.Message}";
                return expoReverse;
            }
        }
        /// <summary>
        /// 堆垛机/输送机累计报警状态同步
        /// </summary>
        public ExpoReverse StkErrorStatus(SCErrorStatusReception sCErrorStatus)
        {

            ExpoReverse expoReverse = new ExpoReverse();
            try
            {
                if (sCErrorStatus == null)
                {

                    expoReverse.code = 1;
                    expoReverse.msg = $"明和WCS接收到的参数为空，请检查";
                    return expoReverse;
                }
                List<EquipmentStatus> changedStatuses = new List<EquipmentStatus>();
                // All equipment status rows are loaded once and compared in memory, and only rows
                // whose status differs are written, in one batch. Example: three items where only
                // one stacker's errorStatus changed update one row.
                List<EquipmentStatus> equipmentStatuses = _equipmentStatusService.GetEquipmentStatus();
                foreach (var item in sCErrorStatus.data)
                {
                    // A stackerName without a matching row makes Find return null, so the call
                    // ends in the catch block before any update is written.
                    EquipmentStatus equipmentStatus = equipmentStatuses.Find(x => x.Equipment_Number == item.stackerName);
                    if (equipmentStatus.Equipment_Status != item.errorStatus)
                    {
                        equipmentStatus.Equipment_Status = item.errorStatus;
                        changedStatuses.Add(equipmentStatus);
                    }

                }
                if (changedStatuses.Count > 0)
                {
                    _equipmentStatusService.UpdateData(changedStatuses);
                }
                // Success is reported also when no status changed.
                expoReverse.code = 0;
                return expoReverse;
            }
            catch (Exception e)
            {
                WriteLog.Write_Log("设备状态更改", "堆垛机状态更改", "异常", e.Message);
                expoReverse.code = 1;
                expoReverse.msg = $"明和WCS接口错误：{e.Message}";
                return expoReverse;
            }
        }

        /// <summary>
        /// 任务取消
        /// </summary>
        public ExpoReverse TaskCancel(TaskcanceledReception taskcanceled)
        {

            ExpoReverse expoReverse = new ExpoReverse();
            try
            {
                // All inbound tasks are loaded once and matched in memory by LJTaskNum, so an
                // outbound task number is answered as not found.
                List<Dt_Task> tasks = BaseDal.QueryData(x => x.TaskType == (int)TaskInboundTypeEnum.Inbound);
                foreach (var item in taskcanceled.data)
                {
                    if (taskcanceled == null)
                    {

                        expoReverse.code = 1;
                        expoReverse.msg = $"明和WCS接收到的参数为空，请检查";
                        return expoReverse;
                    }
                    Dt_Task dt_Task = tasks.FirstOrDefault(x => x.LJTaskNum == item.taskNo);
                    if (dt_Task != null)
                    {

                        // Only a task still in InNew is cancelled: its state is set to InCancel
                        // for the history copy, and then the live row is deleted.
                        if (dt_Task.TaskState == (int)TaskInStatusEnum.InNew)
                        {
                            dt_Task.TaskState = (int)TaskInStatusEnum.InCancel;
                            _task_HtyService.AddTaskHty(dt_Task);
                            BaseDal.DeleteData(dt_Task);
                            expoReverse.code = 0;

                            WriteLog.Write_Log("兰剑调取任务取消信息", "任务取消", "信息", $"任务号：{dt_Task.TaskNum}，已取消");
                        }
                        else
                        {
                            // A task already running stops the batch with code 0 and a message,
                            // and tasks cancelled for earlier items stay cancelled.
                            expoReverse.code = 0;
                            expoReverse.msg = $"当前任务已在执行中，不可取消！任务号：{item.taskNo}";
                            return expoReverse;
                        }

                    }
                    else
                    {

                        expoReverse.code = 0;
                        expoReverse.msg = $"未找到入库任务，任务号：{item.taskNo}";
                        return expoReverse;
                    }

                }



                return expoReverse;
            }
            catch (Exception e)
            {
                expoReverse.code = 1;
                expoReverse.msg = $"明和WCS接口错误：{e.Message}";
                return expoReverse;
            }
        }


        /// <summary>
        /// 兰剑WCS堆垛机运行情况查询
        /// </summary>
        public WebResponseContent StkRunStatus()
        {
            WebResponseContent webResponseContent = new WebResponseContent();

            // Queries all stackers under the single name ALL and reads only the first entry of the
            // reply: runStatus 0 gives OK, and any other value gives an error.
            StkRunStatusReception request = new StkRunStatusReception()
            {
                data = new List<StkRunStatusData>() { new StkRunStatusData() { stackerName = "ALL" } }

            };
            var StkRunStatusRt = HttpHelper.Post<StkRunStatusReturns>(urlLanJianWCSAPI + LanJianStkRunStatus, request, "查询堆垛机运行状态");
            if (StkRunStatusRt.code == 0)
            {
                if (StkRunStatusRt.data[0].runStatus == 0)
                {
                    return webResponseContent.OK();
                }
                else
                {
                    return webResponseContent.Error("有堆垛机在运行中，不可限制");
                }
            }
            else
            {
                WriteLog.Write_Log("堆垛机运行状态查询", "状态查询失败", "接口调取失败", $"返回内容：{StkRunStatusRt.msg}");
            }
            // Reached only when the remote call returns a non-zero code, whose message is passed
            // on.
            return webResponseContent.Error("调取兰剑WCS失败！，返回内容：" + StkRunStatusRt.msg);
        }

        /// <summary>
        /// 入WMS库任务结果反馈接口
        /// </summary>
        public WebResponseContent TaskResultIn(string taskNo, string finalAddress, int status, string remark)
        {
            WebResponseContent webResponseContent = new WebResponseContent();

            // Sends one feedback entry of type 1 to the base URL plus the task-result path.
            // Callers here pass status 2 for a finished inbound task, and status 3 for tasks
            // headed to 1001 or 1002 and for cancellations.
            TaskfeedbackResponse request = new TaskfeedbackResponse()
            {
                data = new List<TaskfeedbackData>() {new TaskfeedbackData()
                {
                    taskNo =taskNo,
                    type=1,//入库反馈
                    finalAddress =finalAddress,
                    status =status,
                    remark=remark,
                } }

            };
            var StkRunStatusRt = HttpHelper.Post<StkRunStatusReturns>(urlLanJianWCSAPI + LanJiantaskResult, request, "任务反馈接口");

            // Status is OK in both branches; the outcome is carried only in the message text and
            // the log entry.
            if (StkRunStatusRt.code == 0)
            {
                WriteLog.Write_Log("入库任务上传情况", "正常上传", "内容信息", $"任务编号：{taskNo},目标地址：{finalAddress}，上传状态：{status}，信息内容：{remark}");
                webResponseContent.OK("上传成功");
            }
            else
            {
                WriteLog.Write_Log("入库任务上传情况", "上传失败", "内容信息", $"任务编号：{taskNo},目标地址：{finalAddress}，上传状态：{status}，信息内容：{remark}=====》上传失败，原因：{StkRunStatusRt.msg}");
                webResponseContent.OK("上传失败，原因：" + StkRunStatusRt.msg);
            }
            return webResponseContent;
        }

        /// <summary>
        /// 出WMS库任务结果反馈接口
        /// </summary>
        public WebResponseContent TaskResultOut(string taskNo, string finalAddress, int status, string remark)
        {
            WebResponseContent webResponseContent = new WebResponseContent();

            // Works like TaskResultIn with type 2; callers pass the task's NextAddress as the
            // final address.
            TaskfeedbackResponse request = new TaskfeedbackResponse()
            {
                data = new List<TaskfeedbackData>() {new TaskfeedbackData()
                {
                    taskNo =taskNo,
                    type=2,//出库反馈
                    finalAddress =finalAddress,
                    status =status,
                    remark=remark,
                } }

            };
            var StkRunStatusRt = HttpHelper.Post<StkRunStatusReturns>(urlLanJianWCSAPI + LanJiantaskResult, request, "任务反馈接口");

            // As in TaskResultIn, Status is OK in both branches.
            if (StkRunStatusRt.code == 0)
            {
                WriteLog.Write_Log("出库任务上传情况", "正常上传", "内容信息", $"任务编号：{taskNo},目标地址：{finalAddress}，上传状态：{status}，信息内容：{remark}");
                webResponseContent.OK("上传成功");
            }
            else
            {
                WriteLog.Write_Log("出库任务上传情况", "上传失败", "内容信息", $"任务编号：{taskNo},目标地址：{finalAddress}，上传状态：{status}，信息内容：{remark}=====》上传失败，原因：{StkRunStatusRt.msg}");
                webResponseContent.OK("上传失败，原因：" + StkRunStatusRt.msg);
            }
            return webResponseContent;
        }


        /// <summary>
        /// 任务自动完成，调度跳转到完成按钮
        /// </summary>
        /// <param name="dt_task">任务</param>
        /// <returns></returns>
        public WebResponseContent AutomaticTaskCompleted(Dt_Task dt_task)
        {

            try
            {
                // Copies the live task into a history row marked as finished automatically, with
                // the current user as creator. It does not delete the live row; UpdateTaskStatus
                // and StkPickPutStatus delete it only when this method returns OK.
                var Task = new Dt_Task_hty()
                {
                    TaskNum = dt_task.TaskNum,
                    PalletCode = dt_task.PalletCode,
                    Roadway = dt_task.Roadway,
                    TaskType = dt_task.TaskType,
                    TaskState = dt_task.TaskState,                
                    SourceAddress = dt_task.SourceAddress,
                    TargetAddress = dt_task.TargetAddress,
                    CurrentAddress = dt_task.CurrentAddress,
                    NextAddress = dt_task.NextAddress,
                    WMSId = dt_task.WMSId,
                    Dispatchertime = dt_task.Dispatchertime,
                    Remark = "自动完成",
                };
                Task.Creater =  App.User.UserName;
                Task.CreateDate = DateTime.Now;
                Task.RGVTaskType = dt_task.RGVTaskType;
                Task.RGVCurrentexecution = dt_task.RGVCurrentexecution;
                // The result of AddData is not inspected, so OK here means only that no exception
                // was thrown.
                _task_HtyService.AddData(Task);
                return WebResponseContent.Instance.OK();
            }
            catch (Exception)
            {
                return WebResponseContent.Instance.Error("任务完成失败！");
            }
        }

        /// <summary>
        /// 手动完成任务或者自动完成任务
        /// </summary>
        /// <param name="id">任务号</param>
        /// <param name="CompletionType">完成类型: 1代表手动完成,2代表自动完成</param>
        /// <returns></returns>
        public WebResponseContent CompletedManually(int id, int CompletionType)
        {

            var _db = BaseDal.Db;

            try
            {
                // The transaction covers the history insert and the delete. The feedback post
                // between them goes out over HTTP and is not undone by a rollback.
                _db.Ado.BeginTran();//开启事务来处理
                // QueryData loads all tasks and the match on TaskId happens in memory. id is the
                // row id, whereas NextStepeXecuted looks tasks up by TaskNum.
                var Task = BaseDal.QueryData().Where(x => x.TaskId == id).FirstOrDefault();
                if (Task == null)
                {
                    _db.Ado.RollbackTran();
                    return WebResponseContent.Instance.Error("未查询到任务");
                }

                // CompletionType 1 is manual, and any other value is recorded as automatic.
                string Remark = CompletionType == 1 ? "人工手动完成" : "自动完成";

                var addHtyResult = _task_HtyService.AddData(new Dt_Task_hty()
                {
                    TaskNum = Task.TaskNum,
                    PalletCode = Task.PalletCode,
                    Roadway = Task.Roadway,
                    TaskType = Task.TaskType,
                    TaskState = Task.TaskState,
                    SourceAddress = Task.SourceAddress,
                    TargetAddress = Task.TargetAddress,
                    CurrentAddress = Task.CurrentAddress,
                    NextAddress = Task.NextAddress,
                    WMSId = Task.WMSId,
                    Dispatchertime = Task.Dispatchertime,
                    Remark = Remark,
                    Creater = App.User.UserName,
                    CreateDate = DateTime.Now,
                    RGVTaskType = Task.RGVTaskType,
                    RGVCurrentexecution=Task.RGVCurrentexecution
                });

                if (!addHtyResult.Status)
                {
                    _db.Ado.RollbackTran();
                    return WebResponseContent.Instance.Error(Remark + "失败！");

                }

                // Feedback follows the same three cases as UpdateTaskStatus, with a
                // manual-completion remark: status 3 for 1001 or 1002, and status 2 otherwise.
                if (Task.NextAddress == "1001" || Task.NextAddress == "1002")
                {
                    TaskResultIn(Task.LJTaskNum.ToString(), Task.NextAddress, 3, "手动完成");
                }
                else if (Task.TaskType == (int)TaskInboundTypeEnum.Inbound && Task.NextAddress != "1001" && Task.NextAddress != "1002")
                {
                    TaskResultIn(Task.LJTaskNum.ToString(), "", 2, "手动完成");
                }
                else if (Task.TaskType == (int)TaskOutboundTypeEnum.Outbound)
                {
                    TaskResultOut(Task.LJTaskNum.ToString(), Task.NextAddress, 2, "手动完成");//出库任务带目标地址回复
                }

                // A failed delete rolls back the history insert as well.
                if (!BaseDal.DeleteData(Task))
                {
                    _db.Ado.RollbackTran();
                    return WebResponseContent.Instance.Error("删除任务失败所有操作回滚！");
                }
                _db.Ado.CommitTran();
                return WebResponseContent.Instance.OK(Remark + "成功！");
            }
            catch (Exception)
            {
                _db.Ado.RollbackTran();
                return WebResponseContent.Instance.Error("任务完成失败！");
            }


        }

        /// <summary>
        /// 手动取消并删除任务
        /// </summary>
        /// <param name="id">任务号</param>
        /// <returns></returns>
        public WebResponseContent MHWCSTaskCancel(int id)
        {

            var _db = BaseDal.Db;
            try
            {
                _db.Ado.BeginTran();//开启事务来处理
                // As in CompletedManually, the task is matched on TaskId after all rows are
                // loaded.
                var Task = BaseDal.QueryData().Where(x => x.TaskId == id).FirstOrDefault();
                if (Task == null)
                {
                    _db.Ado.RollbackTran();
                    return WebResponseContent.Instance.Error("未查询到任务");
                }
                Dt_Task_hty hty = new Dt_Task_hty();
                hty.TaskNum = Task.TaskNum;
                hty.PalletCode = Task.PalletCode;
                hty.Roadway = Task.Roadway;
                hty.TaskType = Task.TaskType;
                // The history state comes from comparing TaskType with the inbound type value: at
                // or above it the task is archived as InCancel, below it as OutCancel.
                hty.TaskState = Task.TaskType >= (int)TaskInboundTypeEnum.Inbound ? (int)TaskInStatusEnum.InCancel : (int)TaskOutStatusEnum.OutCancel;
                hty.SourceAddress = Task.SourceAddress;
                hty.TargetAddress = Task.TargetAddress;
                hty.CurrentAddress = Task.CurrentAddress;
                hty.NextAddress = Task.NextAddress;
                hty.WMSId = Task.WMSId;
                hty.Dispatchertime = Task.Dispatchertime;
                hty.Remark = $"人工手动取消任务";
                hty.Creater = App.User.UserName;
                hty.CreateDate = DateTime.Now;
                hty.RGVTaskType = Task.RGVTaskType;
                hty.RGVCurrentexecution = Task.RGVCurrentexecution;
                var addHtyResult = _task_HtyService.AddData(hty);

                if (!addHtyResult.Status)
                {
                    _db.Ado.RollbackTran();
                    return WebResponseContent.Instance.Error("取消任务失败！");

                }

                // Every cancellation is reported with status 3. Tasks headed to 1001 or 1002 send
                // that address, other inbound tasks send an empty address, and all remaining tasks
                // go out as outbound feedback with NextAddress.
                if (Task.NextAddress == "1001" || Task.NextAddress == "1002")
                {
                    TaskResultIn(Task.LJTaskNum.ToString(), Task.NextAddress, 3, "任务取消");
                }
                else if (Task.TaskType == (int)TaskInboundTypeEnum.Inbound)
                {
                    TaskResultIn(Task.LJTaskNum.ToString(), "", 3, "任务取消");
                }
                else
                {
                    TaskResultOut(Task.LJTaskNum.ToString(), Task.NextAddress, 3, "任务取消");//出库任务带目标地址回复
                }

                if (!BaseDal.DeleteData(Task))
                {
                    _db.Ado.RollbackTran();
                    return WebResponseContent.Instance.Error("删除任务失败所有操作回滚！");
                }
                _db.Ado.CommitTran();
                return WebResponseContent.Instance.OK("取消任务成功！");
            }
            catch (Exception)
            {
                _db.Ado.RollbackTran();
                return WebResponseContent.Instance.Error("取消任务失败！");
            }

        }

        /// <summary>
        /// 手动任务执行下一步
        /// </summary>
        /// <param name="taskid">任务号</param>
        /// <returns></returns>
        public WebResponseContent NextStepeXecuted(int taskid)
        {
            WebResponseContent webResponseContent = new WebResponseContent();
            // Matched on TaskNum, not TaskId.
            var Task = BaseDal.QueryData().Where(x => x.TaskNum == taskid).FirstOrDefault();
            if (Task == null)
            {
                return WebResponseContent.Instance.Error("未查询到任务");
            }
            // Waiting states advance to the enum successor through UpdateTaskStatusToNext, and
            // executing states go through UpdateTaskStatus, which applies the route rules and
            // reports end states. Because inbound and outbound values share one switch, the
            // language requires every listed state to have a distinct number.
            switch (Task.TaskState)
            {
                case (int)TaskOutStatusEnum.OutNew:
                case (int)TaskOutStatusEnum.ChildCarWaiting:
                case (int)TaskOutStatusEnum.TransferWaiting:
                case (int)TaskOutStatusEnum.OutletWaiting:
                case (int)TaskOutStatusEnum.UnstackWaiting:
                case (int)TaskInStatusEnum.InNew:
                case (int)TaskInStatusEnum.TransferWaiting:
                case (int)TaskInStatusEnum.ChildCarWaiting:
                case (int)TaskInStatusEnum.ChildCarPlacingWaiting:
                case (int)TaskInStatusEnum.MotherCarWaiting:
                    webResponseContent = UpdateTaskStatusToNext(Task);
                    break;
                case (int)TaskOutStatusEnum.MotherCarExecuting:
                case (int)TaskOutStatusEnum.ChildCarExecuting:
                case (int)TaskOutStatusEnum.TransferExecuting:
                case (int)TaskOutStatusEnum.OutletExecuting:
                case (int)TaskOutStatusEnum.Unstacking:
                case (int)TaskInStatusEnum.FeedInExecuting:
                case (int)TaskInStatusEnum.TransferExecuting:
                case (int)TaskInStatusEnum.ChildCarExecuting:
                case (int)TaskInStatusEnum.ChildCarPlacing:
                case (int)TaskInStatusEnum.MotherCarExecuting:
                    webResponseContent = UpdateTaskStatus(Task.TaskNum);
                    break;
                // AtPickStation is refused here, and such a task advances through the pick reports
                // of StkPickPutStatus.
                case (int)TaskInStatusEnum.AtPickStation:
                    return WebResponseContent.Instance.Error("RGV部分任务已走位,不可往下执行");

                default:
                    return WebResponseContent.Instance.Error("任务状态错误，执行下一步失败");

            }
            return webResponseContent;
        }
    }
}
