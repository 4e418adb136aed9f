/*
 * Scans .razor and .cshtml files, supplied as additional files, for house-rule violations using
 * regular expressions and small hand-written scanners instead of a parser. Settings are read once
 * per compilation and passed to each file's analysis. The Tailwind important-prefix check runs on
 * both file kinds, and every other check runs only on .razor files. @inject lines are matched on
 * the raw text. Markup checks run on a copy in which Razor comments and @code/@functions bodies
 * are blanked to spaces, so offsets stay the same and reported spans still map onto the original
 * source.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace Lordador.HouseRules.Analyzers
{
    /// <summary>
    /// Registered for C#, but it only inspects additional files and never reads syntax trees.
    /// </summary>
    [DiagnosticAnalyzer(LanguageNames.CSharp)]
    public sealed class RazorMarkupAnalyzer : DiagnosticAnalyzer
    {
        /// <summary>
        /// The directive must start a line, after spaces or tabs only; group 1 is the rest of that
        /// line and is reported trimmed.
        /// </summary>
        private static readonly Regex InjectDirective = new Regex(@"^[ \t]*@inject[ \t]+([^\r\n]+)", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// The match ends on the opening brace, which MaskCode hands to MatchingBrace as its start.
        /// </summary>
        private static readonly Regex CodeBlockStart = new Regex(@"@(code|functions)\s*\{", RegexOptions.Compiled);
        /// <summary>
        /// Lazy and Singleline, so each comment ends at its first closing *@ and may span several
        /// lines.
        /// </summary>
        private static readonly Regex RazorComment = new Regex(@"@\*.*?\*@", RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// An @{ counts only at a line start or after whitespace or '&gt;', so text like a@{ in the
        /// middle of a word is not reported.
        /// </summary>
        private static readonly Regex MarkupBlock = new Regex(@"(?<=^|[\s>])@\{", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// The word boundary keeps longer names such as &lt;MudTextFieldX or &lt;inputs from
        /// matching; group 1 becomes the element name in the message.
        /// </summary>
        private static readonly Regex InputTag = new Regex(@"<(MudTextField|MudNumericField|InputText|InputNumber|input)\b", RegexOptions.Compiled);
        private static readonly Regex AnyTagStart = new Regex(@"<[A-Za-z][\w.:-]*", RegexOptions.Compiled);
        /// <summary>
        /// The lookbehind skips names such as data-disabled; group 1 is the attribute name as
        /// written and group 2 its quoted value.
        /// </summary>
        private static readonly Regex DisabledAttribute = new Regex(@"(?<![\w-])(Disabled|disabled)\s*=\s*""([^""]*)""", RegexOptions.Compiled);
        private static readonly Regex Connectivity = new Regex(@"\bIs(Offline|Online)\b", RegexOptions.Compiled);
        private static readonly Regex Autocomplete = new Regex(@"(?<![\w-])autocomplete\s*=\s*""([^""]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The value part is optional, so a bare ReadOnly leaves group 3 empty, and AnalyzeInput
        /// treats that as read-only.
        /// </summary>
        private static readonly Regex ReadOnlyAttribute = new Regex(@"(?<![\w-])(ReadOnly|readonly)(?![\w-])(\s*=\s*""([^""]*)"")?", RegexOptions.Compiled);
        private static readonly Regex PasswordType = new Regex(@"InputType\s*=\s*""(@?InputType\.)?Password""|(?<![\w-])type\s*=\s*""password""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex InputTypeAttribute = new Regex(@"(?<![\w-])type\s*=\s*""([^""]*)""", RegexOptions.Compiled);
        /// <summary>
        /// Matches only up to the opening quote; AttributeValueEnd finds the closing quote, because
        /// a Razor expression in the value may contain quotes of its own.
        /// </summary>
        private static readonly Regex VisibilityAttribute = new Regex(@"(?<![\w.:@-])(class|Class|style|Style|hidden)\s*=\s*""", RegexOptions.Compiled);
        private static readonly Regex UnquotedHidden = new Regex(@"(?<![\w.:@-])hidden\s*=\s*@", RegexOptions.Compiled);
        private static readonly Regex HidingStyle = new Regex(@"display\s*:\s*none|visibility\s*:\s*hidden", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches hidden or invisible with any variant prefixes and an optional '!' before or
        /// after the utility, and d-none with an optional breakpoint. For example, md:!hidden and
        /// d-lg-none match, while hidden-xs does not.
        /// </summary>
        private static readonly Regex HidingUtility = new Regex(
            @"^!?(?:[\w-]+:)*!?(hidden|invisible)!?$|^!?d(-(sm|md|lg|xl|xxl))?-none!?$", RegexOptions.Compiled);
        private static readonly Regex AutocompleteTag = new Regex(@"^<MudAutocomplete\b", RegexOptions.Compiled);
        private static readonly ImmutableHashSet<string> TextInputTypes = ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase, "", "text", "number", "search", "email", "tel", "url", "password");

        /// <summary>
        /// Lists every descriptor this analyzer passes to Report.
        /// </summary>
        public override ImmutableArray<DiagnosticDescriptor> SupportedDiagnostics =>
            ImmutableArray.Create(
                Rules.InjectDirective,
                Rules.MarkupCodeBlock,
                Rules.AutocompleteMissing,
                Rules.DisabledOnConnectivity,
                Rules.PasswordAutocompleteOff,
                Rules.HiddenByCss,
                Rules.AutocompletePopover,
                Rules.ImportantPrefix);

        public override void Initialize(AnalysisContext context)
        {
            context.ConfigureGeneratedCodeAnalysis(GeneratedCodeAnalysisFlags.None);
            context.EnableConcurrentExecution();
            // Settings are built once per compilation and shared by the file actions through the
            // closure.
            context.RegisterCompilationStartAction(start =>
            {
                var settings = Settings.From(start.Options);
                start.RegisterAdditionalFileAction(fileContext => Analyze(fileContext, settings));
            });
        }

        private static void Analyze(AdditionalFileAnalysisContext context, Settings settings)
        {
            var path = context.AdditionalFile.Path;
            var razor = path.EndsWith(".razor", StringComparison.OrdinalIgnoreCase);
            var cshtml = path.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase);
            if (!razor && !cshtml) return;
            var source = context.AdditionalFile.GetText(context.CancellationToken);
            // GetText can return null when the file content cannot be read; such files are
            // skipped.
            if (source is null) return;
            var markup = source.ToString();

            // Runs on the unmasked markup and before the .razor check, so .cshtml files and Razor
            // comments are scanned as well.
            if (settings.TailwindPrefix is { } prefix)
            {
                foreach (var (offset, token, suffixed) in Tailwind.ImportantPrefixMatches(markup, prefix))
                    Report(context, source, Rules.ImportantPrefix, offset, token.Length, token, suffixed);
            }

            if (!razor) return;

            // Matched on the raw text before masking, so every line-start @inject is reported,
            // including ones inside Razor comments.
            foreach (Match match in InjectDirective.Matches(markup))
                Report(context, source, Rules.InjectDirective, match.Index, match.Length, match.Groups[1].Value.Trim());

            // Strip Razor comments and @code/@functions bodies (replacing them with spaces)
            // before markup diagnostics, so C# expressions and method signatures aren't mistaken for markup.
            var maskedMarkup = MaskCode(markup);

            foreach (Match match in MarkupBlock.Matches(maskedMarkup))
                Report(context, source, Rules.MarkupCodeBlock, match.Index, match.Length);

            // Only the file name is compared, so a listed name exempts files with that name in any
            // folder.
            var omitAutocomplete = settings.AutocompleteOmit.Any(name => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase));
            var toggleAllowed = settings.HiddenToggleAllowed.Any(name => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase));

            foreach (Match tagStart in AnyTagStart.Matches(maskedMarkup))
            {
                // TagEnd returns -1 when a '<' appears before the tag closes or the text ends;
                // those tags are skipped.
                var tagEnd = TagEnd(maskedMarkup, tagStart.Index);
                if (tagEnd < 0) continue;
                // The substring includes the closing '>'. Checks on it add tagStart.Index to their
                // in-tag offsets to get file positions.
                var tag = maskedMarkup.Substring(tagStart.Index, tagEnd - tagStart.Index + 1);

                AnalyzeDisabled(context, source, tag, tagStart.Index);
                if (!toggleAllowed)
                    AnalyzeVisibility(context, source, tag, tagStart.Index);

                // Reported when the tag has no PopoverClass or the configured class text appears
                // nowhere in it. This is a plain substring test, so the class name appearing in
                // any attribute satisfies it.
                if (settings.AutocompletePopoverClass is { } popoverClass && AutocompleteTag.IsMatch(tag) &&
                    (!tag.Contains("PopoverClass") || !tag.Contains(popoverClass)))
                    Report(context, source, Rules.AutocompletePopover, tagStart.Index, "<MudAutocomplete".Length, popoverClass);

                var inputMatch = InputTag.Match(tag);
                // Index 0 requires the tag itself to be an input element, not just to mention one
                // later in its attributes.
                if (inputMatch.Success && inputMatch.Index == 0)
                    AnalyzeInput(context, source, tag, tagStart.Index, inputMatch.Groups[1].Value, omitAutocomplete);
            }
        }

        /// <summary>
        /// Reports Disabled/disabled attributes whose value names IsOffline or IsOnline as a whole
        /// word. For example, Disabled="@(IsOffline || busy)" is reported with 'Disabled' and
        /// 'IsOffline'; only the first such name in each value is used.
        /// </summary>
        private static void AnalyzeDisabled(AdditionalFileAnalysisContext context, SourceText source, string tag, int offset)
        {
            foreach (Match match in DisabledAttribute.Matches(tag))
            {
                var connectivity = Connectivity.Match(match.Groups[2].Value);
                if (connectivity.Success)
                    Report(context, source, Rules.DisabledOnConnectivity, offset + match.Index, match.Length, match.Groups[1].Value, connectivity.Value);
            }
        }

        private static void AnalyzeVisibility(AdditionalFileAnalysisContext context, SourceText source, string tag, int offset)
        {
            foreach (Match match in UnquotedHidden.Matches(tag))
                Report(context, source, Rules.HiddenByCss, offset + match.Index, match.Length, "hidden");

            foreach (Match attribute in VisibilityAttribute.Matches(tag))
            {
                // valueStart is the first character after the opening quote, since the pattern
                // match ends at that quote.
                var valueStart = attribute.Index + attribute.Length;
                var close = AttributeValueEnd(tag, valueStart);
                if (close < 0) continue;
                var name = attribute.Groups[1].Value;
                var value = tag.Substring(valueStart, close - valueStart);

                string?[] tokens;
                if (name == "hidden")
                {
                    // A constant hidden value is allowed; only a value containing a Razor
                    // expression is reported. A null token means no report.
                    tokens = value.Contains("@") ? new string?[] { "hidden" } : new string?[] { null };
                }
                else
                {
                    // Only string literals inside Razor expressions are inspected, so a static
                    // class="hidden" passes. For example, class="@(busy ? "hidden" : "")" yields
                    // "hidden" and "", and "hidden" is reported.
                    tokens = ExpressionLiterals(value)
                        .Select(literal => HidingToken(literal, isStyle: name is "style" or "Style"))
                        .Where(token => token is not null)
                        .ToArray();
                }
                // The reported span runs from the attribute name through the closing quote.
                if (tokens.FirstOrDefault(token => token is not null) is { } hiding)
                    Report(context, source, Rules.HiddenByCss, offset + attribute.Index, close - attribute.Index + 1, hiding);
            }
        }

        private static string? HidingToken(string literal, bool isStyle)
        {
            // For style, the reported token is the matched text, such as "display: none". For
            // class, it is the first whitespace-separated utility that HidingUtility accepts.
            if (isStyle) return HidingStyle.Match(literal) is { Success: true } style ? style.Value : null;
            return literal.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(token => HidingUtility.IsMatch(token));
        }

        // End of an attribute value: the closing quote, stepping over Razor expressions that
        // may contain quoted strings and nested parentheses.
        private static int AttributeValueEnd(string tag, int start)
        {
            for (var i = start; i < tag.Length; i++)
            {
                var c = tag[i];
                if (c == '"') return i;
                // end > i guarantees progress. A bare '@' followed by a non-identifier makes
                // ExpressionEnd return i, and the scan then moves on one character.
                if (c == '@' && i + 1 < tag.Length)
                {
                    var end = ExpressionEnd(tag, i + 1);
                    if (end > i) i = end;
                }
            }
            return -1;
        }

        private static int ExpressionEnd(string text, int start)
        {
            var i = start;
            if (i < text.Length && text[i] == '(') return MatchingParenthesis(text, i);
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.' || text[i] == '_')) i++;
            if (i < text.Length && text[i] == '(') return MatchingParenthesis(text, i);
            return i - 1;
        }

        /// <summary>
        /// String and char literals are skipped, so parentheses inside them are ignored. An
        /// unmatched '(' yields the last index, so callers stop at the end of the text.
        /// </summary>
        private static int MatchingParenthesis(string text, int open)
        {
            var depth = 0;
            for (var i = open; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"' || c == '\'') i = SkipLiteral(text, i, c);
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i;
            }
            return text.Length - 1;
        }

        /// <summary>
        /// Yields the contents of double-quoted literals found inside each @-expression in an
        /// attribute value; text outside expressions and single-quoted chars are ignored.
        /// </summary>
        private static IEnumerable<string> ExpressionLiterals(string value)
        {
            for (var i = 0; i < value.Length; i++)
            {
                if (!(value[i] == '@' && i + 1 < value.Length)) continue;
                var end = Math.Min(ExpressionEnd(value, i + 1), value.Length - 1);
                // The expression runs from i+1 through end, so its length is end - i; a bare '@'
                // gives an empty expression.
                var expression = value.Substring(i + 1, Math.Max(0, end - i));
                for (var j = 0; j < expression.Length; j++)
                {
                    if (expression[j] != '"') continue;
                    var close = SkipLiteral(expression, j, '"');
                    // An unterminated literal stops the scan of this expression.
                    if (close >= expression.Length) break;
                    yield return expression.Substring(j + 1, close - j - 1);
                    j = close;
                }
                // Resumes after the expression so its characters are not scanned again for '@'.
                i = end;
            }
        }

        private static void AnalyzeInput(AdditionalFileAnalysisContext context, SourceText source, string tag, int offset, string name, bool omitAutocomplete)
        {
            var autocomplete = Autocomplete.Match(tag);

            // Runs before the exemptions below, so the password rule applies even in files listed
            // under AutocompleteOmit.
            if (PasswordType.IsMatch(tag) && autocomplete.Success && string.Equals(autocomplete.Groups[1].Value, "off", StringComparison.OrdinalIgnoreCase))
                Report(context, source, Rules.PasswordAutocompleteOff, offset + autocomplete.Index, autocomplete.Length);

            // Any autocomplete value satisfies the missing-attribute rule. Splatted attributes
            // (UserAttributes, @attributes) are trusted to supply it.
            if (autocomplete.Success || omitAutocomplete || tag.Contains("UserAttributes") || tag.Contains("@attributes")) return;

            var readOnly = ReadOnlyAttribute.Match(tag);
            // A bare ReadOnly, or any value other than "false" (including an expression such as
            // "@locked"), exempts the input.
            if (readOnly.Success && !string.Equals(readOnly.Groups[3].Value, "false", StringComparison.OrdinalIgnoreCase)) return;

            // For a plain <input>, only text-like types are checked; type="checkbox" or an
            // expression-valued type skips the rule.
            if (name == "input" && !TextInputTypes.Contains(InputTypeAttribute.Match(tag).Success ? InputTypeAttribute.Match(tag).Groups[1].Value : "")) return;

            // The span covers '<' plus the element name.
            Report(context, source, Rules.AutocompleteMissing, offset, name.Length + 1, name);
        }

        // Index of the '>' that closes the tag starting at 'start', ignoring '>' inside attribute values.
        private static int TagEnd(string text, int start)
        {
            var inString = false;
            var depth = 0;
            // Double quotes toggle a string state, and parentheses are counted outside strings, so
            // '>' in Disabled="@(a > b)" or in @(x > 0) does not end the tag.
            for (var i = start + 1; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '"') inString = !inString;
                else if (!inString && c == '(') depth++;
                else if (!inString && c == ')' && depth > 0) depth--;
                else if (!inString && depth == 0 && c == '>') return i;
                else if (!inString && depth == 0 && c == '<') return -1;
            }
            return -1;
        }

        // Replace comments and @code/@functions bodies (braces included) with spaces, so the markup
        // diagnostics ignore C# expressions and method signatures that merely look like markup.
        private static string MaskCode(string text)
        {
            var builder = new StringBuilder(text);

            foreach (Match comment in RazorComment.Matches(text))
                Blank(builder, comment.Index, comment.Length);

            // Matches are found in the original text, and comment blanking only touches the
            // builder.
            foreach (Match match in CodeBlockStart.Matches(text))
            {
                var open = match.Index + match.Length - 1;
                var close = MatchingBrace(text, open);
                // When no matching brace is found, everything from the directive to the end of the
                // file is blanked.
                Blank(builder, match.Index, (close < 0 ? text.Length : close + 1) - match.Index);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Replaces characters in place without changing length, and keeps line breaks, so offsets
        /// and line/column positions of later markup stay valid.
        /// </summary>
        private static void Blank(StringBuilder builder, int start, int length)
        {
            for (var i = start; i < start + length && i < builder.Length; i++)
                if (builder[i] != '\n' && builder[i] != '\r') builder[i] = ' ';
        }

        // Index of the '}' matching the '{' at 'open', ignoring braces inside C# strings, chars and comments.
        private static int MatchingBrace(string text, int open)
        {
            var depth = 0;
            for (var i = open; i < text.Length; i++)
            {
                var c = text[i];
                var next = i + 1 < text.Length ? text[i + 1] : '\0';
                // A // comment with no following newline means the brace can never close, so -1 is
                // returned.
                if (c == '/' && next == '/') { i = text.IndexOf('\n', i); if (i < 0) return -1; }
                else if (c == '/' && next == '*') { i = text.IndexOf("*/", i + 2, StringComparison.Ordinal); if (i < 0) return -1; i++; }
                else if (c == '"' || c == '\'') i = SkipLiteral(text, i, c);
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return i;
            }
            return -1;
        }

        // Index of a string literal's closing quote, handling verbatim (@"") strings.
        private static int SkipLiteral(string text, int start, char quote)
        {
            // A literal counts as verbatim when '@' directly precedes its opening quote; there a
            // doubled quote is an escape and a backslash is ordinary.
            var verbatim = start > 0 && text[start - 1] == '@';
            for (var i = start + 1; i < text.Length; i++)
            {
                if (!verbatim && text[i] == '\\') { i++; continue; }
                if (text[i] == quote)
                {
                    if (verbatim && i + 1 < text.Length && text[i + 1] == quote) { i++; continue; }
                    return i;
                }
            }
            // An unterminated literal returns text.Length, which ends the caller's loop.
            return text.Length;
        }

        private static void Report(AdditionalFileAnalysisContext context, SourceText source, DiagnosticDescriptor rule, int index, int length, params object[] arguments)
        {
            // The length is clamped to the text that remains and is at least 1. For example, with
            // a source of 100 characters, index 98 and length 5 give a span of 2.
            var span = new TextSpan(index, Math.Max(1, Math.Min(length, source.Length - index)));
            var location = Location.Create(context.AdditionalFile.Path, span, source.Lines.GetLinePositionSpan(span));
            context.ReportDiagnostic(Diagnostic.Create(rule, location, arguments));
        }
    }
}
