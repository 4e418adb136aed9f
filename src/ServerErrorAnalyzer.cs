/*
 * Reports the ServerError rule wherever a constant from 500 to 599 reaches a status slot. A status
 * slot is an argument bound to a parameter named statusCode, status or httpStatusCode, the first
 * argument of a StatusCode method, the second argument of an Invalidate method, or an assignment
 * to a StatusCode property or to ProblemDetails.Status. Both operation callbacks pass the value
 * and location to Report, which unwraps conversions, reads the constant and applies the range
 * check.
 */
using System;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Lordador.HouseRules.Analyzers;

/// <summary>Flags constant 500-series status codes passed as status arguments or assigned to status properties.</summary>
[DiagnosticAnalyzer(LanguageNames.CSharp)]
public sealed class ServerErrorAnalyzer : DiagnosticAnalyzer
{
    /// <summary>
    /// Compared with OrdinalIgnoreCase, so parameters named StatusCode or STATUS also match.
    /// </summary>
    private static readonly ImmutableHashSet<string> StatusParameterNames = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "statusCode",
        "status",
        "httpStatusCode");

    public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics => ImmutableArray.Create(Rules.ServerError);

    public override void Initialize(AnalysisContext context)
    {
        // Generated code is analyzed and reported on as well, so status codes in generated files
        // are flagged too.
        context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.Analyze | GeneratedCodeAnalysisFlags.ReportDiagnostics);
        context.EnableConcurrentExecution();
        context.RegisterOperationAction(AnalyzeArgument, OperationKind.Argument);
        context.RegisterOperationAction(AnalyzeAssignment, OperationKind.SimpleAssignment);
    }

    private static void AnalyzeArgument(OperationAnalysisContext context)
    {
        var argument = (IArgumentOperation)context.Operation;
        // Skips values the compiler supplied itself, such as omitted optional arguments, because
        // no user-written value exists to report.
        if (argument.Parameter is null || argument.IsImplicit || argument.ArgumentKind == ArgumentKind.DefaultValue)
            return;

        var method = argument.Parameter.ContainingSymbol as IMethodSymbol;
        // A method named StatusCode matches on its first parameter and one named Invalidate on its
        // second, whatever the parameter is called; for example Invalidate(key, 503) is checked
        // through the 503.
        var matches = StatusParameterNames.Contains(argument.Parameter.Name) ||
            (method?.Name is "StatusCode" or "Invalidate" && argument.Parameter.Ordinal == (method.Name == "StatusCode" ? 0 : 1));
        if (!matches)
            return;

        Report(context, argument.Value, argument.Syntax.GetLocation());
    }

    private static void AnalyzeAssignment(OperationAnalysisContext context)
    {
        var assignment = (ISimpleAssignmentOperation)context.Operation;
        if (assignment.Target is not IPropertyReferenceOperation property)
            return;
        // Any property named StatusCode matches regardless of its type, while Status matches only
        // on a type whose simple name is ProblemDetails.
        if (property.Property.Name != "StatusCode" &&
            !(property.Property.Name == "Status" && property.Property.ContainingType?.Name == "ProblemDetails"))
        {
            return;
        }

        Report(context, assignment.Value, assignment.Syntax.GetLocation());
    }

    private static void Report(OperationAnalysisContext context, IOperation value, Location location)
    {
        // Walks inward through conversions that carry no constant of their own, stopping at the
        // first operand that does.
        while (!value.ConstantValue.HasValue && value is IConversionOperation conversion)
            value = conversion.Operand;

        if (!value.ConstantValue.HasValue || value.ConstantValue.Value is null)
            return;

        long raw;
        try
        {
            // A string constant such as "503" is parsed and checked too; text that does not parse,
            // or values beyond the long range, throw and are skipped.
            raw = Convert.ToInt64(value.ConstantValue.Value);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return;
        }

        // The range is inclusive: 500 and 599 are reported, 499 and 600 are not.
        if (raw is < 500 or > 599)
            return;

        UserCode.Report(context, Rules.ServerError, location, raw);
    }
}
