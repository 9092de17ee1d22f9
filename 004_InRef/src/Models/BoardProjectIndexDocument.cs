using System.Text.Json.Serialization;

namespace InRef.Models;

/// <summary>
/// launcher와 밖에서 협업자에게 넘긴 .iref package를 하나의 getting started에 모읍니다.
///
/// Created/Recent 파생 기록과의 호환을 위해 <see cref="Projects"/>의 키는 유지하되, 실제 사용자
/// 제작 단위는 더 이상 project가 아니라 평평한 board 목록입니다. 열린 project package id는
/// 협업 서버에서 받은 board identity와 같은 약속을 쓰므로 독립적으로 저장한 뒤에도 유지됩니다.
/// </summary>
public sealed class BoardProjectIndexDocument
{
    /// <summary>
    /// Index schema number, separate from the board and manifest versions; each file type migrates
    /// on its own.
    /// </summary>
    public const int CurrentVersion = 8;

    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("projects")]
    public List<BoardProjectRecord> Projects { get; set; } = [];

    [JsonPropertyName("pinnedBoards")]
    public List<BoardProjectPinRecord> PinnedBoards { get; set; } = [];
}

/// <summary>
/// Per-package manifest that wraps a single project record, versioned apart from the shared index.
/// </summary>
public sealed class BoardProjectManifestDocument
{
    public const int CurrentVersion = 5;

    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("project")]
    public BoardProjectRecord Project { get; set; } = new();
}

public sealed class BoardProjectRecord
{
    /// <summary>
    /// Placeholder icon applied to records whose JSON has no iconCatalogId.
    /// </summary>
    public const string DefaultIconCatalogId = "placeholder.files.folder";

    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "Project";

    [JsonPropertyName("projectFilePath")]
    public string ProjectFilePath { get; set; } = string.Empty;

    [JsonPropertyName("iconCatalogId")]
    public string IconCatalogId { get; set; } = DefaultIconCatalogId;

    [JsonPropertyName("folders")]
    public List<BoardProjectFolderRecord> Folders { get; set; } = [];

    [JsonPropertyName("boards")]
    public List<BoardProjectBoardRecord> Boards { get; set; } = [];
}

public sealed class BoardProjectFolderRecord
{
    public const string DefaultIconCatalogId = "placeholder.files.folder";

    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Null places the folder at the project root. Nested folders form a tree through this id.
    /// </summary>
    [JsonPropertyName("parentFolderId")]
    public Guid? ParentFolderId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Folder";

    [JsonPropertyName("iconCatalogId")]
    public string IconCatalogId { get; set; } = DefaultIconCatalogId;

    /// <summary>
    /// Sort key among siblings that share the same parent.
    /// </summary>
    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("isExpanded")]
    public bool IsExpanded { get; set; } = true;
}

/// <summary>
/// A pin names its board through both the project id and the board id; board ids are looked up
/// within a project.
/// </summary>
public sealed class BoardProjectPinRecord
{
    [JsonPropertyName("projectId")]
    public Guid ProjectId { get; set; }

    [JsonPropertyName("boardId")]
    public Guid BoardId { get; set; }
}

public sealed class BoardProjectBoardRecord
{
    public const string DefaultIconCatalogId = "placeholder.files.document";

    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Matches BoardDocument.LocalDocumentId, so the index can find the board file again after it
    /// is moved or renamed.
    /// </summary>
    [JsonPropertyName("localDocumentId")]
    public Guid LocalDocumentId { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "Board";

    /// <summary>
    /// 스키마 v36+ 이름 보조(sibling) 엔트리 없이 project JSON 안에 넣은 .iref 경로.
    /// 이 경로 정보는 로컬 파일 위치만 나타낸다.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>열린 project package의 canonical board.json.</summary>
    [JsonPropertyName("isManaged")]
    public bool IsManaged { get; set; }

    /// <summary>
    /// Null means the board sits at the root, outside any folder.
    /// </summary>
    [JsonPropertyName("folderId")]
    public Guid? FolderId { get; set; }

    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("iconCatalogId")]
    public string IconCatalogId { get; set; } = DefaultIconCatalogId;
}
