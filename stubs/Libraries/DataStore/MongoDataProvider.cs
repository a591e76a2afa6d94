// Part of the document-store stand-in: the provider over one collection of the in-memory table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Stores entries as their registered class maps serialize them, with an ObjectId _id when
    /// the map has no id member. Filters, projections, orderings and changes are evaluated
    /// against the stored BSON; a document whose filter throws does not match.
    /// </summary>
    public class MongoDataProvider<T> : ISelectableDataProvider<T>
    {
        private readonly InMemoryDatabase _database;
        private readonly string _collectionName;

        public MongoDataProvider(IMongoDataContext context, string collectionName, IBsonDataModelRegistrar registrar)
        {
            registrar?.RegisterModel();
            _database = context.Database;
            _collectionName = collectionName;
        }

        public Task Insert(T item) => Insert(new[] { item });

        /// <summary>
        /// Inserts every entry whose _id, and whose values under each unique index, no stored
        /// entry has; the others are reported in one ProviderDuplicateKeyException.
        /// </summary>
        public Task Insert(IEnumerable<T> items)
        {
            var duplicates = new List<T>();
            var collection = _database.GetCollection(_collectionName, create: true);
            lock (collection)
            {
                foreach (var item in items)
                {
                    var document = item.ToBsonDocument(typeof(T));
                    if (!document.Contains("_id"))
                    {
                        document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    }

                    if (collection.Documents.Any(stored => IsDuplicate(stored, document, collection.UniqueIndexes)))
                    {
                        duplicates.Add(item);
                        continue;
                    }

                    collection.Documents.Add(document);
                }
            }

            if (duplicates.Any())
            {
                throw new ProviderDuplicateKeyException<T>(duplicates);
            }

            return Task.CompletedTask;
        }

        private static bool IsDuplicate(BsonDocument stored, BsonDocument document, IEnumerable<string[]> uniqueIndexes)
        {
            return stored["_id"].Equals(document["_id"])
                || uniqueIndexes.Any(index => index.All(path => ValueAt(stored, path).Equals(ValueAt(document, path))));
        }

        /// <summary>
        /// Path steps stop at any value that is not a document, so a path that runs through an
        /// array gives null here, unlike MongoDB, which reaches into each element of an array for
        /// unique indexes and field paths.
        /// </summary>
        private static BsonValue ValueAt(BsonDocument document, string dottedPath)
        {
            BsonValue current = document;
            foreach (var name in dottedPath.Split('.'))
            {
                if (!(current is BsonDocument parent) || !parent.TryGetValue(name, out current))
                {
                    return BsonNull.Value;
                }
            }

            return current;
        }

        public Task<IEnumerable<T>> GetAll() => Get(entry => true);

        public Task<IEnumerable<T>> Get(Expression<Func<T, bool>> query) => Get(query, null, null);

        public Task<IEnumerable<T>> Get(Expression<Func<T, bool>> query, PaginationQuery pagination) => Get(query, null, pagination);

        public Task<IEnumerable<T>> Get(Expression<Func<T, bool>> query, OrderByQuery<T> orderBy, PaginationQuery pagination)
        {
            var orderings = orderBy == null
                ? Enumerable.Empty<(LambdaExpression, bool)>()
                : new[] { ((LambdaExpression)orderBy.Member, orderBy.Descending) };
            return Task.FromResult(Select<T>(query, orderings, pagination, (Expression<Func<T, T>>)(entry => entry)));
        }

        public Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> query, Expression<Func<T, TResult>> selectQuery)
        {
            return Get(query, null, selectQuery);
        }

        public Task<IEnumerable<TResult>> Get<TResult>(Expression<Func<T, bool>> query, PaginationQuery pagination = null, Expression<Func<T, TResult>> projection = null)
        {
            return Task.FromResult(Select<TResult>(query, Enumerable.Empty<(LambdaExpression, bool)>(), pagination, projection ?? (LambdaExpression)(Expression<Func<T, T>>)(entry => entry)));
        }

        public Task<IEnumerable<object>> Get(Expression<Func<T, bool>> filter, string orderBy, PaginationQuery pagination, LambdaExpression projection)
        {
            var orderings = (orderBy ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ParseOrdering);
            return Task.FromResult(Select<object>(filter, orderings, pagination, projection ?? (Expression<Func<T, T>>)(entry => entry)));
        }

        private static (LambdaExpression, bool) ParseOrdering(string ordering)
        {
            var words = ordering.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var last = words.Last().ToLowerInvariant();
            var hasDirection = words.Length > 1 && (last == "asc" || last == "desc");
            var member = hasDirection ? string.Join(" ", words.Take(words.Length - 1)) : ordering;
            return (FilterExpressionParser.Parse(typeof(T), null, member), hasDirection && last == "desc");
        }

        public Task<long> Count(Expression<Func<T, bool>> query)
        {
            var collection = _database.GetCollection(_collectionName, create: false);
            lock (collection)
            {
                return Task.FromResult((long)Matching(collection, query).Count());
            }
        }

        public Task<long> CountAll() => Count(null);

        /// <summary>
        /// Sets each change's element, creating missing parent documents, and returns the number
        /// of documents whose stored values changed.
        /// </summary>
        public Task<long> Update(Expression<Func<T, bool>> match, Changes<T> changes)
        {
            var resolved = changes.Select(change =>
            {
                var (path, serializer) = BsonExpressionCompiler.ResolvePath(change.Key);
                return (Path: path, Value: BsonExpressionCompiler.Serialize(change.Value, serializer));
            }).ToList();
            return Modify(match, document =>
            {
                foreach (var (path, value) in resolved)
                {
                    SetValue(document, path, value);
                }
            });
        }

        /// <summary>
        /// Copies the stored value at valuePath ("$a.b") into element of each matching document.
        /// </summary>
        public Task<long> AddField(Expression<Func<T, bool>> match, string element, string valuePath)
        {
            var path = valuePath.TrimStart('$');
            // A path that finds nothing sets the element to null here, whereas MongoDB's
            // $addFields leaves out a field whose value is missing.
            return Modify(match, document => SetValue(document, element.Split('.'), ValueAt(document, path)));
        }

        public Task<long> Delete(Expression<Func<T, bool>> query)
        {
            var collection = _database.GetCollection(_collectionName, create: false);
            lock (collection)
            {
                var deleted = Matching(collection, query).ToList();
                collection.Documents.RemoveAll(deleted.Contains);
                return Task.FromResult((long)deleted.Count);
            }
        }

        private Task<long> Modify(Expression<Func<T, bool>> match, Action<BsonDocument> change)
        {
            var collection = _database.GetCollection(_collectionName, create: false);
            long modified = 0;
            lock (collection)
            {
                foreach (var document in Matching(collection, match).ToList())
                {
                    var before = document.DeepClone();
                    change(document);
                    modified += before.Equals(document) ? 0 : 1;
                }
            }

            return Task.FromResult(modified);
        }

        private static void SetValue(BsonDocument document, object[] path, BsonValue value)
        {
            BsonValue current = document;
            for (var i = 0; i < path.Length; i++)
            {
                var isLast = i == path.Length - 1;
                if (path[i] is int index && current is BsonArray array)
                {
                    while (array.Count <= index)
                    {
                        array.Add(BsonNull.Value);
                    }

                    if (isLast)
                    {
                        array[index] = value;
                    }
                    else
                    {
                        current = array[index].IsBsonDocument ? array[index] : array[index] = new BsonDocument();
                    }

                    continue;
                }

                var parent = current.AsBsonDocument;
                var name = path[i].ToString();
                if (isLast)
                {
                    parent[name] = value;
                }
                else
                {
                    // A null parent is replaced by a new document here, while MongoDB refuses an
                    // update that would create a field inside a null element.
                    if (!parent.TryGetValue(name, out current) || current.IsBsonNull)
                    {
                        current = parent[name] = new BsonDocument();
                    }
                }
            }
        }

        private IEnumerable<TResult> Select<TResult>(Expression<Func<T, bool>> query, IEnumerable<(LambdaExpression Key, bool Descending)> orderings,
            PaginationQuery pagination, LambdaExpression projection)
        {
            var collection = _database.GetCollection(_collectionName, create: false);
            List<BsonDocument> documents;
            lock (collection)
            {
                documents = Matching(collection, query).Select(document => (BsonDocument)document.DeepClone()).ToList();
            }

            IOrderedEnumerable<BsonDocument> ordered = null;
            foreach (var (key, descending) in orderings)
            {
                var selector = BsonExpressionCompiler.Compile<object>(key);
                ordered = ordered == null
                    ? (descending ? documents.OrderByDescending(selector, Comparer<object>.Default) : documents.OrderBy(selector, Comparer<object>.Default))
                    : (descending ? ordered.ThenByDescending(selector, Comparer<object>.Default) : ordered.ThenBy(selector, Comparer<object>.Default));
            }

            IEnumerable<BsonDocument> page = ordered ?? (IEnumerable<BsonDocument>)documents;
            page = page.Skip(pagination?.Skip ?? 0);
            if (pagination != null && pagination.Take > 0)
            {
                page = page.Take(pagination.Take);
            }

            var project = BsonExpressionCompiler.Compile<TResult>(projection);
            return page.Select(project).ToList();
        }

        private static IEnumerable<BsonDocument> Matching(StoredCollection collection, Expression<Func<T, bool>> query)
        {
            if (query == null)
            {
                return collection.Documents;
            }

            var predicate = BsonExpressionCompiler.Compile<bool>(query);
            return collection.Documents.Where(document =>
            {
                try
                {
                    return predicate(document);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }
    }

    /// <summary>
    /// Serializes every dictionary keyed by strings as a BSON document, one element per key.
    /// </summary>
    public class StringKeyedDictionarySerializerProvider : IBsonSerializationProvider
    {
        public IBsonSerializer GetSerializer(Type type)
        {
            var dictionary = type.IsGenericType && !type.IsInterface && !type.IsAbstract
                ? type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>) && i.GetGenericArguments()[0] == typeof(string))
                : null;
            if (dictionary == null)
            {
                return null;
            }

            var serializerType = typeof(MongoDB.Bson.Serialization.Serializers.DictionaryInterfaceImplementerSerializer<,,>)
                .MakeGenericType(type, typeof(string), dictionary.GetGenericArguments()[1]);
            return (IBsonSerializer)Activator.CreateInstance(serializerType, MongoDB.Bson.Serialization.Options.DictionaryRepresentation.Document);
        }
    }
}
