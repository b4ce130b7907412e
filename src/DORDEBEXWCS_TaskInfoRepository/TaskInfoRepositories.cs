using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_ITaskInfoRepository;
using DORDEBEXWCS_Model.Models;
using Microsoft.EntityFrameworkCore;
using SqlSugar;

namespace DORDEBEXWCS_TaskInfoRepository
{
    public class TaskRepository : RepositoryBase<Dt_Task>, ITaskRepository
    {
        public TaskRepository(SqlSugarClient db) : base(db)
        {
        }

        public async Task<int> GetTaskNo()
        {
            int live = await Db.Context.Set<Dt_Task>().MaxAsync(x => (int?)x.TaskNum) ?? 0;
            int history = await Db.Context.Set<Dt_Task_hty>().MaxAsync(x => (int?)x.TaskNum) ?? 0;
            return Math.Max(live, history) + 1;
        }
    }

    public class Task_HtyRepository : RepositoryBase<Dt_Task_hty>, ITask_HtyRepository
    {
        public Task_HtyRepository(SqlSugarClient db) : base(db)
        {
        }
    }

    public class TaskExecuteDetailRepository : RepositoryBase<Dt_TaskExecuteDetail>, ITaskExecuteDetailRepository
    {
        public TaskExecuteDetailRepository(SqlSugarClient db) : base(db)
        {
        }
    }
}
