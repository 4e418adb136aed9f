/*
 * Defines the diagnostic descriptors the house-rule analyzers report. Every descriptor is a
 * warning in one category, enabled by default and linked to the same help page. All except HR0012
 * are built through Rule. Placeholders {0} and {1} are filled in order from the arguments given
 * when a diagnostic is created. RazorMarkupAnalyzer reports the HR01xx markup rules except HR0106,
 * as well as HR0201.
 */
using Microsoft.CodeAnalysis;

namespace Lordador.HouseRules.Analyzers
{
    internal static class Rules
    {
        /// <summary>
        /// Shared by every descriptor, so the whole rule set can be configured as one category.
        /// </summary>
        public const string Category = "HouseRules";

        /// <summary>
        /// Fixes the severity, category, default state and help link, so each rule only supplies
        /// its id and texts.
        /// </summary>
        private static DiagnosticDescriptor Rule(string id, string title, string message) =>
            new DiagnosticDescriptor(id, title, message, Category, DiagnosticSeverity.Warning, isEnabledByDefault: true, helpLinkUri: HelpLink);

        /// <summary>
        /// Every descriptor points to this one page, including HR0012, which passes it directly.
        /// </summary>
        private const string HelpLink = "https://git.example/Lordador/HouseRules/src/branch/master/RULES.md";

        public static readonly DiagnosticDescriptor TypedLocalWithoutValue = Rule("HR0001", "Declare locals with var and default(T)", "Declare '{0}' as 'var {0} = default({1});'");
        public static readonly DiagnosticDescriptor OptionsNotMonitor = Rule("HR0002", "Inject IOptionsMonitor<T>", "Use IOptionsMonitor<{0}> and read .CurrentValue instead of {1}<{0}>");
        public static readonly DiagnosticDescriptor CancellationTokenMissing = Rule("HR0003", "Async methods take a CancellationToken last", "'{0}' is asynchronous and must take a CancellationToken as its last parameter");
        public static readonly DiagnosticDescriptor FieldCopiedFromConstructor = Rule("HR0004", "Use the primary constructor parameter directly", "'{0}' copies constructor parameter '{1}' into a field; use a primary constructor and the parameter itself");
        public static readonly DiagnosticDescriptor StringEmptyDefault = Rule("HR0005", "No string.Empty defaults on string properties", "'{0}' must not default to an empty string; let the producer assign the real value");
        public static readonly DiagnosticDescriptor NullableCollection = Rule("HR0006", "Collection properties start empty", "'{0}' must start as an empty collection ([], or new() where [] does not apply) so it is never null");
        public static readonly DiagnosticDescriptor ServerError = Rule("HR0007", "No 5XX status codes for people", "Status {0} is a server error; answer 400, 403 or 404, or suppress with a justification when a machine caller retries on it");
        public static readonly DiagnosticDescriptor HttpContextInService = Rule("HR0008", "Services do not inject IHttpContextAccessor", "'{0}' injects IHttpContextAccessor; let the controller or endpoint pass the user's values as parameters");
        public static readonly DiagnosticDescriptor LocalizedValue = Rule("HR0009", "No .Value on localized strings", "Drop '.Value': LocalizedString converts to string by itself");
        /// <summary>
        /// The whole explanation is passed in as the second argument, so one descriptor covers the
        /// View, Request and Form naming cases.
        /// </summary>
        public static readonly DiagnosticDescriptor DtoName = Rule("HR0010", "DTO names follow View*, *Request and *Form", "'{0}' {1}");
        public static readonly DiagnosticDescriptor AdHocFormat = Rule("HR0011", "Format values through the shared helpers", "Format '{0}' with the project's formatting helpers instead of the '{1}' specifier");
        /// <summary>
        /// Built directly, not through Rule, so it can carry the CompilationEnd custom tag that
        /// Roslyn expects on diagnostics reported when a compilation ends. {1} is where the same
        /// code was already used.
        /// </summary>
        public static readonly DiagnosticDescriptor DuplicateErrorCode = new DiagnosticDescriptor(
            "HR0012", "Every error code is used once", "Error code {0} is also used at {1}; give each failure its own code",
            Category, DiagnosticSeverity.Warning, isEnabledByDefault: true, helpLinkUri: HelpLink, customTags: new[] { "CompilationEnd" });
        public static readonly DiagnosticDescriptor UncodedFailure = Rule("HR0013", "Server failures carry an error code", "This failure has no error code; pass its message as <code>.ToCodedError(message) with a code no other failure uses");

        public static readonly DiagnosticDescriptor InjectDirective = Rule("HR0101", "Inject with [Inject] in @code", "Replace '@inject {0}' with an [Inject] property in the @code block");
        public static readonly DiagnosticDescriptor MarkupCodeBlock = Rule("HR0102", "No @{ } blocks in markup", "Move this @{ } block into a computed member of @code; markup only binds");
        /// <summary>
        /// {0} is the element name as matched, for example MudTextField or input.
        /// </summary>
        public static readonly DiagnosticDescriptor AutocompleteMissing = Rule("HR0103", "Inputs declare autocomplete", "<{0}> needs an autocomplete attribute: off, new-password or one-time-code");
        /// <summary>
        /// {0} is the attribute name as written (Disabled or disabled), and {1} is IsOffline or
        /// IsOnline.
        /// </summary>
        public static readonly DiagnosticDescriptor DisabledOnConnectivity = Rule("HR0104", "Disable with IsDefaultDisabled", "Bind '{0}' to IsDefaultDisabled instead of {1}");
        /// <summary>
        /// Takes no arguments; the span covers the autocomplete attribute itself.
        /// </summary>
        public static readonly DiagnosticDescriptor PasswordAutocompleteOff = Rule("HR0105", "Password fields that set a password use new-password", "A password field with autocomplete=\"off\" still gets saved passwords; use autocomplete=\"new-password\"");
        public static readonly DiagnosticDescriptor JoinedErrors = Rule("HR0106", "Pass error lists as lists", "Do not join errors into '{0}'; pass the list to the error viewer's AdditionalErrors");
        /// <summary>
        /// {0} is the hiding token found, such as hidden, md:hidden or display: none.
        /// </summary>
        public static readonly DiagnosticDescriptor HiddenByCss = Rule("HR0107", "Hide by not rendering", "'{0}' hides the element when a condition holds; leave it out with @if, AuthorizeView or MudHidden instead");
        /// <summary>
        /// {0} is the popover class configured in the settings.
        /// </summary>
        public static readonly DiagnosticDescriptor AutocompletePopover = Rule("HR0108", "Autocomplete suggestions use the project's popover class", "<MudAutocomplete> needs PopoverClass=\"{0}\" so its suggestions alternate like every other list");
        /// <summary>
        /// {0} is the prefixed token found in the markup, and {1} is its suffixed form produced by
        /// the Tailwind helper.
        /// </summary>
        public static readonly DiagnosticDescriptor ImportantPrefix = Rule("HR0201", "Tailwind important is a suffix", "'{0}' writes important as a prefix; Tailwind v4 takes it as a suffix: '{1}'");
    }
}
