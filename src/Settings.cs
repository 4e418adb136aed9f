using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis.Diagnostics;

namespace Lordador.HouseRules.Analyzers
{
    /// <summary>
    /// The consuming project's house_rules.* keys, read from its global analyzer options (a
    /// .globalconfig with is_global = true) once per compilation. A missing or blank key gives an
    /// empty list, null or false.
    /// </summary>
    internal sealed class Settings
    {
        private const string KeyPrefix = "house_rules.";

        /// <summary>Null turns the important-prefix rule (HR0201) off.</summary>
        public string? TailwindPrefix { get; }

        /// <summary>Type names, short or full, whose code may format numbers for display.</summary>
        public ImmutableArray<string> FormatHelpers { get; }

        /// <summary>Namespace prefixes whose types follow the DTO naming rule.</summary>
        public ImmutableArray<string> DtoNamespaces { get; }

        /// <summary>True turns the uncoded-failure rule (HR0013) on.</summary>
        public bool CodedErrors { get; }

        /// <summary>.razor file names whose inputs need no autocomplete attribute.</summary>
        public ImmutableArray<string> AutocompleteOmit { get; }

        /// <summary>.razor file names that may hide elements with a condition.</summary>
        public ImmutableArray<string> HiddenToggleAllowed { get; }

        /// <summary>Null turns the autocomplete popover rule (HR0108) off.</summary>
        public string? AutocompletePopoverClass { get; }

        /// <summary>Full metadata names of types whose async methods need no CancellationToken.</summary>
        public ImmutableArray<string> CancellationExempt { get; }

        /// <summary>Type names, short or full, that may inject IHttpContextAccessor.</summary>
        public ImmutableArray<string> HttpContextAllowed { get; }

        private Settings(AnalyzerConfigOptions options)
        {
            TailwindPrefix = Text(options, "tailwind_prefix");
            FormatHelpers = List(options, "format_helpers");
            DtoNamespaces = List(options, "dto_namespaces");
            CodedErrors = string.Equals(Text(options, "coded_errors"), "true", StringComparison.OrdinalIgnoreCase);
            AutocompleteOmit = List(options, "autocomplete_omit");
            HiddenToggleAllowed = List(options, "hidden_toggle_allowed");
            AutocompletePopoverClass = Text(options, "autocomplete_popover_class");
            CancellationExempt = List(options, "cancellation_exempt");
            HttpContextAllowed = List(options, "http_context_allowed");
        }

        public static Settings From(AnalyzerOptions options) => new Settings(options.AnalyzerConfigOptionsProvider.GlobalOptions);

        private static string? Text(AnalyzerConfigOptions options, string key) =>
            options.TryGetValue(KeyPrefix + key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

        /// <summary>
        /// Entries are comma-separated and trimmed; empty entries are dropped, so "a, ,b" is two.
        /// </summary>
        private static ImmutableArray<string> List(AnalyzerConfigOptions options, string key) =>
            Text(options, key)?.Split(',').Select(entry => entry.Trim()).Where(entry => entry.Length > 0).ToImmutableArray()
            ?? ImmutableArray<string>.Empty;
    }
}
