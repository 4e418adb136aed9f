/*
 * Each test feeds a small sample through Analyze.Code or Analyze.Markup, adding house_rules
 * settings where a rule needs them. It then asserts either the single diagnostic or the sorted ids
 * or messages. Samples pair offending lines with near misses that must stay silent, so each
 * assertion checks both what a rule catches and what it leaves alone.
 */
namespace Lordador.HouseRules.Analyzers.Tests;

/// <summary>One test a rule: a few lines that break it, as a consuming project would write them.</summary>
public class RuleTests
{
    [Fact]
    public void HR0001_TypedLocalWithoutValue()
    {
        // Assert.Single also proves that the later assignment and the return add no report; the
        // message puts the declared type into default(int).
        var diagnostic = Assert.Single(Analyze.Code("class C { int M() { int count; count = 1; return count; } }"));

        Assert.Equal("HR0001", diagnostic.Id);
        Assert.Equal("Declare 'count' as 'var count = default(int);'", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0002_OptionsInjected()
    {
        // The constructor parameter is the one report; reading options.Value adds none, and the
        // suggested type keeps the Mail argument.
        var diagnostic = Assert.Single(Analyze.Code("""
            using Microsoft.Extensions.Options;
            class Mail { }
            class Sender(IOptions<Mail> options) { Mail Current => options.Value; }
            """));

        Assert.Equal("HR0002", diagnostic.Id);
        Assert.Equal("Use IOptionsMonitor<Mail> and read .CurrentValue instead of IOptions<Mail>", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0003_AsyncMethodWithoutCancellationToken()
    {
        // Save already ends with a CancellationToken, so Count is the only report.
        var diagnostics = Analyze.Code("""
            using System.Threading;
            using System.Threading.Tasks;
            class Store
            {
                public Task<int> Count() => Task.FromResult(0);
                public Task Save(CancellationToken cancellationToken) => Task.CompletedTask;
            }
            """);

        Assert.Equal("'Count' is asynchronous and must take a CancellationToken as its last parameter", Assert.Single(diagnostics).GetMessage());
    }

    [Fact]
    public void HR0004_ParameterCopiedIntoReadonlyField()
    {
        // Both shapes count: assigning in a classic constructor and initialising a field from a
        // primary-constructor parameter each give one report.
        var diagnostics = Analyze.Code("""
            class Cart { private readonly int size; public Cart(int size) { this.size = size; } int Size => size; }
            class Basket(int size) { private readonly int capacity = size; int Capacity => capacity; }
            """);

        Assert.Equal(["HR0004", "HR0004"], diagnostics.Ids());
        Assert.Contains(diagnostics, diagnostic => diagnostic.GetMessage().StartsWith("'capacity' copies constructor parameter 'size'"));
    }

    [Fact]
    public void HR0005_StringPropertyDefaultsToEmpty()
    {
        // Both the literal "" and string.Empty are reported.
        var diagnostics = Analyze.Code("class Person { public string Name { get; set; } = \"\"; public string Title { get; set; } = string.Empty; }");

        Assert.Equal(["HR0005", "HR0005"], diagnostics.Ids());
    }

    [Fact]
    public void HR0006_CollectionPropertyWithoutInitialiser()
    {
        // An [] initialiser and null! both pass, so only the nullable Tags, which has no
        // initialiser, is reported.
        var diagnostic = Assert.Single(Analyze.Code("""
            using System.Collections.Generic;
            class Order { public List<int> Lines { get; set; } = []; public List<int> Items { get; set; } = null!; public IList<string>? Tags { get; set; } }
            """));

        Assert.Equal("'Tags' must start as an empty collection ([], or new() where [] does not apply) so it is never null", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0007_ServerErrorStatus()
    {
        // 503 through StatusCode and Status = 500 on ProblemDetails are both reported, while 404
        // is not.
        var diagnostics = Analyze.Code("""
            using Microsoft.AspNetCore.Mvc;
            class Orders : ControllerBase
            {
                IActionResult Fail() => StatusCode(503);
                IActionResult Missing() => StatusCode(404);
                ProblemDetails Problem() => new ProblemDetails { Status = 500 };
            }
            """);

        Assert.Equal(["HR0007", "HR0007"], diagnostics.Ids());
        Assert.Contains(diagnostics, diagnostic => diagnostic.GetMessage().StartsWith("Status 503 is a server error"));
    }

    [Fact]
    public void HR0008_HttpContextAccessorInService()
    {
        // An accessor taken through a primary constructor is enough to report the class by name.
        var diagnostic = Assert.Single(Analyze.Code("""
            using Microsoft.AspNetCore.Http;
            class Mailer(IHttpContextAccessor accessor) { object? User => accessor.HttpContext; }
            """));

        Assert.Equal("'Mailer' injects IHttpContextAccessor; let the controller or endpoint pass the user's values as parameters", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0009_ValueOnLocalizedString()
    {
        var diagnostic = Assert.Single(Analyze.Code("""
            using Microsoft.Extensions.Localization;
            class Page(IStringLocalizer text) { string Title => text["Title"].Value; }
            """));

        Assert.Equal("HR0009", diagnostic.Id);
    }

    [Fact]
    public void HR0010_DtoNames()
    {
        // With App.Models listed, UpdateOrderRequest and the View-prefixed class pass. The bare
        // Update name, the Dto suffix and a property starting with Formatted are reported. Ordinal
        // sorting puts the messages in F, O, U order.
        var diagnostics = Analyze.Code("""
            namespace App.Models;
            class UpdateOrder { }
            class UpdateOrderRequest { }
            class OrderDto { }
            class ViewOrder { public string FormattedTotal => "1"; }
            """, "house_rules.dto_namespaces = App.Models");

        Assert.Equal(
            ["'FormattedTotal' puts Formatted first; name it TotalFormatted",
             "'OrderDto' ends in Dto; responses are View*, requests *Request, forms *Form",
             "'UpdateOrder' is a Update model; name it *Request, or *Form when it carries validation"],
            diagnostics.Messages());
    }

    [Fact]
    public void HR0011_AdHocNumberFormat()
    {
        // N2 in an interpolation and "C" in ToString are reported, while the date format yyyy is
        // not.
        var diagnostics = Analyze.Code("""
            class Invoice
            {
                string Total(decimal total) => $"{total:N2}";
                string Price(decimal price) => price.ToString("C");
                string Year(System.DateTime date) => $"{date:yyyy}";
            }
            """);

        Assert.Equal(["HR0011", "HR0011"], diagnostics.Ids());
    }

    [Fact]
    public void HR0012_ErrorCodeUsedTwice()
    {
        var diagnostics = Analyze.Code("""
            static class Errors { public static string ToCodedError(this int code, string message) => message; }
            class Orders
            {
                string Missing() => 12.ToCodedError("missing");
                string Closed() => 12.ToCodedError("closed");
                string Late() => 13.ToCodedError("late");
            }
            """);

        Assert.Equal(["Error code 12 is also used at App.cs:4; give each failure its own code", "Error code 12 is also used at App.cs:5; give each failure its own code"],
            diagnostics.Messages());
    }

    [Fact]
    public void HR0013_FailureWithoutCode()
    {
        var diagnostic = Assert.Single(Analyze.Code("""
            static class Errors { public static string ToCodedError(this int code, string message) => message; }
            class Form
            {
                void Invalidate(string message) { }
                void Check() { Invalidate("Name is missing"); Invalidate(7.ToCodedError("Name is taken")); }
            }
            """, "house_rules.coded_errors = true"));

        Assert.Equal("HR0013", diagnostic.Id);
        Assert.Equal(5, diagnostic.Location.GetLineSpan().StartLinePosition.Line + 1);
    }

    [Fact]
    public void HR0101_InjectDirective()
    {
        // The message quotes the whole directive it asks to replace.
        var diagnostic = Assert.Single(Analyze.Markup("Page.razor", "@inject IMailer Mailer\n<p>Hi</p>\n"));

        Assert.Equal("Replace '@inject IMailer Mailer' with an [Inject] property in the @code block", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0102_MarkupCodeBlock()
    {
        var diagnostic = Assert.Single(Analyze.Markup("Page.razor", "<p>Hi</p>\n@{ var name = \"x\"; }\n@code { void M() { } }\n"));

        Assert.Equal("HR0102", diagnostic.Id);
        Assert.Equal(1, diagnostic.Location.GetLineSpan().StartLinePosition.Line);
    }

    [Fact]
    public void HR0103_InputWithoutAutocomplete()
    {
        // The text input and MudTextField are reported; the checkbox and InputText with
        // autocomplete="off" pass. '<M' sorts before '<i' ordinally, hence the message order.
        var diagnostics = Analyze.Markup("Page.razor", """
            <input type="text" />
            <input type="checkbox" />
            <InputText @bind-Value="Name" autocomplete="off" />
            <MudTextField @bind-Value="Name" />
            """);

        Assert.Equal(["<MudTextField> needs an autocomplete attribute: off, new-password or one-time-code",
            "<input> needs an autocomplete attribute: off, new-password or one-time-code"],
            diagnostics.Messages());
    }

    [Fact]
    public void HR0104_DisabledOnConnectivity()
    {
        // The same rule covers a markup attribute bound to IsOffline and a code member returning
        // it; IsDefaultDisabled itself is not reported.
        var markup = Analyze.Markup("Page.razor", "<button disabled=\"@IsOffline\">Save</button>\n");
        var code = Analyze.Code("""
            using Microsoft.AspNetCore.Components;
            class Page : ComponentBase { bool IsOffline { get; set; } bool IsSaveDisabled => IsOffline; bool IsDefaultDisabled => IsOffline; }
            """);

        Assert.Equal("Bind 'disabled' to IsDefaultDisabled instead of IsOffline", Assert.Single(markup).GetMessage());
        Assert.Equal("Bind 'IsSaveDisabled' to IsDefaultDisabled instead of IsOffline", Assert.Single(code).GetMessage());
    }

    [Fact]
    public void HR0104_DisabledMemberIsReportedWithATailwindPrefixSet()
    {
        // Setting tailwind_prefix must leave this report unchanged.
        var diagnostic = Assert.Single(Analyze.Code("""
            using Microsoft.AspNetCore.Components;
            class Page : ComponentBase { bool IsOffline { get; set; } bool IsSubmitDisabled => IsOffline; }
            """, "house_rules.tailwind_prefix = tw"));

        Assert.Equal("Bind 'IsSubmitDisabled' to IsDefaultDisabled instead of IsOffline", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0105_PasswordWithAutocompleteOff()
    {
        // A password input with autocomplete="off" gives one report under its own id.
        var diagnostic = Assert.Single(Analyze.Markup("Login.razor", "<input type=\"password\" autocomplete=\"off\" />\n"));

        Assert.Equal("HR0105", diagnostic.Id);
    }

    [Fact]
    public void HR0106_ErrorsJoinedWithLineSeparator()
    {
        // Both fields receive the same joined string, but only the join into errorText is
        // reported.
        var diagnostic = Assert.Single(Analyze.Code("""
            using Microsoft.AspNetCore.Components;
            class Page : ComponentBase
            {
                string? errorText;
                string? names;
                void Show(string[] errors) { errorText = string.Join("<br/>", errors); names = string.Join("<br/>", errors); }
            }
            """));

        Assert.Equal("Do not join errors into 'errorText'; pass the list to the error viewer's AdditionalErrors", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0107_HiddenByCondition()
    {
        // A conditional class, a conditional style and a bound hidden attribute are each reported;
        // the static class="hidden" is not. Messages are cut before " the", so only their leading
        // part is compared.
        var diagnostics = Analyze.Markup("Page.razor", """
            <div class="@(Busy ? "hidden" : "")">a</div>
            <div style="@(Busy ? "display:none" : "")">b</div>
            <div hidden="@Busy">c</div>
            <div class="hidden">d</div>
            """);

        Assert.Equal(["'display:none' hides", "'hidden' hides", "'hidden' hides"],
            diagnostics.Messages().Select(message => message[..message.IndexOf(" the")]));
    }

    [Fact]
    public void HR0108_AutocompleteWithoutPopoverClass()
    {
        // With striped configured, the component without PopoverClass is reported and the one
        // carrying it passes.
        var diagnostic = Assert.Single(Analyze.Markup("Search.razor", """
            <MudAutocomplete T="string" />
            <MudAutocomplete T="string" PopoverClass="striped" />
            """, "house_rules.autocomplete_popover_class = striped"));

        Assert.Equal("<MudAutocomplete> needs PopoverClass=\"striped\" so its suggestions alternate like every other list", diagnostic.GetMessage());
    }

    [Fact]
    public void HR0201_ImportantWrittenAsPrefix()
    {
        // One setting serves .razor, .cshtml and C# constant text alike.
        const string settings = "house_rules.tailwind_prefix = tw";
        var razor = Analyze.Markup("Page.razor", "<div class=\"!tw:flex tw:p-2!\">a</div>\n", settings);
        var cshtml = Analyze.Markup("Index.cshtml", "<div class=\"tw:md:!p-2\">a</div>\n", settings);
        var code = Analyze.Code("class Css { const string Row = \"tw:grid !tw:gap-2\"; }", settings);

        // '!tw:flex' has its leading '!' removed and '!' appended, giving 'tw:flex!'; 'tw:p-2!'
        // already ends in '!' and is not reported.
        Assert.Equal("'!tw:flex' writes important as a prefix; Tailwind v4 takes it as a suffix: 'tw:flex!'", Assert.Single(razor).GetMessage());
        // Here ':!' sits at index 5, so the '!' at index 6 is removed: 'tw:md:!p-2' becomes
        // 'tw:md:p-2' and then 'tw:md:p-2!'.
        Assert.Equal("'tw:md:!p-2' writes important as a prefix; Tailwind v4 takes it as a suffix: 'tw:md:p-2!'", Assert.Single(cshtml).GetMessage());
        Assert.Equal("'!tw:gap-2' writes important as a prefix; Tailwind v4 takes it as a suffix: 'tw:gap-2!'", Assert.Single(code).GetMessage());
    }
}
