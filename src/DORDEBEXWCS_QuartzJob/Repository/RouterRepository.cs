using DORDEBEXWCS_Core.BaseRepository;
using DORDEBEXWCS_QuartzJob.Models;
using SqlSugar;

namespace DORDEBEXWCS_QuartzJob.Repository
{
    public interface IRouterRepository : IRepository<Dt_Router>
    {
    }

    public class RouterRepository : RepositoryBase<Dt_Router>, IRouterRepository
    {
        public RouterRepository(SqlSugarClient db) : base(db)
        {
        }
    }
}
