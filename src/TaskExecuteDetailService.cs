/*
 * Records and reads execution-history rows for tasks. The two AddTaskExecuteDetail overloads look
 * up a live task through the task repository, copy its number, state and addresses into a
 * Dt_TaskExecuteDetail row with a normal or abnormal flag, and store it through the base
 * repository. GetDetailInfo builds the ordered state labels for the task's inbound or outbound
 * type plus the position of its current state. GetDetailDatas returns the rows already stored for
 * a task. Both read methods fall back to the history repository when the task is no longer in the
 * live table. GetEnumDescription and GetRGVTaskTypeDescription turn numeric codes into Description
 * labels by reflection.
 */
using SqlSugar;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using DORDEBEXWCS_Common.TaskEnum;
using DORDEBEXWCS_Core;
using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_ITaskInfoService;
using DORDEBEXWCS_Model.Models;

namespace DalreVan
{
    public class TaskExecuteDetailService : ServiceBase<Dt_TaskExecuteDetail, ITaskExecuteDetailRepository>, ITaskExecuteDetailService, IDependency
    {
        private readonly ITaskRepository _taskRepository;
        /// <summary>
        /// History-table repository, read only by the two query methods when a task number is not
        /// found among live tasks.
        /// </summary>
        private readonly ITask_HtyRepository _task_Hty;

        public TaskExecuteDetailService(ITaskExecuteDetailRepository BaseDal, ITaskRepository taskRepository,ITask_HtyRepository task_Hty) : base(BaseDal)
        {
            _taskRepository = taskRepository;
            _task_Hty= task_Hty;
        }

        /// <summary>
        /// Writes one row for the task with this primary key, taking every field, including both
        /// label texts, from the task's current values.
        /// </summary>
        public void AddTaskExecuteDetail(int taskId, string description = "")
        {
            bool flag = true;
            Dt_Task task = _taskRepository.QueryFirst(x => x.TaskId == taskId);
            // An unknown id writes nothing and raises nothing, so callers cannot tell a skipped
            // record from a saved one.
            if (task == null)
            {
                return;
            }
            int taskNum = task.TaskNum;
            int taskState = task.TaskState;
            // A row recorded while the task is suspended is not normal, so recovery skips it.
            flag = taskState != (int)TaskInStatusEnum.InPending && taskState != (int)TaskOutStatusEnum.OutPending;
            int rgvTaskType = task.RGVTaskType;
            // The state label comes from whichever status enum, outbound or inbound, defines the
            // state.
            string taskstateRemark = GetEnumDescription(taskState);
            // An RGV type code not defined in RGVTaskTypeEnum yields an empty label rather than an
            // error.
            string rgvTaskTypeRemark = GetRGVTaskTypeDescription(rgvTaskType);
            Dt_TaskExecuteDetail taskExecuteDetail = new Dt_TaskExecuteDetail
            {
                IsManual = App.User.UserId > 0,
                IsNormal = flag,
                TaskNum = taskNum,
                TaskId = taskId,
                TaskState = taskState,
                Description = description,
                CurrentAddress = task.CurrentAddress,
                NextAddress = task.NextAddress,
                Roadway = task.Roadway,
                RGVTaskType = rgvTaskType,
                TaskStateremark = taskstateRemark,
                RGVTaskTyperemark = rgvTaskTypeRemark
            };
            BaseDal.AddData(taskExecuteDetail);
        }


        /// <summary>
        /// 批量添加执行详情
        /// </summary>
        /// <param name="taskNums">任务编号集合</param>
        /// <param name="description">描述</param>
        public void AddTaskExecuteDetail(List<int> taskNums, string description = "")
        {
            try
            {
                // Rows are collected in memory and inserted together after the loop, so no row is
                // written until every task number has been resolved.
                List<Dt_TaskExecuteDetail> taskExecuteDetails = new List<Dt_TaskExecuteDetail>();
                foreach (var item in taskNums)
                {
                    bool flag = true;
                    Dt_Task task = _taskRepository.QueryFirst(x => x.TaskNum == item);
                    if (task == null)
                    {
                        // A missing task ends the whole call, and the rows already built for
                        // earlier numbers are discarded unsaved.
                        return;
                    }
                    int taskNum = task.TaskNum;
                    int taskState = task.TaskState;
                    //判断是不是异常任务 是True 否false
                    if (!int.TryParse(Enum.Parse<TaskOutStatusEnum>(taskState.ToString()).ToString(), out _))
                    {
                        // Reaching this branch means the state is a named member of
                        // TaskOutStatusEnum. Enum.Parse on a numeric string never fails, and
                        // ToString gives the member name when the value is defined but the bare
                        // digits otherwise, which int.TryParse accepts. Only outbound states
                        // numerically above OutFinish are marked abnormal; every other state stays
                        // normal.
                        if (taskState > (int)TaskOutStatusEnum.OutFinish)
                        {
                            flag = false;
                        }
                    }
                    else
                    {
                        int.TryParse(Enum.Parse<TaskInStatusEnum>(taskState.ToString()).ToString(), out _);
                    }
                    Dt_TaskExecuteDetail taskExecuteDetail = new Dt_TaskExecuteDetail
                    {
                        IsManual = App.User.UserId > 0,
                        IsNormal = flag,
                        TaskNum = taskNum,
                        TaskId = task.TaskId,
                        TaskState = taskState,
                        Description = description,
                        CurrentAddress = task.CurrentAddress,
                        NextAddress = task.NextAddress,
                    };
                    taskExecuteDetails.Add(taskExecuteDetail);
                }
                // One insert call for the whole batch.
                BaseDal.AddData(taskExecuteDetails);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 根据任务号查询任务明细
        /// </summary>
        /// <param name="taskNum">任务号</param>
        public WebResponseContent GetDetailInfo(int taskNum)
        {
            WebResponseContent responseContent = new WebResponseContent();
            try
            {
                // Replaced before any success response is built, since a task was found by then;
                // it ends up at 0 or more.
                int lastIndex = -1;
                List<object> lists = new List<object>();
                //任务状态集合
                List<int> stateList = new List<int>();
                //出入库类型
                int taskType = 0;
                //当前状态
                int taskState = 0;
                Dt_Task_hty dt_Task_Hty =  null;
                //查询出任务信息
                Dt_Task query = _taskRepository.QueryData().Where(x => x.TaskNum == taskNum).FirstOrDefault();
                //如果任务正常，走正常流程，如果异常,查询历史表
                if (query !=null)
                {
                    //出入库类型
                    taskType = query.TaskType;
                    //当前状态
                    taskState = query.TaskState;
                }else if (query == null)
                {
                    //查询历史记录
                    dt_Task_Hty= _task_Hty.QueryData().Where(x => x.TaskNum == taskNum).FirstOrDefault();
                    // The error is returned only when the number is absent from both the live and
                    // the history table.
                    if (dt_Task_Hty == null) { return responseContent.Error("任务不存在"); }
                    //出入库类型
                    taskType = dt_Task_Hty.TaskType;
                    //当前状态
                    taskState = dt_Task_Hty.TaskState;
                }
                else
                {
                    return responseContent.Error("任务不存在");
                }
                if (query != null || dt_Task_Hty != null)
                {
                    // The parsed value is a named outbound type only if its ToString is not all
                    // digits. That test picks the outbound state list; otherwise the inbound and
                    // relocation enums are tried in turn.
                    TaskOutboundTypeEnum taskTypeEnum = Enum.Parse<TaskOutboundTypeEnum>(taskType.ToString());
                    //获取正常状态
                    if (!int.TryParse(taskTypeEnum.ToString(), out _))
                    {
                        // Outbound steps are every TaskOutStatusEnum value up to OutFinish, in the
                        // ascending value order Enum.GetValues returns. Later codes are left out
                        // of the progress list.
                        stateList = Enum.GetValues(typeof(TaskOutStatusEnum)).Cast<int>().Where(x => x <= (int)TaskOutStatusEnum.OutFinish).ToList();
                        foreach (var item in stateList)
                        {
                            //查询描述信息 分开查因为枚举不是连续的数字
                            DescriptionAttribute descriptionAttribute = typeof(TaskOutStatusEnum).GetField(((TaskOutStatusEnum)item).ToString()).GetCustomAttribute<DescriptionAttribute>();
                            //如果有描述信息，返回描述信息，没有返回枚举名
                            object lse;
                            if (descriptionAttribute != null)
                            {
                                lse = new { value = item, label = descriptionAttribute.Description };
                            }
                            else
                            {
                                lse = new { value = item, label = ((TaskOutStatusEnum)item).ToString() };
                            }
                            lists.Add(lse);
                        }
                    }
                    else if (!int.TryParse(Enum.Parse<TaskInboundTypeEnum>(taskType.ToString()).ToString(), out _))
                    {
                        // For inbound types the cut-off is InPending, so the pending state, and
                        // any other code up to its value, is itself one of the listed steps.
                        stateList = Enum.GetValues(typeof(TaskInStatusEnum)).Cast<int>().Where(x => x <= (int)TaskInStatusEnum.InPending).ToList();
                        foreach (var item in stateList)
                        {
                            //查询描述信息 分开查因为枚举不是连续的数字
                            DescriptionAttribute descriptionAttribute = typeof(TaskInStatusEnum).GetField(((TaskInStatusEnum)item).ToString()).GetCustomAttribute<DescriptionAttribute>();
                            //如果有描述信息，返回描述信息，没有返回枚举名
                            object lse;
                            if (descriptionAttribute != null)
                            {
                                lse = new { value = item, label = descriptionAttribute.Description };
                            }
                            else
                            {
                                lse = new { value = item, label = ((TaskInStatusEnum)item).ToString() };
                            }
                            lists.Add(lse);
                        }
                    }
                    //判断任务类型是不是正常任务
                    else if (int.TryParse(Enum.Parse<TaskRelocationTypeEnum>(taskType.ToString()).ToString(), out _))
                    {
                        // A type that is a member of none of the three type enums ends up here.
                        // The exception is caught below and its message returned as the error.
                        throw new Exception($"任务类型错误,未找到该任务类型,任务号:【{taskNum}】,任务类型:【{taskType}】");
                    }
                    // The 1-based position of the current state in the step list. If the state is
                    // the third listed value, lastIndex is 3. A state missing from the list, or an
                    // empty list for a relocation type, gives IndexOf -1 and so lastIndex 0.
                    lastIndex = stateList.IndexOf(taskState) + 1;
                }
                // 获取第一个结果
                var currentAddress = query != null ? query.CurrentAddress : dt_Task_Hty.CurrentAddress;
                var nextAddress = query != null ? query.NextAddress : dt_Task_Hty.NextAddress;
                // The RGV type is sent as its numeric code in string form, not as a label.
                var RGVTaskType = (query != null ? query.RGVTaskType : dt_Task_Hty.RGVTaskType).ToString();
                // The labels list and lastIndex let the caller draw the progress steps. The
                // addresses and RGV type come from the live task row, or from the history row
                // for an archived task.
                responseContent = WebResponseContent.Instance.OK(null, new { lastIndex, detailList = lists,currentAddress, nextAddress, RGVTaskType });
            }
            catch (Exception ex)
            {
                // Any exception returns an error response with the exception's message.
                return responseContent.Error(ex.Message);
            }
            return responseContent;
        }


        /// <summary>
        /// 根据任务号查询任务详情
        /// </summary>
        /// <param name="taskNum">任务号</param>
        public WebResponseContent GetDetailDatas(int taskNum)
        {
            WebResponseContent responseContent = new WebResponseContent();
            try
            {
                //查询出任务是否存在
                Dt_Task query = _taskRepository.QueryData().Where(x => x.TaskNum == taskNum).FirstOrDefault();
                // Stays 0 only when the task is in neither table, and in that case it is not used
                // for the detail query.
                int TaskNum = 0;
                //如果任务正常，走正常流程，如果异常,查询历史表
               Dt_Task_hty  dt_Task_Hty=null;
                if (query !=null)
                {
                    TaskNum = query.TaskNum;
                }else if (query==null)
                {
                    //查询历史记录
                    dt_Task_Hty = _task_Hty.QueryData().Where(x => x.TaskNum == taskNum).FirstOrDefault();
                    // The history lookup may find nothing. The check below then sends the
                    // not-found error.
                    TaskNum = dt_Task_Hty?.TaskNum ?? 0;
                }
                else
                {
                    return responseContent.Error("任务不存在");
                }
                if (query != null || dt_Task_Hty != null)
               {
                    // Rows are returned ascending by TaskDetailId. A task with no recorded rows
                    // gives a successful response with an empty list.
                    List<Dt_TaskExecuteDetail> details = BaseDal.QueryData(x => x.TaskNum == TaskNum, new Dictionary<string, SqlSugar.OrderByType>
                     {
                     { nameof(Dt_TaskExecuteDetail.TaskDetailId), SqlSugar.OrderByType.Asc }
                     });
                    responseContent = WebResponseContent.Instance.OK(null, details);
                }
                else
                {
                    // Reached when the number matches neither a live task nor a history task.
                    responseContent = WebResponseContent.Instance.Error($"未找到该任务信息,任务号:【{taskNum}】");
                }
            }
            catch (Exception ex)
            {
                return responseContent.Error(ex.Message);
            }
                   
            return responseContent;

        }


        /// <summary>
        /// 根据任务状态编码查询描述信息
        /// </summary>
        /// <param name="enumValue"></param>
        /// <returns></returns>
        public string GetEnumDescription(int enumValue)
        {
            // A code defined in TaskOutStatusEnum is always labelled from that enum, even if
            // TaskInStatusEnum also defines it. Any other code is looked up in TaskInStatusEnum.
            Type enumType = Enum.IsDefined(typeof(TaskOutStatusEnum), enumValue) ? typeof(TaskOutStatusEnum) : typeof(TaskInStatusEnum);
            // The FieldType test keeps only the enum's member fields. It drops the enum's
            // underlying-value instance field, whose GetValue(null) would throw. The test runs
            // first, so the cast is never reached for that field.
            FieldInfo fieldInfo = enumType.GetFields()
                .FirstOrDefault(f => f.FieldType == enumType && (int)f.GetValue(null) == enumValue);
            if (fieldInfo != null)
            {
                return (fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute)?.Description ?? fieldInfo.Name;
            }
            // A code defined in neither status enum falls through to TaskInStatusEnum, finds no
            // field and gives an empty label.
            return string.Empty;
        }


        /// <summary>
        /// 根据任务类型编码返回描述信息
        /// </summary>
        /// <param name="enumValue"></param>
        /// <returns></returns>
        public string GetRGVTaskTypeDescription(int enumValue)
        {
            // Uses the same reflection lookup as GetEnumDescription, fixed to RGVTaskTypeEnum. The
            // label is the Description text when present, otherwise the member name, and empty for
            // an undefined code.
            Type enumType = typeof(RGVTaskTypeEnum);
            FieldInfo fieldInfo = enumType.GetFields()
                .FirstOrDefault(f => f.FieldType == enumType && (int)f.GetValue(null) == enumValue);
            if (fieldInfo != null)
            {
                return (fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute)?.Description ?? fieldInfo.Name;
            }
            return string.Empty;
        }
    }
}
