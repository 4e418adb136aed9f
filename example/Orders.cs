/*
 * Sample consumer code for the house rules analyzers. Some of its rules report only under
 * settings: HR0010 when house_rules.dto_namespaces covers Example.Models, HR0013 when
 * house_rules.coded_errors = true, and HR0201 when house_rules.tailwind_prefix = tw.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace Example.Models;

// Each line marked with a rule id breaks that rule once.
public class OrderDto // HR0010
{
    public string Name { get; set; } = ""; // HR0005
    public List<string> Tags { get; set; } // HR0006
}

public class MailOptions
{
    public string Host { get; set; }
}

public static class Errors
{
    /// <summary>
    /// Prefixes the code with E, so 12 and "missing" give "E12: missing".
    /// </summary>
    public static string ToCodedError(this int code, string message) => $"E{code}: {message}";
}

public class OrderService
{
    /// <summary>
    /// With the prefix tw, the leading '!' is reported and 'tw:flex!' is offered as the suffixed
    /// form.
    /// </summary>
    private const string Row = "!tw:flex"; // HR0201
    private readonly IStringLocalizer<OrderService> text;

    public OrderService(IOptions<MailOptions> mail, IHttpContextAccessor accessor, IStringLocalizer<OrderService> text) // HR0002, HR0008
    {
        this.text = text; // HR0004
    }

    public Task<int> CountAsync() => Task.FromResult(0); // HR0003

    public string Title() => text["Title"].Value; // HR0009

    public string Total(decimal total) => $"{total:N2}"; // HR0011

    /// <summary>
    /// Code 12 appears again in Closed, so each call is reported with the other call's file and
    /// line.
    /// </summary>
    public string Missing() => 12.ToCodedError("missing"); // HR0012

    public string Closed() => 12.ToCodedError("closed"); // HR0012

    public void Check()
    {
        int count; // HR0001
        count = 1;
        Invalidate("Name is missing" + count); // HR0013
    }

    private void Invalidate(string message) { }
}

public class OrdersController : ControllerBase
{
    public IActionResult Get() => StatusCode(500); // HR0007
}
