// Part of the document-store stand-in: runs the callers' lambdas against stored BSON, as a server
// evaluates a query against stored fields rather than against deserialized entries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using ExpressionVisitor = System.Linq.Expressions.ExpressionVisitor;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Rewrites a lambda over an entry into one over its stored BsonDocument: each chain of member
    /// accesses, dictionary indexers, array indexes and lengths that starts at the lambda's
    /// parameter becomes a lookup of the element path that the serializers give, and only the
    /// value at the end of the chain is deserialized, with the serializer found there.
    /// </summary>
    internal class BsonExpressionCompiler : ExpressionVisitor
    {
        private static readonly MethodInfo LookupMethod = typeof(BsonExpressionCompiler).GetMethod(nameof(Lookup), BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo DeserializeDocumentMethod = typeof(BsonExpressionCompiler).GetMethod(nameof(DeserializeDocument), BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo ObjectEqualsMethod = typeof(object).GetMethod(nameof(object.Equals), BindingFlags.Static | BindingFlags.Public);

        private readonly ParameterExpression _source;
        private readonly ParameterExpression _document = Expression.Parameter(typeof(BsonDocument), "document");
        private readonly IBsonSerializer _rootSerializer;

        private BsonExpressionCompiler(ParameterExpression source)
        {
            _source = source;
            _rootSerializer = BsonSerializer.LookupSerializer(source.Type);
        }

        public static Func<BsonDocument, TResult> Compile<TResult>(LambdaExpression lambda)
        {
            var compiler = new BsonExpressionCompiler(lambda.Parameters[0]);
            var body = compiler.Visit(lambda.Body);
            if (body.Type != typeof(TResult))
            {
                body = Expression.Convert(body, typeof(TResult));
            }

            return Expression.Lambda<Func<BsonDocument, TResult>>(body, compiler._document).Compile();
        }

        /// <summary>
        /// The element path and serializer of a member chain such as x => x.A.B["key"], for
        /// writing a change there.
        /// </summary>
        public static (object[] Path, IBsonSerializer Serializer) ResolvePath(LambdaExpression member)
        {
            var compiler = new BsonExpressionCompiler(member.Parameters[0]);
            var body = member.Body;
            while (body.NodeType == ExpressionType.Convert)
            {
                body = ((UnaryExpression)body).Operand;
            }

            var steps = new List<Expression>();
            if (!compiler.TryParseChain(body, steps, out var serializer) || steps.Count == 0)
            {
                throw new NotSupportedException($"'{member}' does not name a stored element.");
            }

            var path = Expression.Lambda<Func<BsonDocument, object[]>>(Expression.NewArrayInit(typeof(object), steps), compiler._document).Compile()(null);
            return (path, serializer);
        }

        public static BsonValue Serialize(object value, IBsonSerializer serializer)
        {
            if (value == null)
            {
                return BsonNull.Value;
            }

            var wrapper = new BsonDocument();
            using (var writer = new BsonDocumentWriter(wrapper))
            {
                writer.WriteStartDocument();
                writer.WriteName("v");
                serializer.Serialize(BsonSerializationContext.CreateRoot(writer), new BsonSerializationArgs { NominalType = serializer.ValueType }, value);
                writer.WriteEndDocument();
            }

            return wrapper["v"];
        }

        public static object Deserialize(BsonValue value, IBsonSerializer serializer)
        {
            using var reader = new BsonDocumentReader(new BsonDocument("v", value));
            reader.ReadStartDocument();
            reader.ReadName();
            return serializer.Deserialize(BsonDeserializationContext.CreateRoot(reader), new BsonDeserializationArgs { NominalType = serializer.ValueType });
        }

        /// <summary>
        /// A whole stored entry; the _id the store added is left out when the class map has no id
        /// member.
        /// </summary>
        internal static T DeserializeDocument<T>(BsonDocument document)
        {
            if (document.Contains("_id") && BsonClassMap.IsClassMapRegistered(typeof(T))
                && BsonClassMap.LookupClassMap(typeof(T)).IdMemberMap == null)
            {
                document = new BsonDocument(document.Where(element => element.Name != "_id"));
            }

            return BsonSerializer.Deserialize<T>(document);
        }

        public override Expression Visit(Expression node)
        {
            if (node == null)
            {
                return null;
            }

            if (node == _source)
            {
                return Expression.Call(DeserializeDocumentMethod.MakeGenericMethod(_source.Type), _document);
            }

            switch (node.NodeType)
            {
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.TypeAs:
                    // A cast of a stored object names the type its stored value is read as.
                    var operand = ((UnaryExpression)node).Operand;
                    return (node.Type != typeof(object) && operand.Type == typeof(object)
                        ? TryLookup(operand, node.Type, cast: true) : null) ?? base.Visit(node);
                case ExpressionType.Quote:
                case ExpressionType.Lambda:
                    return base.Visit(node);
                case ExpressionType.ArrayLength:
                    return TryLookup(((UnaryExpression)node).Operand, node.Type, length: true) ?? base.Visit(node);
                case ExpressionType.MemberAccess when node is MemberExpression { Member.Name: "Count" } count:
                    return TryLookup(count.Expression, node.Type, length: true, lengthOfArrayOnly: true) ?? TryLookup(node, node.Type) ?? base.Visit(node);
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                    // A server compares stored values, so two object operands compare by value.
                    var binary = (BinaryExpression)node;
                    if (binary.Method == null && !binary.Left.Type.IsValueType && !binary.Right.Type.IsValueType)
                    {
                        Expression equals = Expression.Call(ObjectEqualsMethod,
                            Expression.Convert(Visit(binary.Left), typeof(object)), Expression.Convert(Visit(binary.Right), typeof(object)));
                        return node.NodeType == ExpressionType.Equal ? equals : Expression.Not(equals);
                    }

                    return base.Visit(node);
                default:
                    return TryLookup(node, node.Type) ?? base.Visit(node);
            }
        }

        private Expression TryLookup(Expression chain, Type type, bool length = false, bool lengthOfArrayOnly = false, bool cast = false)
        {
            var steps = new List<Expression>();
            if (!TryParseChain(chain, steps, out var serializer) || steps.Count == 0
                || (lengthOfArrayOnly && serializer is not IBsonArraySerializer)
                || (cast && serializer.ValueType != typeof(object)))
            {
                return null;
            }

            var lookup = Expression.Call(LookupMethod, _document, Expression.NewArrayInit(typeof(object), steps),
                Expression.Constant(cast ? BsonSerializer.LookupSerializer(type) : serializer, typeof(IBsonSerializer)), Expression.Constant(type, typeof(Type)),
                Expression.Constant(length), Expression.Constant(cast));
            return Expression.Convert(lookup, type);
        }

        private bool TryParseChain(Expression node, List<Expression> steps, out IBsonSerializer serializer)
        {
            serializer = null;
            switch (node)
            {
                case ParameterExpression parameter when parameter == _source:
                    serializer = _rootSerializer;
                    return true;
                case MemberExpression member when member.Expression != null:
                    if (TryParseChain(member.Expression, steps, out var owner) && owner is IBsonDocumentSerializer document
                        && document.TryGetMemberSerializationInfo(member.Member.Name, out var info))
                    {
                        steps.Add(Expression.Constant(info.ElementName, typeof(object)));
                        serializer = info.Serializer;
                        return true;
                    }

                    return false;
                case MethodCallExpression call when call.Method.Name == "get_Item" && call.Object != null && call.Arguments.Count == 1:
                    return TryParseItem(call.Object, call.Arguments[0], steps, out serializer);
                case BinaryExpression index when index.NodeType == ExpressionType.ArrayIndex:
                    return TryParseItem(index.Left, index.Right, steps, out serializer);
                case UnaryExpression convert when convert.NodeType == ExpressionType.Convert || convert.NodeType == ExpressionType.TypeAs:
                    return TryParseChain(convert.Operand, steps, out serializer);
                default:
                    return false;
            }
        }

        private bool TryParseItem(Expression owner, Expression key, List<Expression> steps, out IBsonSerializer serializer)
        {
            serializer = null;
            if (new SourceFinder(_source).Finds(key) || !TryParseChain(owner, steps, out var ownerSerializer))
            {
                return false;
            }

            if (ownerSerializer is IBsonDictionarySerializer dictionary)
            {
                serializer = dictionary.ValueSerializer;
            }
            else if (ownerSerializer is IBsonArraySerializer array && array.TryGetItemSerializationInfo(out var item))
            {
                serializer = item.Serializer;
            }
            else
            {
                return false;
            }

            steps.Add(Expression.Convert(Visit(key), typeof(object)));
            return true;
        }

        /// <summary>
        /// The value at the path, deserialized; a missing element gives the default of the type.
        /// Strings step into documents, integers into arrays. A value read through a cast that it
        /// does not fit also gives the default.
        /// </summary>
        private static object Lookup(BsonDocument document, object[] path, IBsonSerializer serializer, Type type, bool length, bool cast)
        {
            BsonValue current = document;
            foreach (var step in path)
            {
                if (step is int index && current is BsonArray array && index >= 0 && index < array.Count)
                {
                    current = array[index];
                }
                else if (step is string name && current is BsonDocument stored && stored.TryGetValue(name, out var element))
                {
                    current = element;
                }
                else
                {
                    return Default(type);
                }
            }

            if (length)
            {
                return current is BsonArray counted ? counted.Count : Default(type);
            }

            try
            {
                return Deserialize(current, serializer) ?? Default(type);
            }
            catch (Exception e) when (cast && (e is FormatException || e is BsonException))
            {
                return Default(type);
            }
        }

        private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        private class SourceFinder : ExpressionVisitor
        {
            private readonly ParameterExpression _source;
            private bool _found;

            public SourceFinder(ParameterExpression source)
            {
                _source = source;
            }

            public bool Finds(Expression expression)
            {
                Visit(expression);
                return _found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                _found |= node == _source;
                return node;
            }
        }
    }
}
