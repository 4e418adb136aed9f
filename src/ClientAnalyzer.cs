/*
 * Reports five rules on C# client code: reading Value from a LocalizedString, numeric display
 * formats written inline in interpolations or ToString calls, string.Join with a line separator
 * stored into error- or warning-named members of components, members named for a disabled state
 * that test IsOffline or IsOnline, and Tailwind important-prefix tokens in string text. Settings
 * are read once per compilation and captured by the callbacks that need them. Each callback
 * filters cheaply on syntax first, then asks the semantic model, and reports through
 * UserCode.Report with arguments for the Rules descriptor.
 */
using System;
using System.Linq;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Lordador.HouseRules.Analyzers
{
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class ClientAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Compared with UserCode.MetadataName of the receiver's type, so this must be the fully
        /// qualified name.
        /// </summary>
        private const string LocalizedStringName = "Microsoft.Extensions.Localization.LocalizedString";

        /// <summary>
        /// A constant separator must equal one of these exactly; "&lt;br/&gt; " with a trailing
        /// space does not match.
        /// </summary>
        private static readonly ImmutableHashSet<string> LineSeparators = ImmutableHashSet.Create(
            "<br/>", "<br>", "<br />", "\n", "\r\n");

        /// <summary>
        /// Accepts either a standard numeric specifier with optional precision, such as "N2", "C"
        /// or "P0", or a custom pattern built only from placeholders, separators, signs and
        /// currency symbols, such as "#,##0.00". "yyyy" and "X4" fail, so date and hex formats are
        /// not reported.
        /// </summary>
        private static readonly Regex DisplayFormat = new Regex(
            @"^([NnCcPpFfEeGgDd]\d*|[#0,.\s%‰'""\-+;€$£]+)$", RegexOptions.Compiled);

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics
            => ImmutableArray.Create(Rules.LocalizedValue, Rules.AdHocFormat, Rules.DisabledOnConnectivity,
                Rules.JoinedErrors, Rules.ImportantPrefix);

        public override void Initialize(AnalysisContext context)
        {
            // Generated code is analyzed and can report; only the string-literal check narrows
            // locations through UserCode.IsHandWritten.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.Analyze | GeneratedCodeAnalysisFlags.ReportDiagnostics);
            context.EnableConcurrentExecution();
            context.RegisterCompilationStartAction(startContext =>
            {
                // Built once per compilation and closed over by the lambdas below, so node
                // callbacks never re-read options.
                Settings settings = Settings.From(startContext.Options);

                startContext.RegisterSyntaxNodeAction(AnalyzeValueAccess, SyntaxKind.SimpleMemberAccessExpression);
                startContext.RegisterSyntaxNodeAction(nodeContext => AnalyzeInterpolation(nodeContext, settings),
                    SyntaxKind.Interpolation);
                startContext.RegisterSyntaxNodeAction(nodeContext => AnalyzeInvocation(nodeContext, settings),
                    SyntaxKind.InvocationExpression);

                // With no prefix configured the Tailwind check is never registered; the prefix is
                // lowercased once here rather than on every literal.
                if (settings.TailwindPrefix is not null)
                {
                    string prefix = settings.TailwindPrefix.ToLowerInvariant();

                    startContext.RegisterSyntaxNodeAction(
                        nodeContext => AnalyzeStringLiteral(nodeContext, prefix),
                        SyntaxKind.StringLiteralExpression, SyntaxKind.InterpolatedStringText);
                }

                startContext.RegisterSyntaxNodeAction(AnalyzeDisabledMember,
                    SyntaxKind.PropertyDeclaration, SyntaxKind.FieldDeclaration);
            });
        }

        private static void AnalyzeValueAccess(SyntaxNodeAnalysisContext context)
        {
            MemberAccessExpressionSyntax access = (MemberAccessExpressionSyntax)context.Node;
            // Cheap name test before any semantic lookup; every member access in the compilation
            // reaches this callback.
            if (access.Name.Identifier.ValueText != "Value")
            {
                return;
            }

            ITypeSymbol target = context.SemanticModel.GetTypeInfo(access.Expression, context.CancellationToken).Type;
            // The type is null when the receiver does not bind, which is treated as not a
            // LocalizedString.
            if (target is null || UserCode.MetadataName(target) != LocalizedStringName)
            {
                return;
            }

            UserCode.Report(context, Rules.LocalizedValue, access.Name.GetLocation());
        }

        private static void AnalyzeInterpolation(SyntaxNodeAnalysisContext context, Settings settings)
        {
            InterpolationSyntax interpolation = (InterpolationSyntax)context.Node;
            // Only holes with a format clause, such as {amount:N2}, can carry a display format.
            if (interpolation.FormatClause is null)
            {
                return;
            }

            string format = interpolation.FormatClause.FormatStringToken.ValueText;
            // Checks run cheapest first: the string test, then the helper scope, then the type
            // lookup.
            if (!IsDisplayFormat(format) || InFormatHelper(context, settings))
            {
                return;
            }

            // For example {count:N0} with count of type int? is reported because IsNumeric unwraps
            // Nullable, while {when:D} on a DateTime is skipped.
            if (!IsNumeric(context.SemanticModel.GetTypeInfo(interpolation.Expression, context.CancellationToken).Type))
            {
                return;
            }

            UserCode.Report(context, Rules.AdHocFormat, interpolation.GetLocation(),
                interpolation.Expression.ToString(), format);
        }

        private static void AnalyzeInvocation(SyntaxNodeAnalysisContext context, Settings settings)
        {
            InvocationExpressionSyntax invocation = (InvocationExpressionSyntax)context.Node;
            // Only calls through a member access are inspected; a bare ToString() or a statically
            // imported Join is ignored.
            if (!(invocation.Expression is MemberAccessExpressionSyntax member))
            {
                return;
            }

            string method = member.Name.Identifier.ValueText;
            if (method == "ToString")
            {
                AnalyzeToString(context, settings, invocation, member);
                return;
            }

            if (method == "Join")
            {
                AnalyzeJoin(context, invocation, member);
            }
        }

        private static void AnalyzeToString(SyntaxNodeAnalysisContext context, Settings settings,
            InvocationExpressionSyntax invocation, MemberAccessExpressionSyntax member)
        {
            // Parameterless ToString has no format to inspect.
            if (invocation.ArgumentList.Arguments.Count == 0)
            {
                return;
            }

            // The first argument must be a constant string, so ToString(fmt) with a variable, or
            // ToString(culture), is skipped; ToString("N2", culture) is checked on "N2".
            Optional<object> format = context.SemanticModel.GetConstantValue(
                invocation.ArgumentList.Arguments[0].Expression, context.CancellationToken);
            string text;
            if (!format.HasValue || (text = format.Value as string) is null || !IsDisplayFormat(text))
            {
                return;
            }

            if (!IsNumeric(context.SemanticModel.GetTypeInfo(member.Expression, context.CancellationToken).Type)
                || InFormatHelper(context, settings))
            {
                return;
            }

            UserCode.Report(context, Rules.AdHocFormat, invocation.GetLocation(),
                member.Expression.ToString(), text);
        }

        private static void AnalyzeJoin(SyntaxNodeAnalysisContext context, InvocationExpressionSyntax invocation,
            MemberAccessExpressionSyntax member)
        {
            // Join needs a separator plus at least one value argument.
            if (invocation.ArgumentList.Arguments.Count < 2)
            {
                return;
            }

            // Only System.String methods named Join qualify; any other type's Join is ignored.
            if (!(context.SemanticModel.GetSymbolInfo(member, context.CancellationToken).Symbol is
                    IMethodSymbol join && join.ContainingType is { } joinType &&
                joinType.SpecialType == SpecialType.System_String))
            {
                return;
            }

            // The enclosing type must implement Microsoft.AspNetCore.Components.IComponent; code
            // outside components never reports this rule.
            INamedTypeSymbol enclosing = context.ContainingSymbol?.ContainingType;
            if (enclosing is null || !UserCode.Implements(enclosing, "Microsoft.AspNetCore.Components.IComponent"))
            {
                return;
            }

            ExpressionSyntax separator = invocation.ArgumentList.Arguments[0].Expression;
            // Environment.NewLine is not a constant, so it is matched on the expression's text
            // instead; both Environment.NewLine and System.Environment.NewLine end that way.
            bool lineSeparator = context.SemanticModel.GetConstantValue(separator, context.CancellationToken) is
                { HasValue: true, Value: string text } && LineSeparators.Contains(text);
            if (!lineSeparator && !separator.ToString().EndsWith("Environment.NewLine", StringComparison.Ordinal))
            {
                return;
            }

            string target = TargetName(invocation);
            // Case-insensitive, so ErrorText = string.Join("<br/>", errors) and validationWarnings
            // = ... both report, while a Join passed straight as a method argument yields no
            // target and is skipped.
            if (target is null || (target.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0 &&
                                   target.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) < 0))
            {
                return;
            }

            UserCode.Report(context, Rules.JoinedErrors, invocation.GetLocation(), target);
        }

        /// <summary>
        /// The member the result of a join lands in: an assignment, a variable initializer, or a property.
        /// </summary>
        private static string TargetName(SyntaxNode node)
        {
            // Only the immediate parent is examined; a Join wrapped in parentheses, a call or a
            // conditional gives null.
            switch (node.Parent)
            {
                case AssignmentExpressionSyntax assignment:
                    switch (assignment.Left)
                    {
                        // A simple name gives itself; a member access such as this.Error gives its
                        // last name, and an element access like map[key] gives null.
                        case IdentifierNameSyntax identifier:
                            return identifier.Identifier.ValueText;
                        case MemberAccessExpressionSyntax access:
                            return access.Name.Identifier.ValueText;
                        default:
                            return null;
                    }

                case EqualsValueClauseSyntax { Parent: VariableDeclaratorSyntax declarator }:
                    return declarator.Identifier.ValueText;

                case EqualsValueClauseSyntax { Parent: PropertyDeclarationSyntax property }:
                    return property.Identifier.ValueText;

                // Expression-bodied property, as in string ErrorText => string.Join(...).
                case ArrowExpressionClauseSyntax { Parent: PropertyDeclarationSyntax property }:
                    return property.Identifier.ValueText;

                default:
                    return null;
            }
        }

        /// <summary>
        /// For properties the body is the expression body or the whole accessor list, so every
        /// accessor is searched; fields count only when a single variable is declared with an
        /// initializer, so bool a, b = x; is skipped.
        /// </summary>
        private static void AnalyzeDisabledMember(SyntaxNodeAnalysisContext context)
        {
            (string name, SyntaxNode body, Location location) = context.Node switch
            {
                PropertyDeclarationSyntax property => (property.Identifier.ValueText,
                    (SyntaxNode)property.ExpressionBody ?? property.AccessorList, property.Identifier.GetLocation()),
                FieldDeclarationSyntax { Declaration: { Variables: { Count: 1 } variables } } field =>
                    (variables[0].Identifier.ValueText, (SyntaxNode)variables[0].Initializer,
                        variables[0].Identifier.GetLocation()),
                _ => (null, null, null)
            };

            // IsDefaultDisabled is exempt by exact name; any other name containing "disabled" in
            // any case, such as IsSaveDisabled, is checked.
            if (name is null || body is null || name == "IsDefaultDisabled" || name.IndexOf("Disabled", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return; // Not an authored "is it disabled?" member.
            }

            // Searches every identifier in the body in document order, including the name part of
            // Connectivity.IsOffline, and keeps the first match, so a member reports once even if
            // it uses both.
            string gate = body.DescendantNodes().OfType<IdentifierNameSyntax>()
                .Select(identifier => identifier.Identifier.ValueText)
                .FirstOrDefault(text => text == "IsOffline" || text == "IsOnline");
            if (gate is null)
            {
                return;
            }

            UserCode.Report(context, Rules.DisabledOnConnectivity, location, name, gate);
        }

        private static void AnalyzeStringLiteral(SyntaxNodeAnalysisContext context, string prefix)
        {
            // ValueText is the unescaped content; for interpolated strings only the literal text
            // segments arrive, so text split by holes is checked piece by piece.
            string text = context.Node switch
            {
                LiteralExpressionSyntax literal => literal.Token.ValueText,
                InterpolatedStringTextSyntax segment => segment.TextToken.ValueText,
                _ => null
            };

            if (text is null || !UserCode.IsHandWritten(context.Node.GetLocation()))
            {
                return;
            }

            // One diagnostic per match, all placed on the whole literal; the match index is not
            // used.
            foreach ((int _, string token, string suggestion) in Tailwind.ImportantPrefixMatches(text, prefix))
            {
                UserCode.Report(context, Rules.ImportantPrefix, context.Node.GetLocation(), token, suggestion);
            }
        }

        private static bool IsDisplayFormat(string format)
        {
            // Null and empty formats are rejected before the regex, since Regex.IsMatch throws on
            // null.
            return !string.IsNullOrEmpty(format) && DisplayFormat.IsMatch(format);
        }

        private static bool IsNumeric(ITypeSymbol type)
        {
            // A constructed Nullable<T> has no special type of its own, so its original definition
            // is tested and T is checked instead.
            if (type is INamedTypeSymbol named && named.OriginalDefinition is { } definition &&
                definition.SpecialType == SpecialType.System_Nullable_T)
            {
                type = named.TypeArguments[0];
            }

            // A null type, native-sized integers and types such as BigInteger fall through to
            // false.
            return type?.SpecialType switch
            {
                SpecialType.System_SByte or SpecialType.System_Byte or SpecialType.System_Int16 or
                    SpecialType.System_UInt16 or SpecialType.System_Int32 or SpecialType.System_UInt32 or
                    SpecialType.System_Int64 or SpecialType.System_UInt64 or SpecialType.System_Single or
                    SpecialType.System_Double or SpecialType.System_Decimal => true,
                _ => false,
            };
        }

        private static bool InFormatHelper(SyntaxNodeAnalysisContext context, Settings settings)
        {
            // A method named ToCodedError is exempt whatever type contains it.
            if (context.ContainingSymbol is IMethodSymbol { Name: "ToCodedError" })
            {
                return true;
            }

            if (settings.FormatHelpers.Length == 0)
            {
                return false;
            }

            // Walks outward from the containing type through its enclosing types, so a class
            // nested in a configured helper is also exempt; a helper matches by simple name or by
            // metadata name.
            for (INamedTypeSymbol type = context.ContainingSymbol?.ContainingType; type is not null; type = type.ContainingType)
            {
                INamedTypeSymbol current = type;
                if (settings.FormatHelpers.Any(name => current.Name == name || UserCode.MetadataName(current) == name))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
