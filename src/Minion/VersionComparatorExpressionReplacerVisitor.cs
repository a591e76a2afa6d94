using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Expression which replaces the passed by the user version comparison expression by a strongly-typed one.
    /// </summary>
    public class VersionComparatorExpressionReplacerVisitor : ExpressionVisitor
    {
        private readonly VersionComparatorExpressionBuilder _builder;
        /// <summary>
        /// Set from the first lambda visited and used for every later replacement, so a version
        /// comparison must appear inside a lambda whose first parameter is the package document.
        /// </summary>
        private ParameterExpression _parameter;

        public VersionComparatorExpressionReplacerVisitor()
        {
            _builder = new VersionComparatorExpressionBuilder();
        }

        /// <summary>
        /// All custom user expressions for version comparison will be of type:
        /// $.packages[?(@.id == \"9c1df2be537280dbef00608c67ea5b04\"
        /// 
        ///  AND (
        ///     (@.packageVersions.54153:f1f7be0c804fb4c13a13ace0b96c7ea source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1 || 
        ///         @.packageVersions.54153:f1f7be0c804fb4c13a13ace0b96c7ea source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-2.1)
        ///     || (@.packageVersions.54153:f1f7be0c804fb4c13a13ace0b96c7ea source-0.1-2.0-0.2-0.1-A.2-0.3-0.0.3 || 
        ///             @.packageVersions.54153:f1f7be0c804fb4c13a13ace0b96c7ea source-0.1-2.0-0.2-0.1-A.2-0.3-0.0.4)
        /// ))
        /// 
        /// which internally are in the following structure:
        /// {( {t=['BSONDocument'],k=[packages]} && {t=['BSONDocument'],k=[packages]} ).Any(d => (((d[id] == "9c1df2be537280dbef00608c67ea5b04") && 
        ///     (
        ///         (((((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1] as List<Primitive>)[0][Item1] as string).CompareTo("source") > 0 || 
        ///           (((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1] as List<Primitive>)[0][Item1] as string).CompareTo("source") == 0) &&
        ///           (((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.2.1] as List<Primitive>)[1][Item1] as int) > 0)) && 
        ///     ((((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1] as List<Primitive>)[0][Item1] as string).CompareTo("source") > 0 || 
        ///     (((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1] as List<Primitive>)[0][Item1] as string).CompareTo("source") == 0))
        ///     ) 
        /// }
        /// 
        /// We need to perform strongly-typing on the inner nodes.
        /// Difference between them is:
        /// "@.packageVersions.54153:f1f7be0c804fb4c13a13ace0b96c7ea source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1 == "source0.1-2.0-0.2-0.1-A.2-0.3-0.1-2.2"
        /// gets transformed into the following:
        ///     (((((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1] as List<Primitive>)[0][Item1] as string).CompareTo("source") > 0 || 
        ///           (((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.1-94.1] as List<Primitive>)[0][Item1] as string).CompareTo("source") == 0) &&
        ///           (((d[packageVersions] as BSONDocument)[54153:f1f7be0c804fb4c13a13ace0b96c7ea, source-0.1-2.0-0.2-0.1-A.2-0.3-0.2.1] as List<Primitive>)[1][Item1] as int) > 0))
        /// </summary>
        /// <param name="node">Original-user requested comparison expression.</param>
        /// <returns>Translated expression, which will be used when querying MongoDatabase.</returns>
        public override Expression Visit(Expression node)
        {
            if (node == null)
            {
                return node;
            }

            // The lambda is checked before its body is visited so that _parameter is set when the
            // inner comparison nodes are reached.
            if (node is LambdaExpression lambda)
            {
                _parameter = lambda.Parameters[0];
            }

            // A matched comparison node is replaced whole and not visited further.
            if (IsVersionComparator(node, out ExpressionType type, out string packageName, out string version))
            {
                return _builder.Build(_parameter, packageName, version, type);
            }

            return base.Visit(node);
        }

        /// <summary>
        /// Tests if a comparator node can be translated into semantic version comparator.
        /// </summary>
        /// <param name="node">Comparator node.</param>
        /// <returns>True/False depending if node is translatable.</returns>
        private bool IsVersionComparator(Expression node, out ExpressionType type, out string packageName, out string version)
        {
            // Defaults are returned together with false, so callers must only read the outputs
            // when the method returns true.
            type = ExpressionType.Equal;
            version = string.Empty;
            packageName = string.Empty;

            if (!IsComparator(node))
            {
                return false;
            }

            type = node.NodeType;
            // Every comparator node type is binary, so this cast succeeds after IsComparator
            // passes.
            var comparatorExpression = node as BinaryExpression;

            // Two input shapes are recognised: a direct comparison of the "version" entry, and a
            // Compare call with the version as its second argument.
            if (!IsEqualsVersionComparatorExpression(comparatorExpression, out string comparedPackageName, out string comparedPackageVersion)
                && !IsVersionComparatorExpression(comparatorExpression, out comparedPackageName, out comparedPackageVersion))
            {
                return false;
            }

            packageName = comparedPackageName;
            version = comparedPackageVersion;

            return true;
        }

        /// <summary>
        /// Tests if a comparator node contains package versions. Ex. of the expression tested: $.packages[?(@.packageVersions.vipmVersion == ""xxx"")].
        /// </summary>
        private bool IsEqualsVersionComparatorExpression(BinaryExpression comparatorExpression, out string packageName, out string packageVersion)
        {
            packageName = string.Empty;
            packageVersion = string.Empty;

            // Expected shape: Convert(x.Get(packageName).get_Item("version")) compared with a
            // constant string.
            if (comparatorExpression == null || comparatorExpression.Left.NodeType != ExpressionType.Convert)
            {
                return false;
            }

            var unaryExpression = comparatorExpression.Left as UnaryExpression;
            if (unaryExpression == null || unaryExpression.Operand.NodeType != ExpressionType.Call)
            {
                return false;
            }

            var getItemMethodExpression = unaryExpression.Operand as MethodCallExpression;
            if (getItemMethodExpression == null ||
                getItemMethodExpression.Method.Name != "get_Item" ||
                getItemMethodExpression.Arguments.Count != 1)
            {
                return false;
            }

            if (getItemMethodExpression.Arguments[0].NodeType != ExpressionType.Constant)
            {
                return false;
            }

            var packageVersionKey = getItemMethodExpression.Arguments[0] as ConstantExpression;
            var constantExpressionValue = packageVersionKey.Value as string ?? string.Empty;

            if (constantExpressionValue != "version")
            {
                return false;
            }

            if (getItemMethodExpression.Object.NodeType != ExpressionType.Call)
            {
                return false;
            }

            var getMethodCallExpression = getItemMethodExpression.Object as MethodCallExpression;
            if (getMethodCallExpression == null ||
                getMethodCallExpression.Arguments.Count != 1)
            {
                return false;
            }

            if (getMethodCallExpression.Arguments[0].NodeType != ExpressionType.Constant)
            {
                return false;
            }

            var getPackageNameConstantExpression = getMethodCallExpression.Arguments[0] as ConstantExpression;
            // The package name comes from the single constant argument of the outer call, whatever
            // that call is named.
            packageName = getPackageNameConstantExpression.Value as string;

            // A non-constant right side, such as a computed value, is not translated.
            var getPackageVersionConstantExpression = comparatorExpression.Right as ConstantExpression;
            if (getPackageVersionConstantExpression == null)
            {
                return false;
            }

            packageVersion = getPackageVersionConstantExpression.Value as string;
            return true;
        }

        /// <summary>
        /// Tests if a comparator node contains version node comparison. Ex. of the expression tested: $.packages[?((@.packageVersions.source source-1.0.3).CompareTo("source") > 0 ||
        ///(@.packageVersions.source source-1.0.3).CompareTo("source") == 0 && (@.packageVersions.source source-1.0.3).GetInt32("81") >= 0)].
        /// </summary>
        /// <returns>True if the comparator node contains version comparison, false otherwise.</returns>
        private bool IsVersionComparatorExpression(BinaryExpression comparatorExpression, out string packageName, out string packageVersion)
        {
            packageName = string.Empty;
            packageVersion = string.Empty;

            // Expected shape: Compare(Convert(x.get_Item(packageName).<call>("version")),
            // versionConstant) compared with something.
            if (comparatorExpression.Left.NodeType != ExpressionType.Call)
            {
                return false;
            }

            var methodCallExpression = comparatorExpression.Left as MethodCallExpression;
            if (methodCallExpression.Method.Name != "Compare" || methodCallExpression.Arguments.Count != 2)
            {
                return false;
            }

            if (methodCallExpression.Arguments[0].NodeType != ExpressionType.Convert)
            {
                return false;
            }

            var firstArgumentAsUnary = methodCallExpression.Arguments[0] as UnaryExpression;
            var compareMethodCallExpression = firstArgumentAsUnary.Operand as MethodCallExpression;
            if (compareMethodCallExpression == null ||
                compareMethodCallExpression.Arguments.Count != 1 ||
                compareMethodCallExpression.Arguments[0].NodeType != ExpressionType.Constant ||
                compareMethodCallExpression.Object.NodeType != ExpressionType.Call)
            {
                return false;
            }

            var getItemMethodExpression = compareMethodCallExpression.Object as MethodCallExpression;
            if (getItemMethodExpression.Method.Name != "get_Item" ||
                getItemMethodExpression.Arguments.Count != 1 ||
                getItemMethodExpression.Arguments[0].NodeType != ExpressionType.Constant)
            {
                return false;
            }

            if (methodCallExpression.Arguments[1].NodeType != ExpressionType.Constant)
            {
                return false;
            }

            packageName = (getItemMethodExpression.Arguments[0] as ConstantExpression).Value as string;
            packageVersion = (methodCallExpression.Arguments[1] as ConstantExpression).Value as string;

            var packageVersionKey = compareMethodCallExpression.Arguments[0] as ConstantExpression;
            var constantExpressionValue = packageVersionKey.Value as string ?? string.Empty;

            // Both shapes match only when the key read is exactly "version".
            return constantExpressionValue == "version";
        }

        /// <summary>
        /// Tests if a node is a comparison node.
        /// </summary>
        /// <param name="node">Node to be tested.</param>
        /// <returns>True if expression is comparator and false otherwise.</returns>
        private bool IsComparator(Expression node)
        {
            return node.NodeType == ExpressionType.GreaterThanOrEqual ||
                    node.NodeType == ExpressionType.GreaterThan ||
                    node.NodeType == ExpressionType.NotEqual ||
                    node.NodeType == ExpressionType.Equal ||
                    node.NodeType == ExpressionType.LessThan ||
                    node.NodeType == ExpressionType.LessThanOrEqual;
        }
    }
}
