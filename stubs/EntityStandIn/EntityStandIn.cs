// Stand-in for the parts of Entity Framework 4 (System.Data.Entity) that the library uses, whose
// Mono copy can't load a model: an ObjectContext reads an entity set's table through the provider
// named in its connection string, and LINQ runs the query's own filter and order on those rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Npgsql;

namespace System.Data.EntityClient
{
    public class EntityConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider
        {
            get => TryGetValue("provider", out object value) ? (string)value : null;
            set => this["provider"] = value;
        }

        public string ProviderConnectionString
        {
            get => TryGetValue("provider connection string", out object value) ? (string)value : null;
            set => this["provider connection string"] = value;
        }
    }
}

namespace System.Data.Objects
{
    using System.Data.EntityClient;

    public enum MergeOption { AppendOnly, NoTracking }

    public class ObjectContext
    {
        readonly EntityConnectionStringBuilder connection;

        public ObjectContext(string entityConnectionString)
        {
            connection = new EntityConnectionStringBuilder { ConnectionString = entityConnectionString };
        }

        /// <summary>Reads the rows of the table named after the entity type into a queryable set.</summary>
        public ObjectSet<T> CreateObjectSet<T>(string entitySetName) where T : new()
        {
            DbProviderFactory factory = connection.Provider == "Npgsql" ? NpgsqlFactory.Instance : DbProviderFactories.GetFactory(connection.Provider);
            List<T> rows = new List<T>();
            using (DbConnection db = factory.CreateConnection())
            {
                db.ConnectionString = connection.ProviderConnectionString;
                db.Open();
                DbCommand command = db.CreateCommand();
                // The entitySetName argument is ignored and the table is named after the entity
                // type; Entity Framework resolves the named set through its model. All rows are
                // read here at once, whereas Entity Framework runs the query when it is
                // enumerated.
                command.CommandText = "SELECT * FROM " + typeof(T).Name;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T row = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            typeof(T).GetProperty(reader.GetName(i), Reflection.BindingFlags.IgnoreCase | Reflection.BindingFlags.Public | Reflection.BindingFlags.Instance)
                                     ?.SetValue(row, reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }
                        rows.Add(row);
                    }
                }
            }
            return new ObjectSet<T>(rows.AsQueryable());
        }
    }

    /// <summary>A query whose LINQ operators return an ObjectQuery again.</summary>
    public class ObjectQuery<T> : IOrderedQueryable<T>, IQueryProvider
    {
        readonly IQueryable<T> inner;

        internal ObjectQuery(IQueryable<T> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Setting this has no effect here; in Entity Framework it controls whether results are
        /// tracked.
        /// </summary>
        public MergeOption MergeOption { get; set; }
        public Type ElementType => typeof(T);
        public Expression Expression => inner.Expression;
        public IQueryProvider Provider => this;
        public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) => new ObjectQuery<TElement>(inner.Provider.CreateQuery<TElement>(expression));
        public IQueryable CreateQuery(Expression expression) => inner.Provider.CreateQuery(expression);
        public TResult Execute<TResult>(Expression expression) => inner.Provider.Execute<TResult>(expression);
        public object Execute(Expression expression) => inner.Provider.Execute(expression);
    }

    public class ObjectSet<T> : ObjectQuery<T>
    {
        internal ObjectSet(IQueryable<T> rows) : base(rows)
        {
        }
    }
}
