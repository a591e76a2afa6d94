// Stand-in for the outside data-store library (NationalInstruments.Skyline.DataStore.*): the
// provider contracts, change sets, paging and ordering that the project's stores use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore
{
    /// <summary>
    /// Where the document store lives: a MongoDB connection string whose path names the database,
    /// for example "mongodb://127.0.0.1/systems".
    /// </summary>
    public class DataStoreConnectionSettings
    {
        public DataStoreConnectionSettings(string connectionString)
        {
            ConnectionString = connectionString;
            DatabaseName = new MongoUrl(connectionString).DatabaseName;
        }

        public string ConnectionString { get; }

        public string DatabaseName { get; }
    }
}

namespace NationalInstruments.Skyline.DataStore.Core
{
    public interface IDataStoreConnectionProvider
    {
        DataStoreConnectionSettings GetDataStoreConnectionSettings();
    }

    /// <summary>
    /// Skips a number of entries and takes at most Take of the rest; a Take below one takes all.
    /// </summary>
    public class PaginationQuery
    {
        public PaginationQuery(int skip = 0, int take = -1)
        {
            Skip = skip;
            Take = take;
        }

        public int Skip { get; }

        public int Take { get; }
    }

    public class OrderByQuery<T>
    {
        public OrderByQuery(Expression<Func<T, object>> member, bool descending = false)
        {
            Member = member;
            Descending = descending;
        }

        public Expression<Func<T, object>> Member { get; }

        public bool Descending { get; }
    }

    /// <summary>
    /// The members to set and their new values, each member given as a lambda from the entry.
    /// </summary>
    public class Changes<T> : IEnumerable<KeyValuePair<LambdaExpression, object>>
    {
        private readonly List<KeyValuePair<LambdaExpression, object>> _changes = new List<KeyValuePair<LambdaExpression, object>>();

        public Changes<T> Add<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            _changes.Add(new KeyValuePair<LambdaExpression, object>(member, value));
            return this;
        }

        public Changes<T> AddRange(IEnumerable<KeyValuePair<LambdaExpression, object>> changes)
        {
            _changes.AddRange(changes);
            return this;
        }

        public IEnumerator<KeyValuePair<LambdaExpression, object>> GetEnumerator() => _changes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProviderDuplicateKeyException<T> : Exception
    {
        public ProviderDuplicateKeyException(IEnumerable<T> duplicateItems)
            : base($"{duplicateItems.Count()} {typeof(T).Name} entries have a key that is already stored.")
        {
            DuplicateItems = duplicateItems.ToList();
        }

        public IEnumerable<T> DuplicateItems { get; }
    }

    public interface IDataProvider<T>
    {
        Task Insert(T item);

        Task Insert(IEnumerable<T> items);

        Task<IEnumerable<T>> GetAll();

        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> query);

        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> query, PaginationQuery pagination);

        Task<IEnumerable<T>> Get(Expression<Func<T, bool>> query, OrderByQuery<T> orderBy, PaginationQuery pagination);

        Task<long> Count(Expression<Func<T, bool>> query);

        Task<long> CountAll();

        Task<long> Update(Expression<Func<T, bool>> match, Changes<T> changes);

        Task<long> Delete(Expression<Func<T, bool>> query);
    }

    public interface ISelectableDataProvider<T> : IDataProvider<T>
    {
        Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> query, Expression<Func<T, TResult>> selectQuery);

        Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> query, PaginationQuery pagination = null, Expression<Func<T, TResult>> projection = null);

        /// <summary>
        /// The dynamic form: a null filter matches all, orderBy is "Member [asc|desc], ...", and a
        /// null projection returns the entries themselves.
        /// </summary>
        Task<IEnumerable<object>> Get(Expression<Func<T, bool>> filter, string orderBy, PaginationQuery pagination, LambdaExpression projection);
    }
}
