using DORDEBEXWCS_Core.BaseServices;
using DORDEBEXWCS_QuartzJob.Models;
using DORDEBEXWCS_QuartzJob.Repository;

namespace DORDEBEXWCS_QuartzJob.Service
{
    public interface IRouterService : IService<Dt_Router>
    {
    }

    public class RouterService : ServiceBase<Dt_Router, IRouterRepository>, IRouterService
    {
        public RouterService(IRouterRepository BaseDal) : base(BaseDal)
        {
        }
    }
}
