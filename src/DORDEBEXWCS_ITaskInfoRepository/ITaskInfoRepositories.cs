using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_Model.Models;

namespace DORDEBEXWCS_ITaskInfoRepository
{
    public interface ITaskRepository : IRepository<Dt_Task>
    {
        /// <summary>
        /// 1 + the highest task number in the live and history tables.
        /// </summary>
        Task<int> GetTaskNo();
    }

    public interface ITask_HtyRepository : IRepository<Dt_Task_hty>
    {
    }

    public interface ITaskExecuteDetailRepository : IRepository<Dt_TaskExecuteDetail>
    {
    }
}
