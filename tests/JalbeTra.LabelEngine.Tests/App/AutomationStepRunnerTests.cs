/*
 * Exercises AutomationStepRunner's pre-print steps on in-memory rows: field edits, an HTTP GET
 * mapped from JSON, and a SQL lookup that names an unknown connection. Run builds a fresh runner
 * with empty ConnectionSettings and wraps the rows in an AutomationContext. The steps change the
 * same LabelRow objects the test still holds, so results are read straight from them.
 */
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace JalbeTra.LabelEngine.Tests.App;

public sealed class AutomationStepRunnerTests
{
    private static LabelRow Row(string part, string color) =>
        new() { Fields = new(StringComparer.OrdinalIgnoreCase) { ["Part"] = part, ["Color"] = color } };

    private static AutomationStepDefinition Step(string type, params (string Key, string Value)[] settings)
    {
        var step = new AutomationStepDefinition { Type = type };
        foreach (var (key, value) in settings) step.Settings[key] = value;
        return step;
    }

    private static Task Run(AutomationStepDefinition step, params LabelRow[] rows) =>
        new AutomationStepRunner(new ConnectionSettings())
            .RunPrePrintStepAsync(step, new AutomationContext { Job = new WatchFolderJob(), SourceRows = rows.ToList() });

    [Fact]
    public async Task FieldStepsChangeTheRowsAsConfigured()
    {
        var match = Row("ab-1", "Red");
        var other = Row("zz-9", "Blue");

        await Run(Step("SetField", ("Field", "Code"), ("Value", "{Part}/{Color}")), match, other);
        await Run(Step("UppercaseField", ("Field", "Code")), match, other);
        // The regex runs after the uppercase step, so ^AB- matches AB-1/RED even though the part
        // was lower-case. MatchValue tokens resolve against the row, giving "ab Red" for the match
        // and "other" for zz-9.
        await Run(Step("RegexMatch", ("Field", "Code"), ("Pattern", "^AB-"), ("TargetField", "Kind"),
            ("MatchValue", "ab {Color}"), ("NoMatchValue", "other")), match, other);

        Assert.Equal("AB-1/RED", match.Get("Code"));
        Assert.Equal("ab Red", match.Get("Kind"));
        Assert.Equal("ZZ-9/BLUE", other.Get("Code"));
        Assert.Equal("other", other.Get("Kind"));
    }

    [Fact]
    public async Task HttpGetMapsTheJsonResponseIntoTheRow()
    {
        // The route echoes its id and returns an object nested under data plus an array under
        // value. That lets the map cover a $-rooted path, a dotted path, an absent path and an
        // array index.
        var (app, url) = await LocalServer.StartAsync(a => a.MapGet("/parts/{id}", (string id) =>
            Results.Json(new { data = new { id, desc = "Widget", qty = 5 }, value = new[] { new { Bin = "A1" }, new { Bin = "B2" } } })));
        await using var _ = app;
        var row = Row("AB-1", "Red");
        var step = Step("HttpGet", ("Url", url + "/parts/{Part}"));
        step.Map["Id"] = "$.data.id";
        step.Map["Qty"] = "data.qty";
        step.Map["Color"] = "data.missing";
        // value[1] is zero-based and selects B2. The lower-case bin still finds the Bin property,
        // as the assert below shows.
        step.Map["Bin"] = "value[1].bin";

        await Run(step, row);

        Assert.Equal("AB-1", row.Get("Id"));
        // The number 5 arrives as the text "5", because row fields hold strings.
        Assert.Equal("5", row.Get("Qty"));
        Assert.Equal("B2", row.Get("Bin"));
        // A path the response lacks leaves the field as it was on a step that is not Required.
        Assert.Equal("Red", row.Get("Color"));
    }

    [Fact]
    public async Task SqlLookupWithUnknownConnectionFails()
    {
        // The runner's ConnectionSettings is empty, so Erp cannot resolve and the step fails while
        // resolving the connection string.
        var step = Step("SqlLookup", ("ConnectionStringName", "Erp"), ("Query", "select 1"));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(step, Row("AB-1", "Red")));
        Assert.Equal("SQL connection 'Erp' was not found in connections.json.", ex.Message);
    }
}
