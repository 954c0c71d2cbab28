namespace JalbeTra.LabelEngine.Core;

/// <summary>
/// Root automation settings; the dictionaries and lists start empty so deserialized settings never
/// leave them null.
/// </summary>
public sealed class AutomationSettings
{
    public bool Enabled { get; set; }
    public List<WatchFolderJob> WatchJobs { get; set; } = new();
    public ApiListenerSettings ApiListener { get; set; } = new();
    public RelaySettings Relay { get; set; } = new();
}

public sealed class RelaySettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Seconds between relay polls.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 5;
}

public sealed class ApiListenerSettings
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Legacy prefix setting. When BindMode is LocalOnly or Lan, LabelEngine derives
    /// the Kestrel listen prefix from the port in this URL. PublicAdvanced mode uses
    /// PublicUrl directly.
    /// </summary>
    public string Url { get; set; } = "http://localhost:5055";

    /// <summary>
    /// Default LocalOnly protects daily use. Switch to Lan only for trusted internal
    /// hardware such as a PLC/print server while API key + IP allow-list are enabled.
    /// </summary>
    public ApiListenerBindMode BindMode { get; set; } = ApiListenerBindMode.LocalOnly;

    /// <summary>Required in PublicAdvanced mode; ignored otherwise. Include https:// or http://.</summary>
    public string? PublicUrl { get; set; }

    /// <summary>Trust X-Forwarded-* only for readiness/diagnostics; it never opens remote print access.</summary>
    public bool RequireForwardedHttps { get; set; }

    /// <summary>The engine stores this shared secret locally and accepts it as X-LabelEngine-Api-Key.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(SecretStringConverter))]
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// ApiKey is written through SecretStringConverter, so it is saved as "enc:v1:..." once a
    /// protector is registered and read back as plaintext.
    /// </summary>
    public bool RequireApiKey { get; set; } = true;
    /// <summary>
    /// Body size limit in kilobytes; 256 means 262,144 bytes.
    /// </summary>
    public int MaxRequestBodyKb { get; set; } = 256;
    /// <summary>
    /// An empty list here adds no address entries.
    /// </summary>
    public List<string> AllowedIpAddresses { get; set; } = new();
}

public enum ApiListenerBindMode
{
    LocalOnly = 0,
    Lan = 1,
    PublicAdvanced = 2
}

public sealed class ImageOutputSettings
{
    public ImageExportFormat Format { get; set; } = ImageExportFormat.Png;
    public string OutputFolder { get; set; } = "";
    /// <summary>
    /// Dots per inch for image export; a 2 x 1 inch label at 300 DPI gives 600 x 300 pixels.
    /// </summary>
    public double Dpi { get; set; } = 300;
    /// <summary>
    /// JPEG quality on the usual 0 to 100 scale; used only when Format is Jpeg.
    /// </summary>
    public int JpegQuality { get; set; } = 90;
    public string FileNameTemplate { get; set; } = "";
}

public sealed class WatchFolderJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Watch Job";
    public bool Enabled { get; set; } = true;
    public string WatchFolder { get; set; } = "";
    /// <summary>
    /// Windows-style wildcard pattern; the default takes only .csv files.
    /// </summary>
    public string FilePattern { get; set; } = "*.csv";
    public string TemplatePath { get; set; } = "";
    public string? DefaultPrinterName { get; set; }
    public bool DryRun { get; set; }
    public string ProcessedFolder { get; set; } = "";
    public string ErrorFolder { get; set; } = "";
    public bool DeleteAfterPrint { get; set; }
    /// <summary>
    /// Image mode uses the ImageOutput settings instead of a printer.
    /// </summary>
    public WatchJobOutputMode OutputMode { get; set; } = WatchJobOutputMode.Printer;
    public ImageOutputSettings ImageOutput { get; set; } = new();
    public List<AutomationStepDefinition> PrePrintSteps { get; set; } = new();
    public List<AutomationStepDefinition> PostPrintSteps { get; set; } = new();

    /// <summary>When enqueuing to a remote engine instead of printing locally.</summary>
    public Guid? RelayEndpointId { get; set; }
}

public enum WatchJobOutputMode
{
    Printer = 0,
    Image = 1
}

public enum ImageExportFormat
{
    Png = 0,
    Jpeg = 1
}

/// <summary>
/// One configurable pre- or post-print step; Type names the step kind and the dictionaries carry
/// its options.
/// </summary>
public sealed class AutomationStepDefinition
{
    public string Type { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>
    /// Every dictionary matches keys case-insensitively, so "Url" and "url" refer to the same
    /// entry.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Map { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Header values may hold credentials and are encrypted per value on save; the header names
    /// stay readable.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(SecretDictionaryConverter))]
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Body { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<AutomationRuleDefinition> Rules { get; set; } = new();

    /// <summary>
    /// Used only for display, so it is left out of the saved JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(Name)
        ? Type
        : $"{Name} ({Type})";
}

public sealed class AutomationRuleDefinition
{
    public string Field { get; set; } = "";
    /// <summary>
    /// Operator is free text; the default is "Equals".
    /// </summary>
    public string Operator { get; set; } = "Equals";
    public string Value { get; set; } = "";
    public string SetField { get; set; } = "";
    public string SetValue { get; set; } = "";
}
