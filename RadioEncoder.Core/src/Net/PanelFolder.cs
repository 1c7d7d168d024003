/*
 * A station's media-library folders as the panel lists them (snake_case JSON), and the built-in
 * Recordings placeholder that lets the panel choose the folder. RecordingUploader also stores the
 * last folder per station as JSON with the same names.
 */
using System.Text.Json.Serialization;

namespace RadioEncoder.Core.Net;

/// <summary>One library folder.</summary>
public sealed class PanelFolder
{
    [JsonPropertyName("id")] public int Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    /// <summary>How many files the folder holds.</summary>
    [JsonPropertyName("count")] public int Count { get; init; }
    [JsonPropertyName("is_home")] public bool IsHome { get; init; }
    /// <summary>True only for <see cref="Recordings"/>: the upload sends no folder and the panel
    /// puts the file in the station's default folder.</summary>
    [JsonPropertyName("is_server_default")] public bool IsServerDefault { get; init; }

    /// <summary>"Recordings", wherever the panel files recordings by default.</summary>
    public static PanelFolder Recordings { get; } = new() { Name = "Recordings", IsServerDefault = true };
}

/// <summary>A station's folder list.</summary>
public sealed class PanelFolders
{
    [JsonPropertyName("folders")] public List<PanelFolder> Folders { get; init; } = [];
    [JsonPropertyName("default_folder_id")] public int? DefaultFolderId { get; init; }
    /// <summary>Whether the user may create folders.</summary>
    [JsonPropertyName("can_create")] public bool CanCreate { get; init; }

    /// <summary>The station's default folder, else the first one, else <see cref="PanelFolder.Recordings"/>.</summary>
    [JsonIgnore]
    public PanelFolder DefaultFolder =>
        Folders.FirstOrDefault(f => f.Id == DefaultFolderId) ?? Folders.FirstOrDefault() ?? PanelFolder.Recordings;
}
