/*
 * Builds one C# 12 compilation with nullable checks on and fails the test if it has any compile
 * error. It then runs the six house rules analyzers, with the non-.cs files as additional text and
 * the settings as global options. Ids and Messages sort ordinally, so tests can compare reports
 * without depending on the order the analyzers emit them.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace Lordador.HouseRules.Analyzers.Tests;

/// <summary>
/// Compiles C# and hands it, with any .razor or .cshtml additional files and a .globalconfig, to
/// every analyzer, as the compiler does in a consuming project's build.
/// </summary>
internal static class Analyze
{
    /// <summary>
    /// References every assembly the test host lists as trusted, so samples can use any framework
    /// or package type that the test project itself can resolve.
    /// </summary>
    private static readonly MetadataReference[] References = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
        .Split(Path.PathSeparator).Select(path => (MetadataReference)MetadataReference.CreateFromFile(path)).ToArray();

    private static readonly ImmutableArray<DiagnosticAnalyzer> Analyzers = ImmutableArray.Create<DiagnosticAnalyzer>(
        new ClientAnalyzer(), new CodeStyleAnalyzer(), new CodedErrorAnalyzer(), new RazorMarkupAnalyzer(),
        new ServerErrorAnalyzer(), new ServicesAnalyzer());

    /// <summary>
    /// Files ending in .cs are compiled, the others are additional files; settings are the lines of
    /// a .globalconfig below is_global = true.
    /// </summary>
    public static ImmutableArray<Diagnostic> Files(string settings, params (string Path, string Text)[] files)
    {
        var trees = files.Where(file => file.Path.EndsWith(".cs"))
            .Select(file => CSharpSyntaxTree.ParseText(file.Text, new CSharpParseOptions(LanguageVersion.CSharp12), file.Path));
        var compilation = CSharpCompilation.Create("App", trees, References,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        // A sample that does not compile fails here, rather than producing analyzer results on
        // broken code.
        Assert.Empty(compilation.GetDiagnostics().Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error));

        // is_global = true is prepended, so callers pass only house_rules lines; the path only
        // names the config.
        var config = AnalyzerConfig.Parse("is_global = true\n" + settings, "/app/.globalconfig");
        var global = AnalyzerConfigSet.Create(new[] { config }).GlobalConfigOptions.AnalyzerOptions;
        var additional = files.Where(file => !file.Path.EndsWith(".cs"))
            .Select(file => (AdditionalText)new MarkupFile(file.Path, file.Text)).ToImmutableArray();
        var options = new AnalyzerOptions(additional, new OptionsProvider(new Options(global)));
        // Blocks on the async analysis, since every test calls this synchronously.
        return compilation.WithAnalyzers(Analyzers, options).GetAnalyzerDiagnosticsAsync().Result;
    }

    /// <summary>
    /// The single source is named App.cs, which is the file name that HR0012 messages cite.
    /// </summary>
    public static ImmutableArray<Diagnostic> Code(string code, string settings = "") => Files(settings, ("App.cs", code));

    public static ImmutableArray<Diagnostic> Markup(string path, string markup, string settings = "") => Files(settings, (path, markup));

    public static string[] Ids(this ImmutableArray<Diagnostic> diagnostics) =>
        diagnostics.Select(diagnostic => diagnostic.Id).Order(StringComparer.Ordinal).ToArray();

    public static string[] Messages(this ImmutableArray<Diagnostic> diagnostics) =>
        diagnostics.Select(diagnostic => diagnostic.GetMessage()).Order(StringComparer.Ordinal).ToArray();

    private sealed class MarkupFile(string path, string text) : AdditionalText
    {
        public override string Path => path;

        public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
    }

    private sealed class Options(ImmutableDictionary<string, string> values) : AnalyzerConfigOptions
    {
        /// <summary>
        /// A missing key returns false with a null value, which Settings reads as an unset key.
        /// </summary>
        public override bool TryGetValue(string key, out string value) => values.TryGetValue(key, out value!);
    }

    private sealed class OptionsProvider(AnalyzerConfigOptions global) : AnalyzerConfigOptionsProvider
    {
        private static readonly AnalyzerConfigOptions None = new Options(ImmutableDictionary<string, string>.Empty);

        public override AnalyzerConfigOptions GlobalOptions => global;

        /// <summary>
        /// Per-file options are always empty, so only global keys reach the analyzers.
        /// </summary>
        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => None;

        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => None;
    }
}
