// Stand-in for the SqlSugar ORM, which no package registry here serves. Only the members that
// the project calls are here, and each hands its work on to Entity Framework Core (SQLite).
using System.Collections;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace SqlSugar
{
    public enum OrderByType
    {
        Asc,
        Desc
    }

    /// <summary>
    /// One client per request scope, around the EF context that the repositories query, so that
    /// a transaction spans every repository of the request.
    /// </summary>
    public class SqlSugarClient
    {
        public SqlSugarClient(DbContext context)
        {
            Context = context;
            Ado = new AdoProvider(context);
        }

        public DbContext Context { get; }

        public AdoProvider Ado { get; }

        public void BeginTran() => Ado.BeginTran();

        public void CommitTran() => Ado.CommitTran();

        public void RollbackTran() => Ado.RollbackTran();

        public Deleteable<T> Deleteable<T>() => new Deleteable<T>(Context);
    }

    public class AdoProvider
    {
        private readonly DbContext _context;

        public AdoProvider(DbContext context)
        {
            _context = context;
        }

        public void BeginTran()
        {
            if (_context.Database.CurrentTransaction == null)
            {
                _context.Database.BeginTransaction();
            }
        }

        public void CommitTran() => _context.Database.CurrentTransaction?.Commit();

        /// <summary>
        /// Does nothing when no transaction is open.
        /// </summary>
        public void RollbackTran()
        {
            _context.Database.CurrentTransaction?.Rollback();
            _context.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// A delete by a condition on a named table. Every value of the condition is bound as a
    /// parameter; an array value expands into a list, as in "Id in (@id)".
    /// </summary>
    public class Deleteable<T>
    {
        private readonly DbContext _context;
        private string _table = typeof(T).Name;
        private string _where = "1=1";
        private readonly List<(string Name, object Value)> _parameters = new();

        public Deleteable(DbContext context)
        {
            _context = context;
        }

        public Deleteable<T> AS(string tableName)
        {
            _table = tableName;
            return this;
        }

        public Deleteable<T> Where(string whereSql, object parameters)
        {
            _where = whereSql;
            foreach (var property in parameters.GetType().GetProperties())
            {
                object value = property.GetValue(parameters);
                if (value is IEnumerable list && value is not string)
                {
                    var names = new List<string>();
                    foreach (object item in list)
                    {
                        names.Add($"@{property.Name}{names.Count}");
                        _parameters.Add((names[^1], item));
                    }
                    _where = _where.Replace($"@{property.Name}", string.Join(",", names));
                }
                else
                {
                    _parameters.Add(($"@{property.Name}", value));
                }
            }
            return this;
        }

        public bool ExecuteCommandHasChange()
        {
            DbConnection connection = _context.Database.GetDbConnection();
            _context.Database.OpenConnection();
            try
            {
                using DbCommand command = connection.CreateCommand();
                command.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
                command.CommandText = $"DELETE FROM \"{_table}\" WHERE {_where}";
                foreach (var (name, value) in _parameters)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                return command.ExecuteNonQuery() > 0;
            }
            finally
            {
                _context.Database.CloseConnection();
            }
        }
    }
}
