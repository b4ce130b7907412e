/*
 * Archives finished tasks into a history table and prunes that table by age. AddTaskHty copies a
 * live Dt_Task into a new Dt_Task_hty row and saves it through the repository supplied to the base
 * class. Task_Hty_Job deletes history rows created more than 30 days before the moment it runs.
 */
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.Extensions.DependencyInjection;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_Core.DB.Models;
using DORDEBEXWCS_Core.HttpContextUser;
using DORDEBEXWCS_Core.Utilities;
using DORDEBEXWCS_ISystemServices;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;
using DORDEBEXWCS_QuartzJob.Service;
using DORDEBEXWCS_DTO.TaskInfo;

namespace DalreVan
{
    /// <summary>
    /// Dt_Task_htyService
    /// </summary>
    public class Task_HtyService : ServiceBase<Dt_Task_hty, ITask_HtyRepository>
    , ITask_HtyService
    {
        private readonly IRouterService _routerService;
        private readonly ITaskExecuteDetailService _taskExecuteDetailService;
        private readonly ITaskExecuteDetailRepository _taskExecuteDetailRepository;
        private readonly IMapper _mapper;
        /// <summary>
        /// The base constructor receives the history repository, which the methods below reach as
        /// BaseDal.
        /// </summary>
        public Task_HtyService(ITask_HtyRepository BaseDal, IRouterService routerService, ITaskExecuteDetailService taskExecuteDetailService, ITaskExecuteDetailRepository taskExecuteDetailRepository, IMapper mapper)
        : base(BaseDal)
        {
            _routerService = routerService;
            _taskExecuteDetailService = taskExecuteDetailService;
            _taskExecuteDetailRepository = taskExecuteDetailRepository;
            _mapper = mapper;
        }

        /// <summary>
        /// Builds the history row field by field, so a field added to both entities is only
        /// archived once it is also listed here. The returned response is a fresh default object,
        /// and any exception from saving reaches the caller uncaught.
        /// </summary>
        public WebResponseContent AddTaskHty(Dt_Task task)
        {
            WebResponseContent webResponse = new WebResponseContent();
            Dt_Task_hty task_hty = new Dt_Task_hty()
            {
                TaskNum = task.TaskNum,
                PalletCode = task.PalletCode,
                Roadway = task.Roadway,
                TaskType = task.TaskType,
                TaskState = task.TaskState,
                SourceAddress = task.SourceAddress,
                TargetAddress = task.TargetAddress,
                CurrentAddress = task.CurrentAddress,
                NextAddress = task.NextAddress,
                ExceptionMessage = task.ExceptionMessage,
                Grade = task.Grade,
                WMSId = task.WMSId,
                Creater = task.Creater,
                TaskId = task.TaskId,
                CreateDate = task.CreateDate,
                Dispatchertime = task.Dispatchertime,
                Remark = task.Remark,
                Modifier = task.Modifier,
                ModifyDate = DateTime.Now,
                LJTaskNum = task.LJTaskNum,
            };

            BaseDal.AddData(task_hty);
            return webResponse;
        }
        public void Task_Hty_Job()
        {
            // The cutoff uses local time and a strict comparison. Run at noon, a row created 30
            // days and one hour earlier is deleted, while one created exactly 30 days earlier at
            // noon is kept.
            var taskHtys = BaseDal.QueryData().Where(x => x.CreateDate < DateTime.Now.AddDays(-30)).ToList();
            BaseDal.DeleteData(taskHtys);
        }
    }
}
