// Stand-in for the outside data-store library's MongoDB provider
// (NationalInstruments.Skyline.DataStore.Providers.Mongo): a document store kept in memory.
// Documents are the BsonDocuments that the project's class maps produce, in one process-wide table
// keyed by database and collection, so two contexts on the same database see the same data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public interface IBsonDataModelRegistrar
    {
        void RegisterModel();
    }

    public interface IMongoDataContext
    {
        string DatabaseName { get; }

        InMemoryDatabase Database { get; }
    }

    public class MongoDataContext : IMongoDataContext
    {
        public MongoDataContext(DataStoreConnectionSettings settings)
        {
            DatabaseName = settings.DatabaseName;
            Database = new InMemoryDatabase(settings.DatabaseName);
        }

        public string DatabaseName { get; }

        public InMemoryDatabase Database { get; }
    }

    /// <summary>
    /// One database of the process-wide table. A collection exists once something was written to
    /// it, as on a MongoDB server.
    /// </summary>
    public class InMemoryDatabase
    {
        private static readonly ConcurrentDictionary<(string Database, string Collection), StoredCollection> Tables =
            new ConcurrentDictionary<(string Database, string Collection), StoredCollection>();

        private readonly string _name;

        public InMemoryDatabase(string name)
        {
            _name = name;
        }

        public IAsyncCursor<BsonDocument> ListCollections()
        {
            var names = Tables.Keys.Where(key => key.Database == _name).Select(key => new BsonDocument("name", key.Collection));
            return new SingleBatchCursor<BsonDocument>(names.ToList());
        }

        /// <summary>
        /// Fails, as MongoDB does, when the old collection is missing or the new name is taken.
        /// </summary>
        public void RenameCollection(string oldName, string newName)
        {
            if (Tables.ContainsKey((_name, newName)) || !Tables.TryRemove((_name, oldName), out var collection))
            {
                throw new MongoException($"Cannot rename collection '{oldName}' to '{newName}' in '{_name}'.");
            }

            Tables[(_name, newName)] = collection;
        }

        /// <summary>
        /// A unique index over the given element paths: an insert whose values at those paths are
        /// all equal to a stored document's is refused as a duplicate.
        /// </summary>
        public void CreateUniqueIndex(string collectionName, params string[] elementPaths)
        {
            var collection = GetCollection(collectionName, create: true);
            lock (collection)
            {
                collection.UniqueIndexes.Add(elementPaths);
            }
        }

        internal StoredCollection GetCollection(string collectionName, bool create)
        {
            return create
                ? Tables.GetOrAdd((_name, collectionName), _ => new StoredCollection())
                : Tables.TryGetValue((_name, collectionName), out var collection) ? collection : new StoredCollection();
        }
    }

    internal class StoredCollection
    {
        public List<BsonDocument> Documents { get; } = new List<BsonDocument>();

        public List<string[]> UniqueIndexes { get; } = new List<string[]>();
    }

    internal class SingleBatchCursor<T> : IAsyncCursor<T>
    {
        private readonly IEnumerable<T> _batch;
        private bool _read;

        public SingleBatchCursor(IEnumerable<T> batch)
        {
            _batch = batch;
        }

        public IEnumerable<T> Current => _read ? _batch : null;

        public bool MoveNext(CancellationToken cancellationToken = default)
        {
            var hasNext = !_read;
            _read = true;
            return hasNext;
        }

        public Task<bool> MoveNextAsync(CancellationToken cancellationToken = default) => Task.FromResult(MoveNext(cancellationToken));

        public void Dispose()
        {
        }
    }
}
