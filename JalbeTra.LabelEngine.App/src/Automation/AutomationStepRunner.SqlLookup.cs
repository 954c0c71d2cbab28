using System.Data;
using System.Globalization;
using JalbeTra.LabelEngine.Core;
using Microsoft.Data.SqlClient;

namespace JalbeTra.LabelEngine.App.Automation
{
    public sealed partial class AutomationStepRunner
    {
        /// <summary>
        /// Runs the step's Query once per row against the named SQL connection and copies the Map
        /// columns of the first returned row into that row's fields. Parameters are bound as
        /// values, never spliced into the SQL text.
        /// </summary>
        private async Task RunSqlLookupAsync(
            AutomationStepDefinition step,
            IReadOnlyList<LabelRow> rows,
            CancellationToken ct)
        {
            var connectionString = ResolveSqlConnectionString(GetRequiredSetting(step, "ConnectionStringName"));
            var query = GetRequiredSetting(step, "Query");
            var commandTimeout = ResolveCommandTimeout(step);

            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();

                await using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync(ct);

                await using var command = new SqlCommand(query, connection) { CommandTimeout = commandTimeout };
                foreach (var kvp in step.Parameters)
                {
                    command.Parameters.AddWithValue(
                        NormalizeSqlParameterName(kvp.Key),
                        AutomationTokenResolver.Resolve(kvp.Value, row));
                }

                await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, ct);

                // No row fails the job only for a Required step; otherwise the row keeps its values.
                if (!await reader.ReadAsync(ct))
                {
                    if (IsRequired(step))
                    {
                        throw new InvalidOperationException(
                            $"SqlLookup step '{step.Name ?? step.Type}' returned no row.");
                    }

                    continue;
                }

                foreach (var kvp in step.Map)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                        continue;

                    var ordinal = TryGetOrdinal(reader, kvp.Value);

                    // As with the HTTP map, a missing column or a NULL counts as not found: it
                    // fails a Required step, and otherwise the field keeps its earlier value.
                    if (ordinal < 0 || reader.IsDBNull(ordinal))
                    {
                        if (IsRequired(step))
                        {
                            throw new InvalidOperationException(
                                $"SqlLookup step '{step.Name ?? step.Type}' could not find a value in column '{kvp.Value}'.");
                        }

                        continue;
                    }

                    row.Fields[kvp.Key] = Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "";
                }
            }
        }
    }
}
