/*
 * Serializable settings for data sources: which CSV columns supply copies, printer, label name and
 * output file name, plus two kinds of named connections whose secret fields go through
 * SecretStringConverter when serialized.
 */
using JalbeTra.LabelEngine.Core;
using System.Text.Json.Serialization;

namespace JalbeTra.LabelEngine.App;

public sealed class CsvRoleMappings
{
    public string? CopiesColumn { get; set; }
    public string? PrinterColumn { get; set; }
    public string? LabelNameColumn { get; set; }
    public string? OutputFileNameColumn { get; set; }
}

public sealed class ConnectionSettings
{
    public List<SqlConnectionDefinition> SqlConnections { get; set; } = [];
    public List<EpicorConnectionDefinition> EpicorConnections { get; set; } = [];
}

public sealed class SqlConnectionDefinition
{
    public string Name { get; set; } = "";
    [JsonConverter(typeof(SecretStringConverter))]
    public string ConnectionString { get; set; } = "";
}

public sealed class EpicorConnectionDefinition
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string ServiceAccount { get; set; } = "";
    [JsonConverter(typeof(SecretStringConverter))]
    public string ServiceAccountPassword { get; set; } = "";
    [JsonConverter(typeof(SecretStringConverter))]
    public string ApiKey { get; set; } = "";
    /// <summary>
    /// Both URLs come from Host with surrounding whitespace and slashes removed, and are excluded
    /// from JSON so they are rebuilt from Host and CompanyId instead of stored.
    /// </summary>
    [JsonIgnore]
    public string TokenUrl => $"https://{Host.Trim().Trim('/')}/server/TokenResource.svc";
    [JsonIgnore]
    public string BaseApiUrl => $"https://{Host.Trim().Trim('/')}/server/api/v2/odata/{CompanyId.Trim()}/";
}
