/*
 * Finds integer error codes reused within one compilation and, when the settings enable it,
 * failure calls whose message is not a coded error. At compilation start a fresh bag is shared
 * with Collect, which adds each constant Int32 code and its location as invocations are analysed
 * in parallel. The end action then groups the bag by value and reports every member of each group.
 * CheckFailure runs on each invocation separately and uses IsCoded to judge the first string
 * argument.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Operations;

namespace Lordador.HouseRules.Analyzers
{
    // Flags two errors built with the same number literal in one assembly.
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class CodedErrorAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// Methods are matched by name alone, so any method named ToCodedError or Invalidate, on
        /// any type, takes part.
        /// </summary>
        private const string CodedErrorMethod = "ToCodedError";
        private const string ErrorCodeParameter = "errorCode";
        private const string FailureMethod = "Invalidate";

        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
            ImmutableArray.Create(Rules.DuplicateErrorCode, Rules.UncodedFailure);

        public override void Initialize(AnalysisContext context)
        {
            // With None, generated code is neither analysed nor reported on.
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            context.EnableConcurrentExecution();
            context.RegisterCompilationStartAction(start =>
            {
                Settings settings = Settings.From(start.Options);
                // A new bag per compilation keeps codes from mixing across compilations, and a
                // concurrent bag lets parallel invocation callbacks add to it.
                ConcurrentBag<(int Code, Location Location)> codes = new();
                start.RegisterOperationAction(operation => Collect(operation, codes), OperationKind.Invocation);

                if (settings.CodedErrors)
                {
                    start.RegisterOperationAction(CheckFailure, OperationKind.Invocation);
                }

                // The end action runs after the operation actions, so the bag is complete when
                // duplicates are counted.
                start.RegisterCompilationEndAction(end => ReportDuplicates(end, codes));
            });
        }

        // Records every error code given as a constant number literal, either to ToCodedError
        // or to an errorCode parameter; the value becomes a collision candidate at assembly end.
        private static void Collect(OperationAnalysisContext context, ConcurrentBag<(int Code, Location Location)> codes)
        {
            IInvocationOperation invocation = (IInvocationOperation)context.Operation;
            if (!UserCode.IsHandWritten(invocation.Syntax.GetLocation()))
            {
                return;
            }

            bool coded = invocation.TargetMethod.Name == CodedErrorMethod;
            if (coded)
            {
                // Extension or static form: the code is either the receiver or the first argument.
                Add(invocation.Instance ?? invocation.Arguments.FirstOrDefault(argument => argument.Parameter?.Ordinal == 0)?.Value, codes);
            }

            foreach (IArgumentOperation argument in invocation.Arguments)
            {
                // A DefaultValue argument is an omitted optional parameter rather than code the
                // user wrote, so its default is not recorded.
                if (argument.Parameter is null || argument.ArgumentKind == ArgumentKind.DefaultValue)
                {
                    continue;
                }

                // The first argument of ToCodedError was already added above, so skipping it keeps
                // one call from colliding with itself if that parameter is also named errorCode.
                if (coded && argument.Parameter.Ordinal == 0)
                {
                    continue;
                }

                if (argument.Parameter.Name == ErrorCodeParameter)
                {
                    Add(argument.Value, codes);
                }
            }
        }

        private static void Add(IOperation? value, ConcurrentBag<(int Code, Location Location)> codes)
        {
            // Conversions without a constant value are peeled off to reach the constant inside,
            // while a constant conversion stops the loop and is judged itself.
            while (value is IConversionOperation conversion && conversion.ConstantValue.HasValue == false)
            {
                value = conversion.Operand;
            }

            // An enum member's constant comes back as its underlying int, so the type is checked too.
            if (value?.ConstantValue.HasValue == true && value.ConstantValue.Value is int number && value.Type?.SpecialType == SpecialType.System_Int32)
            {
                // Any constant Int32 counts, not only a literal, so a const int field or 40 + 2 is
                // recorded. A literal implicitly converted to long is not recorded, because its
                // type is no longer Int32.
                codes.Add((number, value.Syntax.GetLocation()));
            }
        }

        // Failure sites must pass a coded expression. A conditional counts only when both
        // branches are coded - a coded fallback must not hide a bare one.
        private static void CheckFailure(OperationAnalysisContext context)
        {
            IInvocationOperation invocation = (IInvocationOperation)context.Operation;
            if (invocation.TargetMethod.Name != FailureMethod || !UserCode.IsHandWritten(invocation.Syntax.GetLocation()))
            {
                return;
            }

            IArgumentOperation? argument = invocation.Arguments.FirstOrDefault(argument => argument.Parameter?.Ordinal == 0);
            // Only an Invalidate whose first parameter is a string, with that argument written at
            // the call, is checked.
            if (argument is null || argument.ArgumentKind == ArgumentKind.DefaultValue || argument.Parameter.Type.SpecialType != SpecialType.System_String)
            {
                return;
            }

            if (IsCoded(argument.Value))
            {
                return;
            }

            context.ReportDiagnostic(Diagnostic.Create(Rules.UncodedFailure, argument.Syntax.GetLocation()));
        }

        private static bool IsCoded(IOperation value)
        {
            while (value is IConversionOperation conversion)
            {
                value = conversion.Operand;
            }

            return value switch
            {
                IInvocationOperation invocation => invocation.TargetMethod.Name == CodedErrorMethod,
                IConditionalOperation conditional => conditional.WhenFalse is not null && IsCoded(conditional.WhenTrue) && IsCoded(conditional.WhenFalse),
                ICoalesceOperation coalesce => IsCoded(coalesce.Value) && IsCoded(coalesce.WhenNull),
                _ => false,
            };
        }

        private static void ReportDuplicates(CompilationAnalysisContext context, ConcurrentBag<(int Code, Location Location)> codes)
        {
            foreach (IGrouping<int, (int Code, Location Location)> group in codes.GroupBy(entry => entry.Code).Where(group => group.Count() > 1))
            {
                // Sorting by file path and then start offset makes the pairing below the same on
                // every run, whatever order the bag holds.
                List<(int Code, Location Location)> colliding = group.OrderBy(entry => entry.Location.SourceTree?.FilePath).ThenBy(entry => entry.Location.SourceSpan.Start).ToList();
                for (int index = 0; index < colliding.Count; index++)
                {
                    // The first site names the second, and each other site names the first. For
                    // code 42 at A, B and C, this reports A to B, B to A and C to A.
                    FileLinePositionSpan other = colliding[index == 0 ? 1 : 0].Location.GetLineSpan();
                    string otherSite = $"{Path.GetFileName(other.Path)}:{other.StartLinePosition.Line + 1}";
                    context.ReportDiagnostic(Diagnostic.Create(Rules.DuplicateErrorCode, colliding[index].Location, group.Key, otherSite));
                }
            }
        }
    }
}
