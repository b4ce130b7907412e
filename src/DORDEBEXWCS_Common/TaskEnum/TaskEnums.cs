/*
 * Defines the task type codes (outbound 100, inbound 200, relocation 300), the RGV roles, and the
 * inbound and outbound state ladders, each state an int with a Chinese Description. Outbound
 * states lie in 100–198 and inbound states in 200–302, so a state's range also shows its
 * direction. TaskEnumHelper reads these enums by reflection: GetNextNotCompletedStatus steps a
 * state to the next higher one, and GetTaskTypeGroup sorts a task type into inbound, outbound or
 * other.
 */
using System.ComponentModel;

namespace DORDEBEXWCS_Common.TaskEnum
{
    public enum TaskInboundTypeEnum
    {
        [Description("入库")]
        Inbound = 200
    }

    public enum TaskOutboundTypeEnum
    {
        [Description("出库")]
        Outbound = 100
    }

    public enum TaskRelocationTypeEnum
    {
        [Description("移库")]
        Relocation = 300
    }

    public enum RGVTaskTypeEnum
    {
        [Description("子车任务")]
        ChildCarTask = 1,
        [Description("接驳任务")]
        TransferTask = 2,
        [Description("母车任务")]
        MotherCarTask = 3
    }

    /// <summary>
    /// Its members share the values 200, 296 and 300 with InNew, InException and SourceUnconfirmed.
    /// </summary>
    public enum TaskStatusEnum
    {
        [Description("新建入库任务")]
        Create = 200,
        [Description("入库异常")]
        Abnormality = 296,
        [Description("来源未确认")]
        NotconfirmedSource = 300
    }

    /// <summary>
    /// Inbound states. A member whose name ends in Finish is a completion state.
    /// </summary>
    public enum TaskInStatusEnum
    {
        [Description("新建入库任务")]
        InNew = 200,
        [Description("上料口RGV执行中")]
        FeedInExecuting = 210,
        [Description("等待接驳RGV")]
        TransferWaiting = 215,
        [Description("接驳RGV执行中")]
        TransferExecuting = 220,
        [Description("等待子车")]
        ChildCarWaiting = 225,
        [Description("子车执行中")]
        ChildCarExecuting = 230,
        [Description("等待母车放置子车")]
        ChildCarPlacingWaiting = 235,
        [Description("母车放置子车中")]
        ChildCarPlacing = 240,
        [Description("等待母车")]
        MotherCarWaiting = 245,
        [Description("母车执行中")]
        MotherCarExecuting = 260,
        [Description("到达取货站台")]
        AtPickStation = 290,
        [Description("堆垛机取货中")]
        StackerPicking = 293,
        /// <summary>
        /// InFinish and ReturnFinish are the inbound members that GetNextNotCompletedStatus skips.
        /// For example, stepping from StackerPicking (293) lands on InException (296), not on
        /// InFinish.
        /// </summary>
        [Description("入库完成")]
        InFinish = 295,
        [Description("入库异常")]
        InException = 296,
        [Description("入库挂起")]
        InPending = 297,
        [Description("入库取消")]
        InCancel = 298,
        [Description("来源未确认")]
        SourceUnconfirmed = 300,
        [Description("退回中")]
        Returning = 301,
        [Description("退回完成")]
        ReturnFinish = 302
    }

    /// <summary>
    /// Outbound states. A member whose name ends in Finish is a completion state.
    /// </summary>
    public enum TaskOutStatusEnum
    {
        [Description("新建出库任务")]
        OutNew = 100,
        [Description("母车执行中")]
        MotherCarExecuting = 110,
        [Description("等待子车")]
        ChildCarWaiting = 115,
        [Description("子车执行中")]
        ChildCarExecuting = 120,
        [Description("等待接驳RGV")]
        TransferWaiting = 125,
        [Description("接驳RGV执行中")]
        TransferExecuting = 130,
        [Description("等待出料口RGV")]
        OutletWaiting = 135,
        [Description("出料口RGV执行中")]
        OutletExecuting = 140,
        [Description("等待拆垛")]
        UnstackWaiting = 145,
        [Description("拆垛执行中")]
        Unstacking = 150,
        /// <summary>
        /// OutFinish is skipped the same way, so from Unstacking (150) the next state is OutPending
        /// (197).
        /// </summary>
        [Description("出库完成")]
        OutFinish = 190,
        [Description("出库挂起")]
        OutPending = 197,
        [Description("出库取消")]
        OutCancel = 198
    }

    /// <summary>
    /// The result of GetTaskTypeGroup. Relocation (300) and any unknown type fall into Other.
    /// </summary>
    public enum TaskTypeGroup
    {
        TaskIn,
        ExTask,
        Other
    }

    public static class TaskEnumHelper
    {
        public static List<int> GetEnumIndexList(Type type)
        {
            // Casting each boxed value to int only works for enums whose underlying type is int,
            // which is true of every enum here.
            return Enum.GetValues(type).Cast<int>().ToList();
        }

        /// <summary>
        /// The next defined state above the given one that is not a completion state; 0 when none.
        /// </summary>
        public static int GetNextNotCompletedStatus<T>(int state) where T : struct, Enum
        {
            // Completion states are picked by member name, so a new state counts as one only if
            // its name ends in Finish. When no higher state remains, DefaultIfEmpty makes Min
            // return 0 instead of throwing; for example, from ReturnFinish (302) the result is 0.
            return Enum.GetValues<T>().Where(x => !x.ToString().EndsWith("Finish")).Select(x => Convert.ToInt32(x)).Where(x => x > state).DefaultIfEmpty(0).Min();
        }

        public static TaskTypeGroup GetTaskTypeGroup(int taskType)
        {
            // Inbound is tested first. Both lists are rebuilt by reflection on every call.
            if (GetEnumIndexList(typeof(TaskInboundTypeEnum)).Contains(taskType))
            {
                return TaskTypeGroup.TaskIn;
            }
            return GetEnumIndexList(typeof(TaskOutboundTypeEnum)).Contains(taskType) ? TaskTypeGroup.ExTask : TaskTypeGroup.Other;
        }
    }
}
