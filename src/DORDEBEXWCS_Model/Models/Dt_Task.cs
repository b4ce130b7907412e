using System.ComponentModel.DataAnnotations;
using DORDEBEXWCS_Core.DB.Models;

namespace DORDEBEXWCS_Model.Models
{
    /// <summary>
    /// The columns that a live task and its history row share. TaskNum is this system's number;
    /// LJTaskNum is the upstream's.
    /// </summary>
    public abstract class TaskColumns : BaseEntity
    {
        public int TaskNum { get; set; }
        public int LJTaskNum { get; set; }
        public string PalletCode { get; set; }
        public string Roadway { get; set; }
        public int TaskType { get; set; }
        public int TaskState { get; set; }
        public int RGVTaskType { get; set; }
        public string RGVCurrentexecution { get; set; }
        public string SourceAddress { get; set; }
        public string TargetAddress { get; set; }
        public string CurrentAddress { get; set; }
        public string NextAddress { get; set; }
        public string ExceptionMessage { get; set; }
        public int Grade { get; set; }
        public int WMSId { get; set; }
        public DateTime? Dispatchertime { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// A live transport task.
    /// </summary>
    public class Dt_Task : TaskColumns
    {
        [Key]
        public int TaskId { get; set; }
    }

    /// <summary>
    /// A finished, cancelled or deleted task, with its own key; TaskId is the live row's key.
    /// </summary>
    public class Dt_Task_hty : TaskColumns
    {
        [Key]
        public int Id { get; set; }
        public int TaskId { get; set; }
    }

    /// <summary>
    /// One recorded step of a task.
    /// </summary>
    public class Dt_TaskExecuteDetail
    {
        [Key]
        public int TaskDetailId { get; set; }
        public int TaskId { get; set; }
        public int TaskNum { get; set; }
        public int TaskState { get; set; }
        public string TaskStateremark { get; set; }
        public int RGVTaskType { get; set; }
        public string RGVTaskTyperemark { get; set; }
        public string CurrentAddress { get; set; }
        public string NextAddress { get; set; }
        public string Roadway { get; set; }
        public string Description { get; set; }
        public bool IsManual { get; set; }
        public bool IsNormal { get; set; }
    }
}
