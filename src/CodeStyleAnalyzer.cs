/*
 * Roslyn analyzer that enforces house style rules. It flags typed locals declared without a value,
 * readonly fields copied straight from constructor parameters, string properties defaulting to an
 * empty string, and settable collection auto-properties left without a value. It also applies
 * naming rules to classes and structs in configured namespaces. Initialize registers one syntax
 * handler per rule and a symbol handler for type names, and only the type-name handler receives
 * the settings read at compilation start. Unwrap is shared by the constructor and field checks, so
 * a parameter wrapped in parentheses or on the left of `??` still counts as copied.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Lordador.HouseRules.Analyzers;

[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class CodeStyleAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// Names include the arity suffix (`1, `2) and are compared with UserCode.MetadataName of a
    /// generic named type, so generic types missing from this set, such as Queue&lt;T&gt;, are not
    /// treated as collections. Arrays are matched separately in IsCollection.
    /// </summary>
    private static readonly ImmutableHashSet<string> CollectionTypes = ImmutableHashSet.Create(
        "System.Collections.Generic.List`1",
        "System.Collections.Generic.IList`1",
        "System.Collections.Generic.ICollection`1",
        "System.Collections.Generic.IEnumerable`1",
        "System.Collections.Generic.IReadOnlyList`1",
        "System.Collections.Generic.IReadOnlyCollection`1",
        "System.Collections.Generic.HashSet`1",
        "System.Collections.Generic.ISet`1",
        "System.Collections.Generic.Dictionary`2",
        "System.Collections.Generic.IDictionary`2",
        "System.Collections.Generic.IReadOnlyDictionary`2",
        "System.Collections.ObjectModel.ObservableCollection`1");

    /// <summary>
    /// Matched as a leading word by StartsWithWord, so "UpsertUser" matches while "Updater" does
    /// not, because the 'r' after "Update" is lowercase.
    /// </summary>
    private static readonly string[] RequestPrefixes = ["Upsert", "Insert", "Update"];
    private static readonly string[] AllowedRequestSuffixes = ["Request", "Form"];
    /// <summary>
    /// Both "Dto" and "DTO" are listed because the suffix test is an ordinal, case-sensitive
    /// EndsWith.
    /// </summary>
    private static readonly string[] ForbiddenSuffixes = ["Dto", "DTO", "Input"];

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics { get; } =
        ImmutableArray.Create(
            Rules.TypedLocalWithoutValue,
            Rules.FieldCopiedFromConstructor,
            Rules.StringEmptyDefault,
            Rules.NullableCollection,
            Rules.DtoName);

    public override void Initialize(AnalysisContext context)
    {
        // Generated code is analyzed and may receive diagnostics as well.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.Analyze | GeneratedCodeAnalysisFlags.ReportDiagnostics);
        context.EnableConcurrentExecution();

        // Settings are read once per compilation. Only the type-name lambda captures them, which
        // is why it is the one registration here that is not static.
        context.RegisterCompilationStartAction(static compilationContext =>
        {
            var settings = Settings.From(compilationContext.Options);

            compilationContext.RegisterSyntaxNodeAction(
                static nodeContext => AnalyzeLocal(nodeContext),
                SyntaxKind.LocalDeclarationStatement);

            compilationContext.RegisterSyntaxNodeAction(
                static nodeContext => AnalyzeConstructor(nodeContext),
                SyntaxKind.ConstructorDeclaration);

            compilationContext.RegisterSyntaxNodeAction(
                static nodeContext => AnalyzeField(nodeContext),
                SyntaxKind.FieldDeclaration);

            compilationContext.RegisterSyntaxNodeAction(
                static nodeContext => AnalyzeProperty(nodeContext),
                SyntaxKind.PropertyDeclaration);

            compilationContext.RegisterSymbolAction(
                symbolContext => AnalyzeDtoType(symbolContext, settings),
                SymbolKind.NamedType);
        });
    }

    private static void AnalyzeLocal(SyntaxNodeAnalysisContext context)
    {
        var declaration = (LocalDeclarationStatementSyntax)context.Node;
        // Const and using declarations are skipped, and so is `var`, since it cannot be declared
        // without an initializer anyway.
        if (declaration.IsConst || declaration.UsingKeyword != default || declaration.Declaration.Type.IsVar)
        {
            return;
        }

        // Each declarator is checked on its own, so `int a = 1, b;` reports only b.
        foreach (var variable in declaration.Declaration.Variables)
        {
            if (variable.Initializer is null)
            {
                UserCode.Report(
                    context,
                    Rules.TypedLocalWithoutValue,
                    variable.Identifier.GetLocation(),
                    variable.Identifier.ValueText,
                    declaration.Declaration.Type.ToString());
            }
        }
    }

    private static void AnalyzeConstructor(SyntaxNodeAnalysisContext context)
    {
        var constructor = (ConstructorDeclarationSyntax)context.Node;
        // Static constructors and constructors not placed directly in a class, such as those in
        // structs or records, are left alone.
        if (constructor.Modifiers.Any(SyntaxKind.StaticKeyword) || constructor.Parent is not ClassDeclarationSyntax)
        {
            return;
        }

        var constructorSymbol = context.SemanticModel.GetDeclaredSymbol(constructor, context.CancellationToken);
        // Private constructors are exempt. If no symbol is found, the comparison is false and
        // analysis continues.
        if (constructorSymbol?.DeclaredAccessibility == Accessibility.Private)
        {
            return;
        }

        // Only top-level expression statements are examined. Assignments nested inside if blocks,
        // loops or inner blocks are never seen. An expression-bodied constructor contributes its
        // single expression.
        var statements = constructor.Body is not null
            ? constructor.Body.Statements.OfType<ExpressionStatementSyntax>().Select(static statement => statement.Expression).ToImmutableArray()
            : constructor.ExpressionBody is not null ? ImmutableArray.Create(constructor.ExpressionBody.Expression) : ImmutableArray<ExpressionSyntax>.Empty;

        foreach (var statement in statements)
        {
            // Compound assignments such as `+=` are skipped, as is any statement that is not an
            // assignment.
            if (statement is not AssignmentExpressionSyntax assignment || !assignment.IsKind(SyntaxKind.SimpleAssignmentExpression))
            {
                continue;
            }

            var leftSymbol = context.SemanticModel.GetSymbolInfo(assignment.Left, context.CancellationToken).Symbol;
            // Only instance readonly fields count. Mutable or static fields assigned from a
            // parameter are not reported.
            if (leftSymbol is not IFieldSymbol field || !field.IsReadOnly || field.IsStatic)
            {
                continue;
            }

            var right = Unwrap(assignment.Right);
            if (context.SemanticModel.GetSymbolInfo(right, context.CancellationToken).Symbol is not IParameterSymbol parameter)
            {
                continue;
            }

            // The parameter must belong to this constructor. For example, `_repo = repo ?? throw
            // ...` is reported, because Unwrap yields `repo`.
            if (SymbolEqualityComparer.Default.Equals(parameter.ContainingSymbol, constructorSymbol))
            {
                UserCode.Report(context, Rules.FieldCopiedFromConstructor, assignment.GetLocation(), field.Name, parameter.Name);
            }
        }
    }

    /// <summary>
    /// For `a ?? b` this returns `a` without unwrapping it further. Parentheses are stripped
    /// recursively, so `(x ?? y)` yields `x`.
    /// </summary>
    private static ExpressionSyntax Unwrap(ExpressionSyntax expression) => expression switch
    {
        BinaryExpressionSyntax { Left: { } left } when expression.IsKind(SyntaxKind.CoalesceExpression) => left,
        ParenthesizedExpressionSyntax parenthesized => Unwrap(parenthesized.Expression),
        _ => expression
    };

    /// <summary>
    /// Handles field initializers that read a constructor parameter directly, as in `readonly IFoo
    /// _foo = foo;`. The parameter's constructor must have a type declaration as its declaring
    /// syntax.
    /// </summary>
    private static void AnalyzeField(SyntaxNodeAnalysisContext context)
    {
        var field = (FieldDeclarationSyntax)context.Node;
        if (!field.Modifiers.Any(SyntaxKind.ReadOnlyKeyword))
        {
            return;
        }

        foreach (var variable in field.Declaration.Variables)
        {
            if (variable.Initializer is null)
            {
                continue;
            }

            var value = Unwrap(variable.Initializer.Value);
            if (context.SemanticModel.GetSymbolInfo(value, context.CancellationToken).Symbol is not IParameterSymbol parameter ||
                parameter.ContainingSymbol is not IMethodSymbol method ||
                method.MethodKind != MethodKind.Constructor ||
                !method.DeclaringSyntaxReferences.Any(reference => reference.GetSyntax(context.CancellationToken) is TypeDeclarationSyntax))
            {
                continue;
            }

            UserCode.Report(context, Rules.FieldCopiedFromConstructor, variable.GetLocation(), variable.Identifier.ValueText, parameter.Name);
        }
    }

    private static void AnalyzeProperty(SyntaxNodeAnalysisContext context)
    {
        var property = (PropertyDeclarationSyntax)context.Node;
        // Interface, static and abstract properties are outside both property rules.
        if (property.Parent is InterfaceDeclarationSyntax ||
            property.Modifiers.Any(SyntaxKind.StaticKeyword) ||
            property.Modifiers.Any(SyntaxKind.AbstractKeyword))
        {
            return;
        }

        var symbol = context.SemanticModel.GetDeclaredSymbol(property, context.CancellationToken);
        if (symbol is null)
        {
            return;
        }

        // When an initializer is present, only the empty-string rule applies. The early return
        // means an initialized collection is never reported as missing a value.
        if (property.Initializer is { } initializer)
        {
            if (symbol.Type.SpecialType == SpecialType.System_String && IsEmptyString(initializer.Value, context))
            {
                UserCode.Report(context, Rules.StringEmptyDefault, initializer.GetLocation(), symbol.Name);
            }

            return;
        }

        // All must hold to report: an auto-property with set or init, not required, of a
        // collection type, and without an injection attribute.
        if (!IsAutoPropertyWithSetter(property) || symbol.IsRequired || !IsCollection(symbol.Type) || IsInjected(symbol))
        {
            return;
        }

        UserCode.Report(context, Rules.NullableCollection, property.Identifier.GetLocation(), symbol.Name);
    }

    /// <summary>
    /// Attributes are matched by simple class name only, so an attribute with either name counts
    /// whatever its namespace.
    /// </summary>
    private static bool IsInjected(IPropertySymbol property) =>
        property.GetAttributes().Any(static attribute => attribute.AttributeClass?.Name is "InjectAttribute" or "FromKeyedServicesAttribute");

    private static bool IsEmptyString(ExpressionSyntax value, SyntaxNodeAnalysisContext context)
    {
        if (value is LiteralExpressionSyntax literal && literal.IsKind(SyntaxKind.StringLiteralExpression))
        {
            // A literal is empty when its decoded value has length 0, so both "" and @"" match.
            return literal.Token.ValueText.Length == 0;
        }

        // Otherwise the value must resolve to the field named Empty on System.String, so both
        // string.Empty and String.Empty match. Other expressions that evaluate to "" are not
        // detected.
        return context.SemanticModel.GetSymbolInfo(value, context.CancellationToken).Symbol is IFieldSymbol { Name: "Empty" } field &&
               field.ContainingType?.SpecialType == SpecialType.System_String;
    }

    private static bool IsAutoPropertyWithSetter(PropertyDeclarationSyntax property)
    {
        if (property.AccessorList is null)
        {
            return false;
        }

        var accessors = property.AccessorList.Accessors;
        // No accessor may have a body, and at least one must be set or init. `{ get; }` alone
        // returns false, and an expression-bodied property has no AccessorList at all.
        return !accessors.Any(static accessor => accessor.Body is not null || accessor.ExpressionBody is not null) &&
               accessors.Any(static accessor => accessor.IsKind(SyntaxKind.SetAccessorDeclaration) || accessor.IsKind(SyntaxKind.InitAccessorDeclaration));
    }

    private static bool IsCollection(ITypeSymbol type) =>
        type is IArrayTypeSymbol ||
        type is INamedTypeSymbol { IsGenericType: true } named && CollectionTypes.Contains(UserCode.MetadataName(named));

    private static void AnalyzeDtoType(SymbolAnalysisContext context, Settings settings)
    {
        var type = (INamedTypeSymbol)context.Symbol;
        // Classes and structs only, including records. Compiler-declared types are skipped.
        if (type.TypeKind is not (TypeKind.Class or TypeKind.Struct) || type.IsImplicitlyDeclared)
        {
            return;
        }

        var ns = type.ContainingNamespace?.ToDisplayString() ?? "";
        // A namespace matches when it equals a configured prefix or is nested under it. With
        // "App.Models" configured, "App.Models.Users" matches but "App.ModelsExtra" does not.
        if (!settings.DtoNamespaces.Any(prefix => ns == prefix || ns.StartsWith(prefix + ".", StringComparison.Ordinal)))
        {
            return;
        }

        // Only the first source location is used, so a partial type is reported once there.
        var location = type.Locations.FirstOrDefault(static candidate => candidate.IsInSource);
        if (location is null || !UserCode.Owns(location))
        {
            return;
        }

        var name = type.Name;
        // The two name checks are independent. "UpdateUserDto" gets both: one for lacking Request
        // or Form, one for ending in Dto.
        var prefix = RequestPrefixes.FirstOrDefault(candidate => StartsWithWord(name, candidate));
        if (prefix is not null && !AllowedRequestSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal)))
        {
            context.ReportDiagnostic(Diagnostic.Create(
                Rules.DtoName,
                location,
                name,
                $"is a {prefix} model; name it *Request, or *Form when it carries validation"));
        }

        // The name must be longer than the suffix, so a type named exactly "Dto" passes.
        var suffix = ForbiddenSuffixes.FirstOrDefault(candidate => name.EndsWith(candidate, StringComparison.Ordinal) && name.Length > candidate.Length);
        if (suffix is not null)
        {
            context.ReportDiagnostic(Diagnostic.Create(
                Rules.DtoName,
                location,
                name,
                $"ends in {suffix}; responses are View*, requests *Request, forms *Form"));
        }

        // GetMembers lists only members declared on this type, so inherited properties are not
        // checked. "FormattedPrice" gets the suggestion "PriceFormatted".
        foreach (var property in type.GetMembers().OfType<IPropertySymbol>())
        {
            if (!StartsWithWord(property.Name, "Formatted"))
            {
                continue;
            }

            var propertyLocation = property.Locations.FirstOrDefault(static candidate => candidate.IsInSource);
            if (propertyLocation is null || !UserCode.Owns(propertyLocation))
            {
                continue;
            }

            context.ReportDiagnostic(Diagnostic.Create(
                Rules.DtoName,
                propertyLocation,
                property.Name,
                $"puts Formatted first; name it {property.Name.Substring("Formatted".Length)}Formatted"));
        }
    }

    /// <summary>
    /// At least one character must follow the word, and it must be uppercase. "Formatted" alone and
    /// "Formattedness" both return false.
    /// </summary>
    private static bool StartsWithWord(string name, string word) =>
        name.Length > word.Length && name.StartsWith(word, StringComparison.Ordinal) && char.IsUpper(name[word.Length]);
}
