/*
 * Provides a generic EF Core data layer for every entity. Reads run as AsNoTracking queries with
 * optional ordering by property name. Each write stages a batch, saves it and then clears the
 * change tracker, so entities always come back detached and services can edit them and pass them
 * back to UpdateData. QueryDataByIds loads rows one key at a time, and DeleteDataByIds removes
 * exactly the rows it found.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SqlSugar;

namespace DORDEBEXWCS_Core.BaseRepository
{
    public interface IRepository<TEntity> where TEntity : class, new()
    {
        SqlSugarClient Db { get; }
        TEntity QueryFirst(Expression<Func<TEntity, bool>> whereExpression);
        TEntity QueryFirst(Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, OrderByType> orderBy);
        List<TEntity> QueryData();
        List<TEntity> QueryData(Expression<Func<TEntity, bool>> whereExpression);
        List<TEntity> QueryData(Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, OrderByType> orderBy);
        int AddData(TEntity entity);
        int AddData(List<TEntity> entities);
        bool UpdateData(TEntity entity);
        bool UpdateData(List<TEntity> entities);
        bool DeleteData(TEntity entity);
        bool DeleteData(List<TEntity> entities);
        List<TEntity> QueryDataByIds(object[] ids);
        bool DeleteDataByIds(object[] ids);
    }

    /// <summary>
    /// Every call is stateless: nothing stays tracked after it, so an entity read by one call
    /// can be changed and handed to another.
    /// </summary>
    public class RepositoryBase<TEntity> : IRepository<TEntity> where TEntity : class, new()
    {
        public RepositoryBase(SqlSugarClient db)
        {
            Db = db;
        }

        public SqlSugarClient Db { get; }

        private DbContext Context => Db.Context;

        /// <summary>
        /// Builds the ordering with expression trees because sort keys arrive as property names.
        /// The first entry becomes OrderBy and each later entry ThenBy, with Descending added for
        /// Desc, in the dictionary's order. For example, {TaskState: Asc, Grade: Desc} gives
        /// OrderBy(x =&gt; x.TaskState).ThenByDescending(x =&gt; x.Grade). A null orderBy leaves
        /// the query unsorted, and a name that is not a property of TEntity throws in
        /// Expression.Property.
        /// </summary>
        private IQueryable<TEntity> Query(Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, OrderByType> orderBy)
        {
            IQueryable<TEntity> query = Context.Set<TEntity>().AsNoTracking().Where(whereExpression);
            bool first = true;
            foreach (var order in orderBy ?? new Dictionary<string, OrderByType>())
            {
                ParameterExpression parameter = Expression.Parameter(typeof(TEntity), "x");
                LambdaExpression key = Expression.Lambda(Expression.Property(parameter, order.Key), parameter);
                string method = (first ? "OrderBy" : "ThenBy") + (order.Value == OrderByType.Desc ? "Descending" : "");
                query = query.Provider.CreateQuery<TEntity>(Expression.Call(typeof(Queryable), method, new[] { typeof(TEntity), key.ReturnType }, query.Expression, Expression.Quote(key)));
                first = false;
            }
            return query;
        }

        /// <summary>
        /// With no ordering, the database decides which matching row comes first. Returns null when
        /// nothing matches.
        /// </summary>
        public TEntity QueryFirst(Expression<Func<TEntity, bool>> whereExpression) => Query(whereExpression, null).FirstOrDefault();

        public TEntity QueryFirst(Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, OrderByType> orderBy) => Query(whereExpression, orderBy).FirstOrDefault();

        public List<TEntity> QueryData() => Context.Set<TEntity>().AsNoTracking().ToList();

        public List<TEntity> QueryData(Expression<Func<TEntity, bool>> whereExpression) => Query(whereExpression, null).ToList();

        public List<TEntity> QueryData(Expression<Func<TEntity, bool>> whereExpression, Dictionary<string, OrderByType> orderBy) => Query(whereExpression, orderBy).ToList();

        /// <summary>
        /// Fills the generated key into the entity.
        /// </summary>
        public int AddData(TEntity entity) => AddData(new List<TEntity> { entity });

        /// <summary>
        /// Returns the row count that SaveChanges reports, so 0 means nothing was written.
        /// </summary>
        public int AddData(List<TEntity> entities)
        {
            Context.AddRange(entities);
            return Save();
        }

        public bool UpdateData(TEntity entity) => UpdateData(new List<TEntity> { entity });

        /// <summary>
        /// Update marks every column as modified, so the entity must carry all its values, not only
        /// the changed ones. Returns false only when nothing was saved.
        /// </summary>
        public bool UpdateData(List<TEntity> entities)
        {
            Context.UpdateRange(entities);
            return Save() > 0;
        }

        public bool DeleteData(TEntity entity) => DeleteData(new List<TEntity> { entity });

        public bool DeleteData(List<TEntity> entities)
        {
            Context.RemoveRange(entities);
            return Save() > 0;
        }

        /// <summary>
        /// Keys may arrive as JSON elements from a request body.
        /// </summary>
        public List<TEntity> QueryDataByIds(object[] ids)
        {
            Type keyType = Context.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey().Properties[0].ClrType;
            // A JsonElement is turned into its text first so that ChangeType can parse it; for
            // example, JSON 12 becomes "12" and then the int 12. Ids that match no row are
            // dropped, and a null array gives an empty list.
            var entities = (ids ?? Array.Empty<object>())
                .Select(id => Context.Set<TEntity>().Find(Convert.ChangeType(id is JsonElement element ? element.ToString() : id, keyType)))
                .Where(entity => entity != null).ToList();
            // Find attaches the entities it loads, so the tracker is cleared to return them
            // detached like every other read.
            Context.ChangeTracker.Clear();
            return entities;
        }

        public bool DeleteDataByIds(object[] ids)
        {
            List<TEntity> entities = QueryDataByIds(ids);
            // Skips the save when no key matched, so false means either nothing was found or
            // nothing was removed.
            return entities.Count > 0 && DeleteData(entities);
        }

        private int Save()
        {
            try
            {
                return Context.SaveChanges();
            }
            finally
            {
                // Runs even when SaveChanges throws, so a failed batch does not stay staged into
                // the next unrelated save.
                Context.ChangeTracker.Clear();
            }
        }
    }
}
