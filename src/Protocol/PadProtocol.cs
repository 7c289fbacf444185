/*
 * Defines the JSON messages exchanged with the Mac side: file listings, copy-or-paste delivery
 * requests and their replies, and folder entries. Each record maps its positional properties to
 * snake_case wire names through JsonPropertyName, so System.Text.Json reads and writes those
 * names. Parameters with defaults may be missing from incoming JSON and then take null or false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol;

/// <summary>
/// ByteCount is a long, so sizes past the int limit of about 2 GB still fit, and ModifiedAt is a
/// double, so fractional values survive deserialization.
/// </summary>
public sealed record MacFileItem(
    [property: JsonPropertyName("id")]           string Id,
    [property: JsonPropertyName("name")]         string Name,
    [property: JsonPropertyName("file_ext")]     string FileExtension,
    [property: JsonPropertyName("category")]     string Category,
    [property: JsonPropertyName("folder")]       string Folder,
    [property: JsonPropertyName("folder_label")] string FolderLabel,
    [property: JsonPropertyName("byte_count")]   long   ByteCount,
    [property: JsonPropertyName("modified_at")]  double ModifiedAt,
    [property: JsonPropertyName("mime_type")]    string MimeType
);

/// <summary>
/// TotalCount is a separate field and is not derived from Items.Count. DeniedFolders and Error come
/// last because defaulted parameters must follow required ones.
/// </summary>
public sealed record MacFilesListResponse(
    [property: JsonPropertyName("ok")]             bool              Ok,
    [property: JsonPropertyName("items")]          List<MacFileItem> Items,
    [property: JsonPropertyName("folder")]         string            Folder,
    [property: JsonPropertyName("category")]       string            Category,
    [property: JsonPropertyName("total_count")]    int               TotalCount,
    [property: JsonPropertyName("denied_folders")] List<string>?     DeniedFolders = null,
    [property: JsonPropertyName("error")]          string?           Error = null
);

/// <summary>
/// Nothing here checks Id against Ids, so either one, both or neither may be serialized; Paste
/// stays false unless set.
/// </summary>
public sealed record MacFileDeliverRequest(
    [property: JsonPropertyName("id")]    string?       Id = null,
    [property: JsonPropertyName("ids")]   List<string>? Ids = null,
    [property: JsonPropertyName("paste")] bool          Paste = false
);

/// <summary>
/// Copied and Pasted are reported apart from Ok, so a reply can state which step took place.
/// </summary>
public sealed record MacFileDeliverResponse(
    [property: JsonPropertyName("ok")]      bool    Ok,
    [property: JsonPropertyName("copied")]  bool    Copied,
    [property: JsonPropertyName("pasted")]  bool    Pasted,
    [property: JsonPropertyName("name")]    string? Name    = null,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("error")]   string? Error   = null
);

/// <summary>
/// Entries carry their parent's folder string and an IsRoot flag rather than nested children.
/// </summary>
public sealed record MacFolderEntry(
    [property: JsonPropertyName("id")]            string Id,
    [property: JsonPropertyName("name")]          string Name,
    [property: JsonPropertyName("parent_folder")] string ParentFolder,
    [property: JsonPropertyName("path_label")]    string PathLabel,
    [property: JsonPropertyName("is_root")]       bool   IsRoot
);
