/*
 * Runs one configured automation step at a time against a print job's label rows, choosing the
 * action from the step's Type string. Pre-print steps change fields on the source rows in place,
 * either directly (uppercasing, setting values, regex flags, printer choice) or by calling SQL and
 * HTTP endpoints whose responses are mapped back into row fields. Post-print steps either log the
 * rows or send HTTP requests for the source rows or the physical rows. Steps read their parameters
 * from Settings through GetRequiredSetting and GetOptionalSetting, and AutomationTokenResolver
 * expands templates separately for each row. All HTTP steps share one static client and the same
 * rules for success, Required and response mapping.
 */
using JalbeTra.LabelEngine.Core;

using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Data;

namespace JalbeTra.LabelEngine.App.Automation
{
    public sealed partial class AutomationStepRunner
    {
        /// <summary>
        /// Holds the named SQL and API connection lists; a step's connection name is looked up
        /// here, ignoring case.
        /// </summary>
        private readonly ConnectionSettings _connectionSettings;
        /// <summary>
        /// One client is shared by every runner instance and every HTTP step. A request that runs
        /// past 30 seconds is cancelled by the client and surfaces as an exception that ends the
        /// step.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
        public AutomationStepRunner(ConnectionSettings connectionSettings)
        {
            _connectionSettings = connectionSettings;
        }

        /// <summary>
        /// Type is matched exactly and case-sensitively. Pre-print steps only ever receive
        /// SourceRows and change them in place, and an unrecognised type throws rather than being
        /// ignored.
        /// </summary>
        public async Task RunPrePrintStepAsync(AutomationStepDefinition step, AutomationContext context, CancellationToken ct = default)
        {
            switch (step.Type)
            {
                case "UppercaseField":
                    RunUppercaseField(step, context.SourceRows);
                    break;

                case "SetField":
                    RunSetField(step, context.SourceRows, overwrite: true);
                    break;

                case "SetFieldIfEmpty":
                    RunSetField(step, context.SourceRows, overwrite: false);
                    break;
                
                case "RegexMatch":
                    RunRegexMatch(step, context.SourceRows);
                    break;

                case "ChoosePrinter":
                    RunChoosePrinter(step, context.SourceRows, context.Job);
                    break;

                case "SqlLookup":
                    await RunSqlLookupAsync(step, context.SourceRows, ct);
                    break;

                case "HttpGet":
                    await RunHttpGetAsync(step, context.SourceRows, ct);
                    break;

                case "HttpPost":
                    await RunHttpPostAsync(step, context.SourceRows, ct);
                    break;

                case "EpicorRequest":
                    await RunEpicorRequestAsync(step, context.SourceRows, ct);
                    break;
                default:
                    throw new InvalidOperationException($"Unknown pre-print automation step type: {step.Type}");
            }
        }

        /// <summary>
        /// Only LogRows, HttpPost and EpicorRequest are valid after printing; the two request types
        /// send one request per row of the set chosen by the step's Mode setting.
        /// </summary>
        public async Task RunPostPrintStepAsync(AutomationStepDefinition step, AutomationContext context, CancellationToken ct = default)
        {
            switch (step.Type)
            {
                case "LogRows":
                    RunLogRows(step, context);
                    break;

                case "HttpPost":
                    await RunHttpPostAsync(step, ResolvePostStepRows(step, context), ct);
                    break;

                case "EpicorRequest":
                    await RunEpicorRequestAsync(
                        step,
                        ResolvePostStepRows(step, context),
                        ct);
                    break;

                default:
                    throw new InvalidOperationException($"Unknown post-print automation step type: {step.Type}");
            }
        }

        private async Task RunHttpGetAsync(
            AutomationStepDefinition step,
            IReadOnlyList<LabelRow> rows,
            CancellationToken ct)
        {
            // Url is checked before the loop, so a missing Url throws even when there are no rows.
            var urlTemplate = GetRequiredSetting(step, "Url");

            foreach (var row in rows)
            {
                // Cancellation is checked between rows, and rows already handled keep their mapped
                // fields.
                ct.ThrowIfCancellationRequested();

                var url = AutomationTokenResolver.Resolve(urlTemplate, row);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                AddHeaders(request, step, row);

                using var response = await HttpClient.SendAsync(request, ct);
                var responseText = await response.Content.ReadAsStringAsync(ct);
                // For a failed status on a step that is not Required, this returns quietly. The
                // status check below then skips mapping for that row, and processing goes on with
                // the next row.
                EnsureHttpSuccessOrSkip(step, response, responseText, url);

                if (response.IsSuccessStatusCode && step.Map.Count > 0)
                {
                    ApplyHttpResponseMap(step, row, responseText);
                }
            }
        }

        private async Task RunHttpPostAsync(
            AutomationStepDefinition step,
            IReadOnlyList<LabelRow> rows,
            CancellationToken ct)
        {
            var urlTemplate = GetRequiredSetting(step, "Url");

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();

                var url = AutomationTokenResolver.Resolve(urlTemplate, row);

                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                AddHeaders(request, step, row);

                // Body keys are case-insensitive, so two Body entries that differ only by case
                // collapse to the last one. Every value is sent as a resolved string, which is
                // empty when its tokens name missing fields.
                var body = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                foreach (var kvp in step.Body)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key))
                        continue;

                    body[kvp.Key] = AutomationTokenResolver.Resolve(kvp.Value, row);
                }

                // The dictionary is serialised as a flat JSON object. For example, Body {PartNum:
                // '{Part}'} with Part=A1 sends {'PartNum':'A1'}.
                request.Content = JsonContent.Create(body);

                using var response = await HttpClient.SendAsync(request, ct);
                var responseText = await response.Content.ReadAsStringAsync(ct);
                EnsureHttpSuccessOrSkip(step, response, responseText, url);

                if (response.IsSuccessStatusCode && step.Map.Count > 0)
                {
                    ApplyHttpResponseMap(step, row, responseText);
                }
            }
        }

        private async Task RunEpicorRequestAsync(
            AutomationStepDefinition step,
            IReadOnlyList<LabelRow> rows,
            CancellationToken ct)
        {
            var connectionName = GetRequiredSetting(step, "Connection");
            // Leading slashes are removed because the resource is appended to BaseApiUrl by plain
            // concatenation: base 'B/api/' with resource '/Parts' gives 'B/api/Parts'.
            var resourceTemplate = GetRequiredSetting(step, "Resource").TrimStart('/');
            var methodSetting = GetOptionalSetting(step, "Method");
            // Any Method other than POST (in any case), including a missing one, sends a GET with
            // no body.
            var isPost = string.Equals(methodSetting, "POST", StringComparison.OrdinalIgnoreCase);

            // The connection is resolved once per step, so an unknown connection name throws
            // before any row is sent.
            var connection = ResolveEpicorConnection(connectionName);

            var method = isPost ? HttpMethod.Post : HttpMethod.Get;

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();

                var resource = AutomationTokenResolver.Resolve(resourceTemplate, row);
                var url = connection.BaseApiUrl + resource;

                using var request = new HttpRequestMessage(method, url);

                // A token is requested for every row before that row's Authorization header is
                // built.
                var token = await EpicorAuthService.GetTokenAsync(connection, ct);

                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                request.Headers.TryAddWithoutValidation("X-API-Key", connection.ApiKey);

                AddHeaders(request, step, row);

                if (isPost)
                {
                    var body = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                    foreach (var kvp in step.Body)
                    {
                        if (string.IsNullOrWhiteSpace(kvp.Key))
                            continue;

                        body[kvp.Key] = AutomationTokenResolver.Resolve(kvp.Value, row);
                    }

                    request.Content = JsonContent.Create(body);
                }

                using var response = await HttpClient.SendAsync(request, ct);
                var responseText = await response.Content.ReadAsStringAsync(ct);

                EnsureHttpSuccessOrSkip(step, response, responseText, url);

                if (response.IsSuccessStatusCode && step.Map.Count > 0)
                {
                    ApplyHttpResponseMap(step, row, responseText);
                }
            }
        }

        private EpicorConnectionDefinition ResolveEpicorConnection(string connectionName)
        {
            // The first connection whose name matches, ignoring case, is used when several share a
            // name.
            var connection = _connectionSettings.EpicorConnections.FirstOrDefault(x =>
                string.Equals(x.Name, connectionName, StringComparison.OrdinalIgnoreCase));

            if (connection == null)
            {
                throw new InvalidOperationException(
                    $"Epicor connection '{connectionName}' was not found in connections.json.");
            }

            return connection;
        }

        private static IReadOnlyList<LabelRow> ResolvePostStepRows(
            AutomationStepDefinition step,
            AutomationContext context)
        {
            // Mode defaults to one request per source row. Its values are matched
            // case-sensitively, so 'perphysicalrow' throws.
            var mode = GetOptionalSetting(step, "Mode") ?? "PerSourceRow";

            return mode switch
            {
                "PerSourceRow" => context.SourceRows,
                "PerPhysicalRow" => context.PhysicalRows,
                _ => throw new InvalidOperationException(
                    $"Unsupported HttpRequestt Mode for post-print step: {mode}")
            };
        }

        private static void AddHeaders(
            HttpRequestMessage request,
            AutomationStepDefinition step,
            LabelRow row)
        {
            // Headers with a blank key, or with a value that resolves to blank, are skipped. So a
            // header '{Token}' is left off for rows without a Token field.
            foreach (var kvp in step.Headers)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key))
                    continue;

                var value = AutomationTokenResolver.Resolve(kvp.Value, row);

                if (string.IsNullOrWhiteSpace(value))
                    continue;

                // Values that the typed header parsers would reject are still added, unchanged.
                request.Headers.TryAddWithoutValidation(kvp.Key, value);
            }
        }

        private static void ApplyHttpResponseMap(
            AutomationStepDefinition step,
            LabelRow row,
            string responseText)
        {
            // An empty or whitespace body fails only Required steps; otherwise the row's fields
            // are left untouched.
            if (string.IsNullOrWhiteSpace(responseText))
            {
                if (IsRequired(step))
                {
                    throw new InvalidOperationException(
                        $"HttpRequest step '{step.Name ?? step.Type}' return an empty response body.");
                }

                return;
            }

            // A body that is not valid JSON makes Parse throw JsonException, whether or not the
            // step is Required.
            using var doc = JsonDocument.Parse(responseText);

            foreach (var kvp in step.Map)
            {
                var fieldName = kvp.Key;
                var jsonPath = kvp.Value;

                if (string.IsNullOrWhiteSpace(fieldName))
                    continue;

                if (string.IsNullOrWhiteSpace(jsonPath))
                    continue;

                // Each Map key names the row field to write, and its value is a path for
                // TryReadJsonPath, e.g. Map {Desc: 'value[0].PartDescription'}.
                var value = TryReadJsonPath(doc.RootElement, jsonPath);

                // A JSON null also comes back as null here, so it is treated the same as a missing
                // path.
                if (value == null)
                {
                    if (IsRequired(step))
                    {
                        throw new InvalidOperationException(
                            $"HttpsRequest step '{step.Name ?? step.Type}' could not find JSON path '{jsonPath}'.");
                    }

                    continue;
                }

                // Fields found earlier in this loop are already written when a later Required path
                // throws, so a row can be left partly updated.
                row.Fields[fieldName] = value;
            }
        }

        /// <summary>
        /// Supports dotted property names, matched case-insensitively, each optionally followed by
        /// [index] into an array; "$.data.part.id" and "data.part.id" read the same value,
        /// "value[0].PartNum" reads a list response, and "$" alone returns the whole root.
        /// </summary>
        private static string? TryReadJsonPath(JsonElement root, string path)
        {
            path = path.Trim();

            // '$.' is stripped first and then a lone '$'. So '$[0].x' becomes '[0].x', whose first
            // part has an empty name and indexes the root array directly.
            if (path.StartsWith("$."))
                path = path[2..];

            if (path.StartsWith("$"))
                path = path[1..];

            if (string.IsNullOrWhiteSpace(path))
                return JsonElementToString(root);

            var current = root;

            // Empty segments are dropped, so 'a..b' reads like 'a.b'. Trace 'value[0].PartNum' on
            // {value:[{PartNum:'A1'}]}: the parts are 'value[0]' and 'PartNum'. The first part
            // moves to the array and then to its element 0, and the second returns 'A1'.
            var parts = path.Split(
                '.',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var part in parts)
            {
                var bracket = part.IndexOf('[');
                var name = bracket < 0 ? part : part[..bracket];

                if (name.Length > 0)
                {
                    // A name that meets an array or a scalar ends the lookup as not found.
                    if (current.ValueKind != JsonValueKind.Object)
                        return null;

                    if (!TryGetPropertyIgnoreCase(current, name, out var next))
                        return null;

                    current = next;
                }

                // Each [index] steps into an array; a bad or out-of-range index is not found.
                while (bracket >= 0)
                {
                    // Chained indexes such as 'rows[1][0]' are handled by this loop, each search
                    // starting after the previous closing bracket. Any text after the last ']' in
                    // a part is ignored.
                    var close = part.IndexOf(']', bracket);
                    if (close < 0
                        || !int.TryParse(part[(bracket + 1)..close], out var index)
                        || current.ValueKind != JsonValueKind.Array
                        || index < 0
                        || index >= current.GetArrayLength())
                        return null;

                    current = current[index];
                    bracket = part.IndexOf('[', close);
                }
            }

            return JsonElementToString(current);
        }

        private static bool TryGetPropertyIgnoreCase(
            JsonElement element,
            string propertyName,
            out JsonElement value)
        {
            // The scan runs in document order, so when names differ only by case, the first one in
            // the JSON wins.
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        private static string? JsonElementToString(JsonElement element)
        {
            // Numbers keep their raw JSON text, so 1.50 stays '1.50'. Objects and arrays come back
            // as raw JSON, which lets a map copy a whole sub-object into a field.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => null,
                JsonValueKind.Undefined => null,
                _ => element.GetRawText()
            };
        }

        private static void EnsureHttpSuccessOrSkip(
            AutomationStepDefinition step,
            HttpResponseMessage response,
            string responseText,
            string url)
        {
            // Only a failed status on a Required step throws, and the message carries the status,
            // the URL and the full response body.
            if (response.IsSuccessStatusCode)
                return;

            if (!IsRequired(step))
                return;

            throw new InvalidOperationException(
                $"HTTP step '{step.Name ?? step.Type}' failed.\n" +
                $"Status: {(int)response.StatusCode} {response.ReasonPhrase}\n" +
                $"Url: {url}\n" +
                $"Body: {responseText}");
        }

        private string ResolveSqlConnectionString(string connectionName)
        {
            // The first name match wins. A blank ConnectionString is reported the same way as a
            // missing connection.
            var connection = _connectionSettings.SqlConnections.FirstOrDefault(x =>
                string.Equals(x.Name, connectionName, StringComparison.OrdinalIgnoreCase));

            if (connection == null || string.IsNullOrWhiteSpace(connection.ConnectionString))
            {
                throw new InvalidOperationException(
                    $"SQL connection '{connectionName}' was not found in connections.json.");
            }

            return connection.ConnectionString;
        }

        private static string NormalizeSqlParameterName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("SQL parameter name cannot be empty.");

            name = name.Trim();
            // Spaces are trimmed and then the '@' prefix is added, so 'PartNum', ' PartNum ' and
            // '@PartNum' all become '@PartNum'.
            return name.StartsWith("@") ? name : $"@{name}";
        }

        private static int TryGetOrdinal(SqlDataReader reader, string columnName)
        {
            // Column names are compared ignoring case. A result of -1 means the reader has no such
            // column, so callers must test for it before reading.
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        private static int ResolveCommandTimeout(AutomationStepDefinition step)
        {
            var raw = GetOptionalSetting(step, "CommandTimeoutSeconds");

            // Missing, non-numeric, zero or negative values fall back to 30 seconds: '0' or 'abc'
            // give 30, while '120' gives 120.
            if (int.TryParse(raw, out var seconds) && seconds > 0)
                return seconds;

            return 30;
        }

        private static bool IsRequired(AutomationStepDefinition step)
        {
            var raw = GetOptionalSetting(step, "Required");
            // Only 'true', 'yes' or '1', in any case, make a step required. A missing or other
            // value, such as 'on', means failures are skipped.
            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase);
        }

        private static void RunUppercaseField(
            AutomationStepDefinition step,
            IEnumerable<LabelRow> rows)
        {
            var field = GetRequiredSetting(step, "Field");

            foreach (var row in rows)
            {
                // Blank values are left as they are. Other values are uppercased with the
                // invariant culture, so the result does not depend on the machine's locale.
                var value = row.Get(field);

                if (!string.IsNullOrWhiteSpace(value))
                    row.Fields[field] = value.ToUpperInvariant();
            }
        }

        private static void RunSetField(
            AutomationStepDefinition step,
            IEnumerable<LabelRow> rows,
            bool overwrite)
        {
            var field = GetRequiredSetting(step, "Field");
            // Value is required even for SetFieldIfEmpty and is resolved per row: '{Part}-{Rev}'
            // with Part=A1 and Rev=B gives 'A1-B'.
            var valueTemplate = GetRequiredSetting(step, "Value");

            foreach (var row in rows)
            {
                var current = row.Get(field);

                // With overwrite off, a whitespace-only value counts as empty and is replaced.
                if (!overwrite && !string.IsNullOrWhiteSpace(current))
                    continue;

                row.Fields[field] = AutomationTokenResolver.Resolve(valueTemplate, row);
            }
        }

        private static void RunRegexMatch(AutomationStepDefinition step, IEnumerable<LabelRow> rows)
        {
            var field = GetRequiredSetting(step, "Field");
            var pattern = GetRequiredSetting(step, "Pattern");
            var targetField = GetRequiredSetting(step, "TargetField");
            var matchValue = GetOptionalSetting(step, "MatchValue") ?? "";
            var noMatchValue = GetOptionalSetting(step, "NoMatchValue") ?? "";

            var options = IsCaseInsensitive(step)
                ? System.Text.RegularExpressions.RegexOptions.IgnoreCase
                : System.Text.RegularExpressions.RegexOptions.None;

            System.Text.RegularExpressions.Regex regex;
            try
            {
                // The pattern is built once, before the loop. A bad pattern is rethrown with the
                // step's name so the error points at the step.
                regex = new System.Text.RegularExpressions.Regex(pattern, options);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException(
                    $"RegexMatch step '{step.Name ?? step.Type}' has an invalid pattern: {ex.Message}");
            }

            foreach (var row in rows)
            {
                // A missing field is matched as '', so a pattern like '^$' marks the rows that
                // lack it.
                var value = row.Get(field) ?? "";
                var result = regex.IsMatch(value) ? matchValue : noMatchValue;

                // The target field is written on every row, match or not. Both results default to
                // '' and may hold tokens, e.g. MatchValue '{Part}' copies the row's Part.
                row.Fields[targetField] = AutomationTokenResolver.Resolve(result, row);
            }
        }

        private static bool IsCaseInsensitive(AutomationStepDefinition step)
        {
            var raw = GetOptionalSetting(step, "CaseInsensitive");
            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase);
        }

        private static void RunChoosePrinter(
            AutomationStepDefinition step,
            IEnumerable<LabelRow> rows,
            WatchFolderJob job)
        {
            // The step's DefaultPrinter takes precedence over the job's default printer.
            var defaultPrinter = GetOptionalSetting(step, "DefaultPrinter")
                                 ?? job.DefaultPrinterName;

            foreach (var row in rows)
            {
                string? selectedPrinter = defaultPrinter;

                // Rules are tried in order and the first match wins, even if its SetValue is
                // blank. When the chosen name is blank, whether from a rule or for lack of any
                // default, the row keeps whatever printer it already had.
                foreach (var rule in step.Rules)
                {
                    if (!RuleMatches(row, rule))
                        continue;

                    selectedPrinter = rule.SetValue;
                    break;
                }

                if (!string.IsNullOrWhiteSpace(selectedPrinter))
                {
                    row.PrinterName = selectedPrinter;
                    // The choice is also copied into the Printer field, so templates and later
                    // steps can read it.
                    row.Fields["Printer"] = selectedPrinter;
                }
            }
        }

        private static bool RuleMatches(LabelRow row, AutomationRuleDefinition rule)
        {
            // A missing field or a null rule Value compares as ''. So StartsWith, Contains or
            // EndsWith with no Value match every row.
            var actual = row.Get(rule.Field) ?? "";
            var expected = rule.Value ?? "";

            // Operator names are matched exactly and case-sensitively; an unknown one throws when
            // a row reaches that rule.
            return rule.Operator switch
            {
                "Equals" =>
                    string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
                "NotEquals" =>
                    !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase),
                "StartsWith" =>
                    actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase),
                "Contains" =>
                    actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
                "EndsWith" =>
                    actual.EndsWith(expected, StringComparison.OrdinalIgnoreCase),
                "IsEmpty" =>
                    string.IsNullOrWhiteSpace(actual),
                "IsNotEmpty" =>
                    !string.IsNullOrWhiteSpace(actual),
                _ =>
                    throw new InvalidOperationException($"Unknown rule operator: {rule.Operator}")
            };
        }
        private static void RunLogRows(AutomationStepDefinition step, AutomationContext context)
        {
            var folder = GetOptionalSetting(step, "Folder");

            // With no Folder setting, logs go to an AutomationLogs folder beside the application.
            // CreateDirectory does nothing when the folder already exists.
            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(AppContext.BaseDirectory, "AutomationLogs");

            Directory.CreateDirectory(folder);

            // A local-time stamp down to milliseconds separates one run's file from the next.
            // WriteAllLines replaces any existing file with the same name.
            var logPath = Path.Combine(
                folder,
                $"{context.Job.Name}_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt");

            // The header is a single list entry with embedded CRLF breaks. Physical rows are only
            // counted, while each source row gets one line such as 'Part=A1 | Qty=2'.
            var lines = new List<string>
            {
                $"Job: {context.Job.Name}\r\n" +
                $"CSV: {context.CsvPath}\r\n" +
                $"Source Rows: {context.SourceRows.Count}\r\n" +
                $"Physical Rows: {context.PhysicalRows.Count}\r\n" +
                $"Time: {DateTime.Now:O}"
            };

            foreach (var row in context.SourceRows)
            {
                lines.Add(string.Join(" | ",
                    row.Fields.Select(x => $"{x.Key}={x.Value}")));
            }

            File.WriteAllLines(logPath, lines);
        }

        private static string GetRequiredSetting(
            AutomationStepDefinition step,
            string key)
        {
            var value = GetOptionalSetting(step, key);

            // Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(
                    $"Step '{step.Type}' is missing required setting '{key}'");
            }

            return value;
        }

        private static string? GetOptionalSetting(
            AutomationStepDefinition step,
            string key)
        {
            // Returns the stored value untrimmed, or null when the key is absent.
            return step.Settings.TryGetValue(key, out var value) ? value : null;
        }
    }
}
