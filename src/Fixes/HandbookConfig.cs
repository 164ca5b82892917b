/*
 * Plain data classes for Newtonsoft.Json settings: a numeric threshold, an exclusion list and
 * variant rules, where each rule carries group names, code patterns and exclusion patterns.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace IxdeTo.Fixes;

public class HandbookConfig
{
    public int AttributeVariantThreshold = 8;

    public string[] AttributeExclude = Array.Empty<string>();

    public HandbookVariantRule[] VariantRules = Array.Empty<HandbookVariantRule>();
}

public class HandbookVariantRule
{
    public string[] Groups;

    public string[] Codes;

    public string[] Exclude;

    /// <summary>
    /// JsonIgnore keeps the compiled regexes out of the JSON file. Nothing here fills them from
    /// Codes or Exclude, so they stay empty until something assigns them.
    /// </summary>
    [JsonIgnore]
    public Regex[] CodeRegex = Array.Empty<Regex>();

    [JsonIgnore]
    public Regex[] ExcludeRegex = Array.Empty<Regex>();
}
