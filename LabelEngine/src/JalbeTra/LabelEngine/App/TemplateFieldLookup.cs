using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Loads the field chip set (CSV headers + data fields + custom fields) of a label template, plus the
/// variables mapped by automation jobs, as <see cref="DesignerSidebarChip"/>s for the designer sidebar.
/// Reads the template JSON directly.
/// </summary>
public static class TemplateFieldLookup
{
	/// <summary>
	/// Loads CSV headers, data fields, and custom fields from the template JSON at <paramref name="templatePath"/>.
	/// Returns an empty list if the path is blank, the file doesn't exist, or the JSON can't be read/parsed.
	/// </summary>
	public static List<DesignerSidebarChip> LoadFieldsForTemplate(string templatePath)
	{
		var chips = new List<DesignerSidebarChip>();
		if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
		{
			return chips;
		}

		LabelTemplateDocument document;
		try
		{
			var json = File.ReadAllText(templatePath);
			document = JsonSerializer.Deserialize<LabelTemplateDocument>(json, new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			});
		}
		catch
		{
			return chips;
		}

		if (document == null)
		{
			return chips;
		}

		// Assumes CsvHeaders, DataFields and CustomFields are non-null after deserialization; a
		// null list would throw here, outside the try block.
		foreach (var header in document.CsvHeaders)
		{
			if (string.IsNullOrWhiteSpace(header))
			{
				continue;
			}

			// The sample value wraps the header in brackets as a placeholder; for example, header
			// Sku becomes "[Sku]".
			AddIfMissing(chips, new DesignerSidebarChip
			{
				ChipType = DesignerSidebarChipType.CsvField,
				Source = DesignerSidebarChipSource.CsvHeader,
				DisplayName = header,
				Key = header,
				SampleValue = $"[{header}]",
				SourceDetail = "CSV Header"
			});
		}

		foreach (var field in document.DataFields)
		{
			if (string.IsNullOrWhiteSpace(field.Key))
			{
				continue;
			}

			AddIfMissing(chips, new DesignerSidebarChip
			{
				ChipType = DesignerSidebarChipType.DataField,
				Source = DesignerSidebarChipSource.UserDataField,
				DisplayName = string.IsNullOrWhiteSpace(field.DisplayName) ? field.Key : field.DisplayName,
				Key = field.Key,
				SampleValue = field.SampleValue ?? $"[{field.Key}]",
				SourceDetail = "User data field"
			});
		}

		foreach (var customField in document.CustomFields)
		{
			// Custom fields skip the blank check, and they are keyed by Id rather than Name, so
			// two fields with the same name still produce two chips.
			AddIfMissing(chips, new DesignerSidebarChip
			{
				ChipType = DesignerSidebarChipType.CustomField,
				Source = DesignerSidebarChipSource.CustomField,
				DisplayName = customField.Name,
				Key = customField.Id,
				CustomField = customField,
				SampleValue = customField.Name,
				SourceDetail = customField.FieldType.ToString()
			});
		}

		return chips;
	}

	/// <summary>
	/// Loads the distinct variable-map <b>keys</b> currently configured across <b>all</b> pre-print and
	/// post-print steps of every watch job - i.e. every variable a service worker job might map onto this
	/// template at runtime - as token chips. Keys are distinct and case-insensitive;
	/// <see cref="DesignerSidebarChip.SourceDetail"/> names the job/step that last declared a key so a user
	/// can tell where it came from.
	/// </summary>
	public static List<DesignerSidebarChip> LoadAutomationMappedFields(AutomationSettings settings)
	{
		// Keyed case-insensitively, so "Lot" and "lot" merge. The first spelling stays as the key,
		// while a later occurrence overwrites the source detail.
		var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var job in settings.WatchJobs)
		{
			foreach (var step in job.PrePrintSteps.Concat(job.PostPrintSteps))
			{
				foreach (var variableName in step.Map.Keys)
				{
					if (string.IsNullOrWhiteSpace(variableName))
					{
						continue;
					}

					var trimmed = variableName.Trim();
					// Falls back to the step type when a step has no name.
					seen[trimmed] = $"Automation map: {job.Name} / {step.Name ?? step.Type}";
				}
			}
		}

		return seen.Select(pair => new DesignerSidebarChip
		{
			ChipType = DesignerSidebarChipType.DataField,
			Source = DesignerSidebarChipSource.AutomationMappedField,
			DisplayName = pair.Key,
			Key = pair.Key,
			SampleValue = $"[{pair.Key}]",
			SourceDetail = pair.Value
		}).ToList();
	}

	/// <summary>
	/// Template fields followed by the deduplicated union of every variable map key configured anywhere in the
	/// automation settings - what a watch job does (or could) feed into this template - so a sidebar can offer
	/// both without needing to know which individual template each job targets.
	/// </summary>
	public static List<DesignerSidebarChip> LoadFieldsForJob(string templatePath, AutomationSettings settings)
	{
		var chips = LoadFieldsForTemplate(templatePath);
		foreach (var mapped in LoadAutomationMappedFields(settings))
		{
			// Deduplication matches on type and key together, so a mapped variable whose key
			// equals a CSV header (a different chip type) is still added, while one matching a
			// data field (also DataField) is dropped.
			AddIfMissing(chips, mapped);
		}

		return chips;
	}

	private static void AddIfMissing(List<DesignerSidebarChip> chips, DesignerSidebarChip chip)
	{
		// De-dupes by chip type and key, case-insensitive.
		if (chips.Any(existing =>
			    existing.ChipType == chip.ChipType &&
			    string.Equals(existing.Key, chip.Key, StringComparison.OrdinalIgnoreCase)))
		{
			return;
		}

		chips.Add(chip);
	}
}
