/*
 * Checks three rules on parameter, property, field and method declarations. IOptions<T> or
 * IOptionsSnapshot<T> used as a declared type is flagged. Methods returning Task, ValueTask or
 * IAsyncEnumerable without a trailing CancellationToken are flagged. IHttpContextAccessor held by
 * a type that is not HTTP-bound is flagged. Settings are read once per compilation and captured by
 * the method and injection callbacks, so parameters, properties and fields are visited
 * independently by both the options check and the injection check; the exemption helpers for
 * interface implementations and middleware-style Invoke methods are shared between rules.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Lordador.HouseRules.Analyzers;

/// <summary>Flags IOptions/IOptionsSnapshot usage, async methods without a trailing cancellation token, and HTTP context accessors injected outside HTTP-bound types.</summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class ServicesAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// The `1 suffix is the generic arity in a metadata name, so these entries cover Task&lt;T&gt;,
    /// ValueTask&lt;T&gt; and IAsyncEnumerable&lt;T&gt; for any T.
    /// </summary>
    private static readonly ImmutableHashSet<string> AsyncReturnTypes = ImmutableHashSet.Create(
        "System.Threading.Tasks.Task",
        "System.Threading.Tasks.Task`1",
        "System.Threading.Tasks.ValueTask",
        "System.Threading.Tasks.ValueTask`1",
        "System.Collections.Generic.IAsyncEnumerable`1");

    /// <summary>
    /// Types deriving from, implementing or named by one of these entries skip the cancellation
    /// rule; configured names are added to this list, not substituted for it.
    /// </summary>
    private static readonly ImmutableArray<string> DefaultCancellationExempt = ImmutableArray.Create(
        "Microsoft.AspNetCore.Components.IComponent",
        "Microsoft.AspNetCore.SignalR.Hub");

    /// <summary>
    /// An IHttpContextAccessor is allowed in any type inheriting one of these bases, including
    /// generic handlers for any requirement or options type.
    /// </summary>
    private static readonly ImmutableArray<string> HttpContextBaseTypes = ImmutableArray.Create(
        "Microsoft.AspNetCore.Mvc.ControllerBase",
        "Microsoft.AspNetCore.Mvc.RazorPages.PageModel",
        "Microsoft.AspNetCore.Mvc.ViewComponent",
        "Microsoft.AspNetCore.Mvc.Razor.RazorPage",
        "Microsoft.AspNetCore.SignalR.Hub",
        "Microsoft.AspNetCore.Authorization.AuthorizationHandler`1",
        "Microsoft.AspNetCore.Authentication.AuthenticationHandler`1",
        "System.Net.Http.DelegatingHandler");

    private static readonly ImmutableArray<string> HttpContextInterfaces = ImmutableArray.Create(
        "Microsoft.AspNetCore.Components.IComponent",
        "Microsoft.AspNetCore.Mvc.Filters.IFilterMetadata",
        "Microsoft.AspNetCore.Http.IEndpointFilter",
        "Microsoft.AspNetCore.Http.IMiddleware",
        "Microsoft.AspNetCore.Authorization.IAuthorizationHandler");

    private const string OptionsName = "Microsoft.Extensions.Options.IOptions`1";
    private const string SnapshotName = "Microsoft.Extensions.Options.IOptionsSnapshot`1";
    private const string AccessorName = "Microsoft.AspNetCore.Http.IHttpContextAccessor";
    private const string CancellationTokenName = "System.Threading.CancellationToken";

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(
        Rules.OptionsNotMonitor,
        Rules.CancellationTokenMissing,
        Rules.HttpContextInService);

    public override void Initialize(AnalysisContext context)
    {
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.Analyze | GeneratedCodeAnalysisFlags.ReportDiagnostics);
        context.EnableConcurrentExecution();
        context.RegisterCompilationStartAction(startContext =>
        {
            var settings = Settings.From(startContext.Options);
            startContext.RegisterSyntaxNodeAction(AnalyzeParameter, SyntaxKind.Parameter);
            startContext.RegisterSyntaxNodeAction(AnalyzeMember, SyntaxKind.PropertyDeclaration, SyntaxKind.FieldDeclaration);
            // The settings read at compilation start are captured here, so each method callback
            // reuses them instead of reading the options again.
            startContext.RegisterSyntaxNodeAction(nodeContext => AnalyzeMethod(nodeContext, settings), SyntaxKind.MethodDeclaration);
            startContext.RegisterSyntaxNodeAction(nodeContext => AnalyzeInjection(nodeContext, settings),
                SyntaxKind.Parameter,
                SyntaxKind.PropertyDeclaration,
                SyntaxKind.FieldDeclaration);
        });
    }

    private static void AnalyzeParameter(SyntaxNodeAnalysisContext context)
    {
        var syntax = (ParameterSyntax)context.Node;
        if (syntax.Type is null)
            return;
        var symbol = context.SemanticModel.GetDeclaredSymbol(syntax, context.CancellationToken);
        if (symbol is null)
            return;
        // Overrides and interface implementations take their parameter types from the member they
        // implement, so only the declaring signature is reported.
        if (symbol.ContainingSymbol is IMethodSymbol method && (method.IsOverride || ImplementsInterfaceMember(method)))
            return;
        ReportOptions(context, symbol.Type, syntax.Type.GetLocation());
    }

    private static void AnalyzeMember(SyntaxNodeAnalysisContext context)
    {
        switch (context.Node)
        {
            case PropertyDeclarationSyntax syntax:
                // Override properties are skipped for the same reason; fields cannot override, and
                // a field declaring several variables is reported once at its shared type.
                if (context.SemanticModel.GetDeclaredSymbol(syntax, context.CancellationToken) is { IsOverride: false } property)
                    ReportOptions(context, property.Type, syntax.Type.GetLocation());
                break;
            case FieldDeclarationSyntax syntax:
                ReportOptions(context, context.SemanticModel.GetTypeInfo(syntax.Declaration.Type, context.CancellationToken).Type, syntax.Declaration.Type.GetLocation());
                break;
        }
    }

    private static void ReportOptions(SyntaxNodeAnalysisContext context, ITypeSymbol? type, Location location)
    {
        // Unresolved and non-generic types are ignored; for IOptions<AppSettings> the report
        // receives "AppSettings" and "IOptions".
        if (type is not INamedTypeSymbol { IsGenericType: true } named)
            return;
        var metadata = UserCode.MetadataName(named);
        if (metadata != OptionsName && metadata != SnapshotName)
            return;
        UserCode.Report(
            context,
            Rules.OptionsNotMonitor,
            location,
            named.TypeArguments[0].ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat),
            named.Name);
    }

    private static void AnalyzeMethod(SyntaxNodeAnalysisContext context, Settings settings)
    {
        var syntax = (MethodDeclarationSyntax)context.Node;
        var method = context.SemanticModel.GetDeclaredSymbol(syntax, context.CancellationToken);
        if (method is null)
            return;
        // Void methods, static Main and overrides, whose signature is inherited, are outside the
        // cancellation rule.
        if (method.IsOverride || method.ReturnsVoid ||
            (method.IsStatic && method.Name == "Main")) return;
        if (!AsyncReturnTypes.Contains(UserCode.MetadataName(method.ReturnType))) return;
        if (ImplementsInterfaceMember(method) ||
            IsExempt(method, settings) ||
            IsEventHandler(method) ||
            IsMiddlewareInvoke(method) ||
            method.GetAttributes().Any(attribute => attribute.AttributeClass?.Name == "JSInvokableAttribute"))
        {
            return;
        }

        var parameters = method.Parameters;
        // Only the last parameter counts: Load(CancellationToken ct, int id) is still reported,
        // while Load(int id, CancellationToken ct) is not.
        if (parameters.Length > 0 && UserCode.MetadataName(parameters[^1].Type) == CancellationTokenName)
            return;

        UserCode.Report(context, Rules.CancellationTokenMissing, syntax.Identifier.GetLocation(), method.Name);
    }

    private static bool ImplementsInterfaceMember(IMethodSymbol method)
    {
        // Explicit implementations are recognized directly; implicit ones are found by asking the
        // containing type which method implements each interface method and comparing symbols.
        if (method.ExplicitInterfaceImplementations.Length > 0)
            return true;
        if (method.ContainingType is not { } type)
            return false;
        // Scans every method of every interface the type implements, inherited interfaces
        // included, on each call.
        return type.AllInterfaces.SelectMany(candidate => candidate.GetMembers().OfType<IMethodSymbol>())
            .Any(member => SymbolEqualityComparer.Default.Equals(type.FindImplementationForInterfaceMember(member), method));
    }

    private static bool IsExempt(IMethodSymbol method, Settings settings)
    {
        if (method.ContainingType is not { } type)
            return false;
        foreach (var name in DefaultCancellationExempt.Concat(settings.CancellationExempt))
        {
            // A name matches when it is a base class of the type, an interface it implements, or
            // the type itself.
            if (UserCode.InheritsFrom(type, name) || UserCode.Implements(type, name) || UserCode.MetadataName(type) == name)
                return true;
        }
        return false;
    }

    private static bool IsEventHandler(IMethodSymbol method)
    {
        // Matches the (object sender, EventArgs-derived e) shape; the sender parameter must be
        // exactly object.
        return method.Parameters.Length == 2 &&
            method.Parameters[0].Type.SpecialType == SpecialType.System_Object &&
            UserCode.InheritsFrom(method.Parameters[1].Type, "System.EventArgs");
    }

    private static bool IsMiddlewareInvoke(IMethodSymbol method)
    {
        // Invoke or InvokeAsync on a ViewComponent counts as middleware, which exempts it from the
        // cancellation rule and lets its type hold the accessor.
        if (method.Name is ("Invoke" or "InvokeAsync") &&
            method.ContainingType is { } type &&
            UserCode.InheritsFrom(type, "Microsoft.AspNetCore.Mvc.ViewComponent"))
        {
            return true;
        }

        // Otherwise the first parameter must be HttpContext and either the name is Invoke or
        // InvokeAsync, or there are exactly two parameters with a next delegate second; for
        // example Handle(HttpContext ctx, RequestDelegate next) qualifies.
        return method.Parameters.Length > 0 &&
            UserCode.MetadataName(method.Parameters[0].Type) == "Microsoft.AspNetCore.Http.HttpContext" &&
            (method.Name is "Invoke" or "InvokeAsync" ||
                (method.Parameters.Length == 2 && IsNext(method.Parameters[1].Type)));
    }

    private static bool IsNext(ITypeSymbol type)
    {
        if (UserCode.MetadataName(type) == "Microsoft.AspNetCore.Http.RequestDelegate")
            return true;
        // Func<Task> is matched by the simple name Func with one type argument, so a type called
        // Func in any namespace is accepted.
        return type is INamedTypeSymbol { Name: "Func" } named && named.TypeArguments.Length == 1 &&
            UserCode.MetadataName(named.TypeArguments[0]) == "System.Threading.Tasks.Task";
    }

    private static void AnalyzeInjection(SyntaxNodeAnalysisContext context, Settings settings)
    {
        ITypeSymbol? type;
        Location? location;
        INamedTypeSymbol? owner;
        switch (context.Node)
        {
            // Only constructor and primary-constructor parameters, whose parameter list sits
            // directly under the constructor, class, record or struct declaration, are checked;
            // method and lambda parameters fall through to the default case.
            case ParameterSyntax parameter when parameter.Type is not null && IsConstructorParameter(parameter):
                (type, location, owner) = (
                    context.SemanticModel.GetTypeInfo(parameter.Type, context.CancellationToken).Type,
                    parameter.GetLocation(),
                    ContainingType(context, parameter));
                break;
            case PropertyDeclarationSyntax property:
                (type, location, owner) =
                    (context.SemanticModel.GetTypeInfo(property.Type, context.CancellationToken).Type,
                     property.GetLocation(),
                     ContainingType(context, property));
                break;
            case FieldDeclarationSyntax field:
                (type, location, owner) =
                    (context.SemanticModel.GetTypeInfo(field.Declaration.Type, context.CancellationToken).Type,
                     field.GetLocation(),
                     ContainingType(context, field));
                break;
            default:
                return;
        }

        // Only a declared type that is exactly the accessor interface is matched, not a type
        // implementing it.
        if (type is null || owner is null || UserCode.MetadataName(type) != AccessorName)
            return;

        // Any one of four routes allows the accessor: an HTTP base type, an HTTP interface, a
        // configured name matched by simple or metadata name, or a method that looks like a
        // middleware Invoke.
        var allowed = HttpContextBaseTypes.Any(name => UserCode.InheritsFrom(owner, name)) ||
            HttpContextInterfaces.Any(name => UserCode.Implements(owner, name)) ||
            settings.HttpContextAllowed.Any(name => owner.Name == name || UserCode.MetadataName(owner) == name) ||
            owner.GetMembers().OfType<IMethodSymbol>().Any(IsMiddlewareInvoke);
        if (allowed)
            return;

        // The reported location spans the whole parameter or member declaration, not just its
        // type.
        UserCode.Report(context, Rules.HttpContextInService, location, owner.Name);
    }

    private static bool IsConstructorParameter(ParameterSyntax parameter)
    {
        var owner = parameter.Parent?.Parent;
        return owner is ConstructorDeclarationSyntax || owner is ClassDeclarationSyntax ||
            owner is RecordDeclarationSyntax || owner is StructDeclarationSyntax;
    }

    private static INamedTypeSymbol? ContainingType(SyntaxNodeAnalysisContext context, SyntaxNode node)
    {
        // Takes the nearest enclosing type, so a member of a nested class is judged by the nested
        // class rather than the outer one.
        if (node.FirstAncestorOrSelf<TypeDeclarationSyntax>() is { } syntax)
            return context.SemanticModel.GetDeclaredSymbol(syntax, context.CancellationToken);
        return null;
    }
}
