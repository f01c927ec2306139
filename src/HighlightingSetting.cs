/*
 * Describes one configurable setting of a highlighting severity, read from XML and checked before
 * use. ParseSettings reads the Setting elements under a parent element. It reports each problem
 * through the caller's callback, skips that element and returns only the settings that pass
 * IsValid. Equality and hashing use only the severity id, setting id and highlighting prefix, so
 * two settings that differ only in title, type or default count as duplicates in hash-based
 * collections.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace JetBrains.MelbeTra.Build.Tools
{
  internal sealed class HighlightingSetting
  {
    /// <summary>
    /// Init-only properties declared non-null with null!. ParseSettings sets each of them except
    /// Choices, and IsValid checks all the strings but SeverityId.
    /// </summary>
    public string SeverityId { get; init; } = null!;
    public string SettingId { get; init; } = null!;
    public string HighlightingPrefix { get; init; } = null!;
    public string TitleResourceName { get; init; } = null!;
    public string TitleResourceType { get; init; } = null!;
    public string DescriptionResourceName { get; init; } = null!;
    public string DescriptionResourceType { get; init; } = null!;
    public SettingType Type { get; init; }
    public string[]? Choices { get; init; }
    public string DefaultValue { get; init; } = null!;

    /// <summary>
    /// Checks that the required strings are filled in, then checks the default against Type.
    /// ParseSettings runs this as the last check before adding a setting.
    /// </summary>
    public bool IsValid()
    {
      // SeverityId is not checked here; ParseSettings takes it from its caller.
      if (string.IsNullOrWhiteSpace(SettingId) ||
          string.IsNullOrWhiteSpace(HighlightingPrefix) ||
          string.IsNullOrWhiteSpace(TitleResourceName) ||
          string.IsNullOrWhiteSpace(TitleResourceType) ||
          string.IsNullOrWhiteSpace(DescriptionResourceName) ||
          string.IsNullOrWhiteSpace(DescriptionResourceType) ||
          string.IsNullOrWhiteSpace(DefaultValue))
      {
        return false;
      }

      // Severity defaults must be one of the six severity names, matched case-sensitively; Bool
      // defaults must parse with bool.TryParse, so "true", "False" and " true " pass but "1"
      // fails. Any other type is invalid.
      return Type switch
      {
        SettingType.Severity => DefaultValue is
          "DO_NOT_SHOW" or
          "INFO" or
          "HINT" or
          "SUGGESTION" or
          "WARNING" or
          "ERROR",
        SettingType.Bool => bool.TryParse(DefaultValue, out _),
        _ => false
      };
    }

    /// <summary>
    /// Hands off to the private overload, so only the three identity fields decide equality.
    /// </summary>
    public override bool Equals(object? obj)
    {
      if (ReferenceEquals(this, obj)) return true;
      return obj is HighlightingSetting other && Equals(other);
    }

    private bool Equals(HighlightingSetting other)
    {
      return SeverityId == other.SeverityId && SettingId == other.SettingId &&
             HighlightingPrefix == other.HighlightingPrefix;
    }

    /// <summary>
    /// Combines the same three fields that Equals compares, so equal settings get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
      // Null-tolerant because a setting built elsewhere may leave a field unset. Multiplying by
      // the prime 397 before each XOR keeps swapped field values from hashing alike.
      return ((SeverityId != null ? SeverityId.GetHashCode() : 0) * 397 ^
              (SettingId != null ? SettingId.GetHashCode() : 0)) * 397 ^
             (HighlightingPrefix != null ? HighlightingPrefix.GetHashCode() : 0);
    }

    /// <summary>
    /// Never throws for bad XML content: each bad Setting element is reported and skipped. The
    /// returned list can therefore be shorter than the element count, and it is empty when no
    /// Setting elements exist.
    /// </summary>
    public static List<HighlightingSetting> ParseSettings(string severityId, XElement parentElement,
      Action<string> reportError, string defaultResourceType)
    {
      // Reads Setting elements from a Settings child when one exists, otherwise directly from the
      // parent. When a Settings child exists, Setting elements placed directly under the parent
      // are ignored.
      var elements = (parentElement.Element("Settings") ?? parentElement).Elements("Setting");
      var settings = new List<HighlightingSetting>();

      foreach (var element in elements)
      {
        // Passes an empty label, so a missing name is reported with '' in the message.
        var settingName = GetAttributeValue(element, "name", string.Empty, null);

        var titleElement = element.Element("Title");
        if (titleElement == null)
        {
          reportError("'Title' element is required for setting " + settingName + " of '" + severityId + "'");
          continue;
        }
        var descriptionElement = element.Element("Description");
        if (descriptionElement == null)
        {
          reportError("'Description' element is required for setting " + settingName + " of '" + severityId + "'");
          continue;
        }

        // A missing type attribute yields null, which Enum.TryParse rejects, so the element also
        // gets the invalid-type report.
        var type = GetAttributeValue(element, "type", settingName, null);

        // The match ignores case, so "bool" and "BOOL" both give Bool. A numeric string also
        // parses, and a number that is not a defined member falls to the false arm of the default
        // check below.
        if (!Enum.TryParse<SettingType>(type, true, out var settingType))
        {
          var allowedValues = string.Join(", ", Enum.GetNames(typeof(SettingType)).Select(x => $"'{x}'"));
          reportError($"'{type}' is not a valid setting type for setting '{settingName}' in severity configuration '{severityId}'. Allowed setting types: {allowedValues}");
          
          continue;
        }

        var defaultValue = GetAttributeValue(element, "defaultValue", settingName, null);

        // Read from the parent element, not from the Setting, so all settings of one parent share
        // the prefix. Without the attribute, the severity id is used.
        var highlightingPrefix = parentElement.Attribute("highlightingPrefix")?.Value ?? severityId;
        // Severity defaults are accepted here and checked only later by IsValid, so an unknown
        // Severity default gets the generic parse error rather than this specific one.
        var isValidDefaultValue = settingType switch {
          SettingType.Severity => true,
          SettingType.Bool => bool.TryParse(defaultValue, out _),
          _ => false
        };

        // GetAttributeValue returns null after reporting an error, which the check below skips.
        var titleResourceName = GetAttributeValue(titleElement, "resourceName", settingName, null)?.Trim();
        // When resourceType is absent, defaultResourceType fills in. If that is blank too, the
        // attribute is reported as missing.
        var titleResourceType = GetAttributeValue(titleElement, "resourceType", settingName, defaultResourceType)?.Trim();
        var descriptionResourceName = GetAttributeValue(descriptionElement, "resourceName", settingName, null)?.Trim();
        var descriptionResourceType =
          GetAttributeValue(descriptionElement, "resourceType", settingName, defaultResourceType)?.Trim();

        // Runs after the resource attributes are read, so their missing or empty errors for the
        // same element are reported before this one.
        if (!isValidDefaultValue)
        {
          reportError("'" + defaultValue + "' is not a valid setting type for setting '" + settingName + "' in '" + severityId + "'");
          continue;
        }

        if (string.IsNullOrWhiteSpace(settingName) ||
            string.IsNullOrWhiteSpace(titleResourceName) ||
            string.IsNullOrWhiteSpace(titleResourceType) ||
            string.IsNullOrWhiteSpace(descriptionResourceName) ||
            string.IsNullOrWhiteSpace(descriptionResourceType) ||
            string.IsNullOrWhiteSpace(defaultValue))
        {
          continue;
        }

        var setting = new HighlightingSetting
          {
            SeverityId = severityId,
            SettingId = settingName, 
            HighlightingPrefix = highlightingPrefix,
            TitleResourceName = titleResourceName, 
            TitleResourceType = titleResourceType,
            DescriptionResourceName = descriptionResourceName, 
            DescriptionResourceType = descriptionResourceType,
            Type = settingType, 
            DefaultValue = defaultValue
          };

        // Reached chiefly by a Severity default outside the six names. For example, "warning" in
        // lower case passes the check above but fails here with the generic message.
        if (!setting.IsValid())
        {
          reportError("'Error parsing settings for '" + severityId + "'");
          continue;
        }

        settings.Add(setting);
      }

      return settings;

      // Local function that captures reportError and severityId. The fallback applies only when
      // the attribute is absent, not when it is present but blank. It returns null after
      // reporting, and callers deal with that through ?. and the blank checks.
      string GetAttributeValue(XElement element, string attributeName, string settingName,
        string? defaultValueWhenNoAttribute = null)
      {
        var attribute = element.Attribute(attributeName);
        if (attribute == null)
        {
          if (!string.IsNullOrWhiteSpace(defaultValueWhenNoAttribute))
          {
            return defaultValueWhenNoAttribute;
          }

          reportError("'" + attributeName + "' attribute is missing for setting '" + settingName + "' of '" +
                      severityId + "'");
          return null;
        }

        var value = attribute.Value;
        // Whitespace-only values count as empty. Other values come back untrimmed, so callers trim
        // the resource attributes while name, type and defaultValue keep their spaces; a Bool
        // default of " true " still parses.
        if (string.IsNullOrWhiteSpace(value))
        {
          reportError("'" + attributeName + "' attribute is empty for setting '" + settingName + "' of '" + severityId +
                      "'");
          return null;
        }

        return value;
      }
    }
  }
}
