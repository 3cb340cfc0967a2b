/*
 * Defines the JSON shape of the update manifest: a root AppManifest holds one shared file set plus
 * lists of utilities and applications, and each of these carries its own FileEntry list.
 * Newtonsoft.Json maps the snake_case keys onto these properties. A key missing from the JSON
 * keeps the initializer value, so lists start empty and versions read "1.0.0".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvaVia.Payloader.Models;

/// <summary>
/// Root manifest containing all applications and utilities
/// </summary>
public class AppManifest
{
    [JsonProperty("version")]
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// The default is the construction time in UTC, so a manifest read without a "generated" key
    /// reports when it was deserialized, not when it was produced.
    /// </summary>
    [JsonProperty("generated")]
    public DateTime Generated { get; set; } = DateTime.UtcNow;

    [JsonProperty("base_url")]
    public string BaseUrl { get; set; } = "";

    [JsonProperty("shared")]
    public SharedFiles Shared { get; set; } = new();

    [JsonProperty("utilities")]
    public List<UtilityInfo> Utilities { get; set; } = new();

    [JsonProperty("applications")]
    public List<ApplicationInfo> Applications { get; set; } = new();
}

/// <summary>
/// Shared files in /shared folder - updated with any application
/// </summary>
public class SharedFiles
{
    [JsonProperty("version")]
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// Unlike the application and utility folders, which default to an empty string, this reads as
    /// "shared" when the key is absent.
    /// </summary>
    [JsonProperty("folder")]
    public string Folder { get; set; } = "shared";

    [JsonProperty("files")]
    public List<FileEntry> Files { get; set; } = new();
}

/// <summary>
/// Application definition
/// </summary>
public class ApplicationInfo
{
    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("name_ar")]
    public string NameAr { get; set; } = "";

    [JsonProperty("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonProperty("folder")]
    public string Folder { get; set; } = "";

    [JsonProperty("executable")]
    public string Executable { get; set; } = "";

    /// <summary>
    /// Optional: it stays null when the JSON has no executable_ar key, whereas Executable falls
    /// back to an empty string.
    /// </summary>
    [JsonProperty("executable_ar")]
    public string? ExecutableAr { get; set; }

    /// <summary>
    /// It defaults to true, so an application entry that omits requires_shared reads as needing the
    /// shared files.
    /// </summary>
    [JsonProperty("requires_shared")]
    public bool RequiresShared { get; set; } = true;

    [JsonProperty("dependencies")]
    public List<string> Dependencies { get; set; } = new();

    [JsonProperty("files")]
    public List<FileEntry> Files { get; set; } = new();
}

/// <summary>
/// Utility application definition
/// </summary>
public class UtilityInfo
{
    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("name_ar")]
    public string NameAr { get; set; } = "";

    [JsonProperty("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonProperty("folder")]
    public string Folder { get; set; } = "";

    [JsonProperty("executable")]
    public string Executable { get; set; } = "";

    [JsonProperty("description")]
    public string Description { get; set; } = "";

    [JsonProperty("description_ar")]
    public string DescriptionAr { get; set; } = "";

    [JsonProperty("files")]
    public List<FileEntry> Files { get; set; } = new();
}
