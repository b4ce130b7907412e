/*
 * Wraps a repository so that every entity service shares an add and an update that answer with
 * WebResponseContent. Derived services reach the repository through BaseDal.
 */
using DORDEBEXWCS_Core.BaseRepository;

namespace DORDEBEXWCS_Core.BaseServices
{
    public interface IService<TEntity> where TEntity : class, new()
    {
        WebResponseContent AddData(TEntity entity);
        WebResponseContent UpdateData(List<TEntity> entities);
    }

    public class ServiceBase<TEntity, TRepository> : IService<TEntity>
        where TEntity : class, new()
        where TRepository : IRepository<TEntity>
    {
        public ServiceBase(TRepository BaseDal)
        {
            this.BaseDal = BaseDal;
        }

        protected TRepository BaseDal { get; }

        /// <summary>
        /// The added row count is ignored, so this answers OK unless AddData throws.
        /// </summary>
        public WebResponseContent AddData(TEntity entity)
        {
            BaseDal.AddData(entity);
            return WebResponseContent.Instance.OK();
        }

        public WebResponseContent UpdateData(List<TEntity> entities)
        {
            // Error carries no message here; it only reflects that the save wrote no rows.
            return BaseDal.UpdateData(entities) ? WebResponseContent.Instance.OK() : WebResponseContent.Instance.Error();
        }
    }
}
