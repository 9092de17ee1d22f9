using System.Text.Json.Serialization;
using InRef.Models.Assets;

namespace InRef.Models;

/// <summary>
/// 일반 보드를 project package 안의 boards/{id}.iref로 저장하는 JSON 문서입니다.
/// </summary>
public sealed class BoardDocument
{
    /// <summary>
    /// Saved files carry this number in Version; bumping it means updating the schema migration and
    /// the save/load tests that compare against it.
    /// </summary>
    public const int CurrentVersion = 57;

    /// <summary>
    /// 협업 보드에서는 마지막 서버 상태만 로컬 .iref에 보관합니다. 발행한 뒤 오프라인으로
    /// 수정한 변경은 세션별 sidecar에 있으며 checkpoint에는 섞지 않습니다.
    /// </summary>
    public CollaborationCheckpointDto? CollaborationCheckpoint { get; set; }

    /// <summary>
    /// UTF-8 BOM 없는 JSON. 필드 추가·이름 변경 시 Version·마이그레이션·save/load 테스트를 함께 갱신한다.
    /// CurrentVersion 갱신·마이그레이션·한 줄 설명 규칙은 doc/board-schema-versioning.md 와 .cursor/rules/board-json-and-versioning.mdc 를 따른다.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    /// <summary>파일 간 연결 시 원격 서버가 부여한 board id와 로컬 복사본을 이어주는 내부 식별자.</summary>
    public Guid LocalDocumentId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// 서버가 발행한 서명 snapshot 이력. 각 checkpoint는 다시 검증·적용할 수 있는 전체 상태를 담습니다.
    /// 이후 변경과 이 이력은 .iref 하나에 공존하며, 버전을 되돌릴 때는 이 데이터를 변경하지 않습니다.
    /// </summary>
    public List<CollaborationCheckpointDto> CollaborationCheckpoints { get; set; } = [];
    /// <summary>
    /// Only a default for new boards; a loaded document keeps whatever title the JSON holds.
    /// </summary>
    public string Title { get; set; } = "Untitled";
    public string? BoardIconCatalogId { get; set; }

    /// <summary>로드 시 MainWindow의 초기 카메라. presenter, _loadViewCameraQueuedAfterDocumentLoad 참고.</summary>
    public ViewCameraDto? ViewCamera { get; set; }

    /// <summary>서버 소유권, 사용자별 열기 정책, 편집 가능 시간 창, 백업 보존 정책.</summary>
    public BoardSecuritySettingsDocument? Security { get; set; }
    /// <summary>
    /// A value of zero comes from the property default when the field is absent; the default value
    /// of SnapStep is 10.
    /// </summary>
    public double GridStep { get; set; }
    /// <summary>
    /// Gray level for the canvas background; 0.12 is the default used for new boards and for files
    /// without the field.
    /// </summary>
    public double BackgroundGray { get; set; } = 0.12;
    public byte GridStyle { get; set; }
    public bool SnapEnabled { get; set; }
    /// <summary>
    /// True by default, so boards that lack this field keep paths relative to the board file.
    /// </summary>
    public bool UseRelativePaths { get; set; } = true;
    public List<BoardItemDto> Items { get; set; } = [];
    public List<BoardLinkDto> Links { get; set; } = [];
    public List<FeedbackNoteDto> FeedbackNotes { get; set; } = [];
    public List<ViewBookmarkDto> ViewBookmarks { get; set; } = [];
    /// <summary>
    /// Byte enum stored raw; zero is the default when the field is absent.
    /// </summary>
    public byte ViewportOverride { get; set; }

    /// <summary>Schema v36 이상의 packed project에서 동일 첨부 파일을 공유하는 asset 테이블.</summary>
    public List<PackedAssetRecord> PackedAssets { get; set; } = [];

    /// <summary>
    /// Flat swatch list of packed ARGB values, for example 0xFF000000 for opaque black; empty when
    /// the board defines no palette.
    /// </summary>
    public List<uint> ColorPaletteArgb { get; set; } = [];

    /// <summary>지정 순서의 ARGB gradient stop 목록. legacy board에는 field 자체가 없습니다.</summary>
    public List<List<uint>> ColorGradientPaletteArgb { get; set; } = [];

    /// <summary>대용량 이미지·초선명 export 정책. <see cref="HugeImageThreshold"/>(px) 아래는 전체 디코드, 이상은 축소 미리보기.</summary>
    public int HugeImageThreshold { get; set; } = 8192;

    /// <summary>대용량 이미지 축소 시 히스토그램·미리보기용 폭(px).</summary>
    public int PreviewDecodeWidth { get; set; } = 512;

    /// <summary>보기<c>고화질 타일(LOD)</c>에서 루트 이미지 청크 재디코드 시 캔버스 폭(px) 상한. 대용량 프리뷰 대신 DCT uniform downscale 후 청크.</summary>
    public int MaxLodDecodeWidth { get; set; } = 8192;

    /// <summary>편집 그리드 스냅 간격(px). 그리드 눈금과 동일하게 맞출 때 사용.</summary>
    public double SnapStep { get; set; } = 10;

    /// <summary>
    /// 새 항목을 놓을 때 해당 월드 범위 안에 겹치는 폴더를 골라 자동으로 붙인다.
    /// </summary>
    public bool AutoParentOnDrop { get; set; } = true;

    /// <summary>
    /// Runtime-only location of the loaded file; never written into the JSON, so it must be set
    /// again after each load.
    /// </summary>
    [JsonIgnore]
    public string? FilePath { get; set; }

    /// <summary>
    /// Plain world-space point used by polygons and stroke paths.
    /// </summary>
    public sealed class Vec2Dto
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// Legacy container kept only for reading the older multi-polyline stroke format.
    /// </summary>
    public sealed class StrokePathDto
    {
        public List<Vec2Dto>? Points { get; set; }
    }

    /// <summary>
    /// Comment marker pinned to the board. When ParentItemId is set, the note belongs to that item.
    /// Author, assignee and resolver fields are optional display copies, and any of them can be
    /// null.
    /// </summary>
    public sealed class FeedbackNoteDto
    {
        public Guid Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Defaults to 1.0, so notes saved without this field draw at normal size.
        /// </summary>
        public double MarkerScale { get; set; } = 1.0;
        public string? Body { get; set; }
        public uint ColorArgb { get; set; }
        public int MarkerStyle { get; set; }
        public double MarkerRotationDegrees { get; set; }
        public Guid? ParentItemId { get; set; }
        public string? AuthorUserId { get; set; }
        public string? AuthorEmail { get; set; }
        public string? AuthorDisplayName { get; set; }
        public string? AssigneeUserId { get; set; }
        public string? AssigneeEmail { get; set; }
        public string? AssigneeDisplayName { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool IsResolved { get; set; }
        /// <summary>
        /// Null while the note is unresolved; IsResolved is the flag, and this timestamp is stored
        /// alongside it.
        /// </summary>
        public DateTime? ResolvedUtc { get; set; }
        public string? ResolvedByUserId { get; set; }
        public string? ResolvedByEmail { get; set; }
        public string? ResolvedByDisplayName { get; set; }
    }

    /// <summary>
    /// Named camera position. Restoring one goes through the same centre plus scale as
    /// ViewCameraDto.
    /// </summary>
    public sealed class ViewBookmarkDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        /// <summary>
        /// A default of 1.0 keeps a bookmark without a stored scale at 100% zoom rather than zero.
        /// </summary>
        public double WorldToScreenScale { get; set; } = 1.0;
    }

    /// <summary><c>MainWindowPanning.ApplyViewCamera</c> — <c>CenterOnCanvasPoint</c> + <c>WorldToScreenScale</c>.</summary>
    public sealed class ViewCameraDto
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        /// <summary>
        /// Same default as the bookmark, so an incomplete camera never restores at scale zero.
        /// </summary>
        public double WorldToScreenScale { get; set; } = 1.0;
    }

    /// <summary>서버 snapshot 하나를 독립적으로 검증·적용할 수 있도록 모든 tracked board entity version을 저장합니다.</summary>
    public sealed class CollaborationCheckpointDto
    {
        /// <summary>
        /// FormatVersion below repeats the literal 2 instead of using this constant, so both must
        /// be changed together.
        /// </summary>
        public const int CurrentFormatVersion = 2;
        public int FormatVersion { get; set; } = 2;
        public string HostedOrigin { get; set; } = string.Empty;
        public string BoardId { get; set; } = string.Empty;
        public string AuthorizationScopeId { get; set; } = string.Empty;
        public string MemberRole { get; set; } = string.Empty;
        /// <summary>
        /// Highest server revision that this snapshot reflects.
        /// </summary>
        public long LastAppliedRevision { get; set; }
        public string SnapshotHash { get; set; } = string.Empty;
        public DateTime UpdatedUtc { get; set; }
        public List<CollaborationEntityCheckpointDto> Entities { get; set; } = [];
    }

    public sealed class CollaborationEntityCheckpointDto
    {
        /// <summary>
        /// Entity identity is the pair of EntityKind and EntityId; Version orders competing
        /// snapshots of the same entity.
        /// </summary>
        public string EntityKind { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
        public long Version { get; set; }
        /// <summary>
        /// Deleted entities are kept as tombstones, so a replayed snapshot does not bring them
        /// back.
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Raw JSON of the entity state, kept unparsed so checkpoints can hold any entity kind.
        /// </summary>
        public System.Text.Json.JsonElement State { get; set; }
    }

    /// <summary>
    /// One board item of any kind. Kind selects which of the optional fields apply. Nullable fields
    /// stay null for kinds that do not use them, which keeps the saved JSON small.
    /// </summary>
    public sealed class BoardItemDto
    {
        public Guid Id { get; set; }

        /// <summary><see cref="model.BoardItem.ParentId"/></summary>
        public Guid? ParentId { get; set; }
        /// <summary>폴더 또는 폴더 보드에 속한 보드가 소유한 항목의 스키마 v11 폴더 id(null=폴더 밖의 보드)</summary>
        public Guid? FolderId { get; set; }

        /// <summary>스키마 v43 연결 폴더 경로. 값이 없으면 필드를 직렬화하지 않는 일반 항목이다.</summary>
        public string? LinkedFolderPath { get; set; }
        /// <summary>스키마 v43 Select Folder에서 고른 하위 폴더 포함 여부.</summary>
        public bool? LinkedFolderIncludeSubdirectories { get; set; }
        /// <summary>스키마 v50 연결 폴더 아이템 복제/패스팅으로 생긴 그룹 id.</summary>
        public Guid? LinkedFolderGroupId { get; set; }
        /// <summary>스키마 v50 연결 폴더 복제/패스팅 때 원본 폴더 안의 상대 경로를 유지한다.</summary>
        public string? LinkedFolderRelativePath { get; set; }

        public string? Name { get; set; }
        public int? OutlinerSortIndex { get; set; }
        public bool? OutlinerVisible { get; set; }
        public bool? OutlinerSelectable { get; set; }
        public bool? OutlinerPinned { get; set; }
        public bool? OutlinerExpanded { get; set; }
        public uint? OutlinerRowLabelArgb { get; set; }
        public string? OutlinerTagText { get; set; }
        public byte? InteractiveStyle { get; set; }
        public bool? InteractiveIsOn { get; set; }
        public double? InteractiveGaugeValue { get; set; }
        /// <summary>
        /// The extension-data dictionary below captures every JSON property that matches no
        /// declared member. Unknown or newer fields therefore survive a load-and-save round trip.
        /// </summary>
        public byte? GaugeStyle { get; set; }
        /// <summary>스키마 v35 이상에서 polygon warning gauge의 timer·raise/lower 설정을 담는 그룹 destination 값.</summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? GaugeVoteFields { get; set; }

        /// <summary>스키마 v25 이상의 external media를 하나의 NUL 문자열로 표시하는 Path와 SHA-256 참조.</summary>
        public PackedBoardMediaRef? PackedMedia { get; set; }

        /// <summary>스키마 v41 레이어 기반 raster 문서. PNG 픽셀은 볼륨의 sidecar에 저장한다.</summary>
        public RasterDocumentDto? RasterDocument { get; set; }
        /// <summary>
        /// A default of 1 applies when Kind is missing from older JSON.
        /// </summary>
        public byte Kind { get; set; } = 1;
        public string Path { get; set; } = string.Empty;
        public long LastWriteTicks { get; set; }
        public long FileSize { get; set; }
        public byte? VideoSourceKind { get; set; }
        public byte? VideoProvider { get; set; }
        public byte? VideoPlaybackHostKind { get; set; }
        public string? VideoUrl { get; set; }
        public string? VideoEmbedUrl { get; set; }
        public string? VideoId { get; set; }
        public string? VideoPosterPath { get; set; }
        public string? VideoTitle { get; set; }
        public double? VideoDurationSeconds { get; set; }
        public bool? VideoAllowAutoplay { get; set; }
        public bool? VideoMuted { get; set; }
        public bool? VideoLoop { get; set; }
        public double? VideoLastPlaybackPositionSeconds { get; set; }
        public List<VideoTimestampDto>? VideoTimestamps { get; set; }
        public byte? AudioRole { get; set; }
        public double? AudioDurationSeconds { get; set; }
        public double? AudioVolume { get; set; }
        public bool? AudioLoop { get; set; }
        public double? AudioLastPlaybackPositionSeconds { get; set; }
        public string? ModelPreviewPath { get; set; }
        public double? ModelYawDegrees { get; set; }
        public double? ModelPitchDegrees { get; set; }
        public double? ModelZoom { get; set; }
        public bool? ModelThreePointLightingEnabled { get; set; }
        public bool? ModelOrbitLightEnabled { get; set; }
        public double? ModelOrbitLightAngleDegrees { get; set; }
        public bool? ModelKeepInFrameEnabled { get; set; }
        public byte? ModelRenderMode { get; set; }
        public ModelMaterialSettings? ModelMaterial { get; set; }
        /// <summary>
        /// Size in pixels, stored separately from Scale; the drawn size is W times Scale.
        /// </summary>
        public int W { get; set; }
        public int H { get; set; }
        public string? Text { get; set; }
        public bool? IsCodeBlock { get; set; }
        public string? CodeLanguage { get; set; }
        public string? IconCatalogId { get; set; }
        public uint? IconPrimaryColorArgb { get; set; }
        public uint? IconSecondaryColorArgb { get; set; }
        public uint? IconTertiaryColorArgb { get; set; }
        public List<uint>? IconPrimaryGradientArgb { get; set; }
        public List<uint>? IconSecondaryGradientArgb { get; set; }
        public List<uint>? IconTertiaryGradientArgb { get; set; }
        public bool? IconIsMonochrome { get; set; }
        public uint? IconMonoColorArgb { get; set; }
        public double TextSize { get; set; }
        public byte TextAlign { get; set; }
        public bool? TextAutoSize { get; set; }
        public List<TextHyperlinkSpan>? TextHyperlinks { get; set; }
        public string? NoteText { get; set; }
        public bool? NoteAutoFitText { get; set; }
        public byte? NoteVerticalAlign { get; set; }
        public string? TextFontFamilyName { get; set; }
        public string? TextFontSourcePath { get; set; }
        public string? TextFontAssetId { get; set; }
        public uint? TextColorArgb { get; set; }
        public bool? TextBold { get; set; }
        public bool? TextItalic { get; set; }
        public bool? TextUnderline { get; set; }
        public bool? TextStrikethrough { get; set; }
        public TextEffectStyleDto? TextEffects { get; set; }
        public bool? TextBoxEnabled { get; set; }
        public byte? TextBoxShape { get; set; }
        public uint? TextBoxBorderArgb { get; set; }
        public uint? TextBoxFillArgb { get; set; }
        public TableCellFillKind? TextBoxFillKind { get; set; }
        public uint? TextBoxFillSecondaryArgb { get; set; }
        public double? TextBoxThicknessPx { get; set; }
        public double? TextBoxCornerRadiusPx { get; set; }
        public double? TextBoxPaddingPx { get; set; }
        /// <summary>
        /// Defaults to 1, so an item without Scale draws at its native size.
        /// </summary>
        public double Scale { get; set; } = 1;
        public double X { get; set; }
        public double Y { get; set; }
        public double Rotation { get; set; }
        public ImageWarpTransform? ImageWarp { get; set; }
        public bool FlipHorizontal { get; set; }
        public bool FlipVertical { get; set; }
        /// <summary>
        /// Stacking order; items with a higher Z draw above those with a lower one.
        /// </summary>
        public int Z { get; set; }
        public bool Locked { get; set; }
        /// <summary>
        /// Fully opaque by default; legacy items without the field would otherwise load invisible.
        /// </summary>
        public double Opacity { get; set; } = 1;
        public uint? TintArgb { get; set; }
        public List<uint>? GroupFillGradientArgb { get; set; }
        public bool? ImageTitleVisible { get; set; }
        public uint? ImageFrameArgb { get; set; }
        public double? ImageFrameThicknessPx { get; set; }
        public bool? ImageStrikeThrough { get; set; }
        /// <summary>
        /// Crop rectangle in normalized texture coordinates, from (CropU0, CropV0) to (CropU1,
        /// CropV1); 0..1 spans the whole image. All four are null when the item is uncropped.
        /// </summary>
        public double? CropU0 { get; set; }
        public double? CropV0 { get; set; }
        public double? CropU1 { get; set; }
        public double? CropV1 { get; set; }
        public byte? GroupShape { get; set; }
        public bool? GroupTitleVisible { get; set; }
        public bool? GroupAutoArrange { get; set; }
        public byte? GroupArrangementPattern { get; set; }
        public byte? GroupArrangementSpacing { get; set; }
        public byte? FlowShape { get; set; }
        public uint? FlowFillArgb { get; set; }
        public uint? FlowBorderArgb { get; set; }
        public uint? FlowTextArgb { get; set; }
        public byte? ShapePreset { get; set; }
        public uint? ShapeFillArgb { get; set; }
        public uint? ShapeBorderArgb { get; set; }
        public double? ShapeBorderWidthPx { get; set; }
        public string? ShapeGeometryData { get; set; }
        public int? TableRows { get; set; }
        public int? TableColumns { get; set; }
        /// <summary>
        /// The cell at row r and column c sits at index r*TableColumns + c. For example, in a 3x4
        /// table cell (1,2) is at index 6.
        /// </summary>
        public List<string>? TableCells { get; set; }   // row-major, length = TableRows*TableColumns
        public bool? TableHasHeaderRow { get; set; }
        public List<TableCellFillStyleEntry>? TableCellFillStyles { get; set; }
        public List<TableCellTextStyleEntry>? TableCellTextStyles { get; set; }
        public List<Vec2Dto>? GroupPolygon { get; set; }

        /// <summary>그룹 보드: TraceSegmentation 오버레이 활성화.</summary>
        public bool? GroupSegEnabled { get; set; }
        /// <summary><see cref="TraceSegmentationOverlayMode"/> int.</summary>
        public byte? GroupSegMode { get; set; }
        /// <summary>
        /// The four edge flags for the rectangle segmentation overlay; each one enables a single
        /// division axis.
        /// </summary>
        public bool? GroupSegRectX1 { get; set; }
        public bool? GroupSegRectY1 { get; set; }
        public bool? GroupSegRectX2 { get; set; }
        public bool? GroupSegRectY2 { get; set; }
        public int? GroupSegRings1 { get; set; }
        public int? GroupSegRings2 { get; set; }
        public int? GroupSegSectors1 { get; set; }
        public int? GroupSegSectors2 { get; set; }
        public uint? GroupSegLineArgb { get; set; }
        public double? GroupSegLineWidthPx { get; set; }

        /// <summary><see cref="model.BoardDashStyle"/> int.</summary>
        public byte? GroupSegDashStyle { get; set; }
        public uint? StrokeColorArgb { get; set; }

        /// <summary>단색 획에서는 field를 쓰지 않고, gradient 획에서는 stop compiled cache의 입력 ARGB값.</summary>
        public List<uint>? StrokeGradientArgb { get; set; }
        public double? StrokeWidthPx { get; set; }
        public double? StrokeSmoothing { get; set; }
        /// <summary>0=order ButtPoint, 1=order BrushRundPoint(라운드 필기 엔드캡).</summary>
        public byte? StrokeInkKind { get; set; }
        public bool? StrokeStraightLine { get; set; }
        /// <summary>
        /// 스키마 v12로 추가된 편집 가능한 stroke 점 목록. 없으면 빈 목록으로 불러오고
        /// `Kind == StrokePath(8)` 항목에 실제 자유 곡선 궤적을 담는 기준 필드다.
        /// `StrokePaths`는 이전 multi-polyline shape로 한 번만 읽어 결합하며, 지속 저장하지 않는다.
        /// `BoardSchemaMigration.cs`는 필드를 언급해 동작을 명시한다.
        /// </summary>
        public List<Vec2Dto>? StrokePoints { get; set; }

        /// <summary>
        /// 스키마 v12의 이전 `free-curve-v2` 필드다. 기존(v5 이전) 파일과 호환하기 위해
        /// `Kind == StrokePath(8)`일 때 이 필드가 있으면 <see cref="StrokePoints"/>로 이전한 뒤,
        /// 저장은 <see cref="StrokeStraightLine"/>만으로 auto‑line 상태를 나타낸다(schema v5 이상).
        /// `BoardSchemaMigration.cs`는 필드를 언급해 동작을 명시한다.
        /// </summary>
        public List<StrokePathDto>? StrokePaths { get; set; }
    }

    /// <summary>
    /// Named seek point inside a video item's timeline, in seconds from the start.
    /// </summary>
    public sealed class VideoTimestampDto
    {
        public Guid Id { get; set; }
        public double Seconds { get; set; }
        public string? Label { get; set; }
    }

    /// <summary>스키마 v41 raster 레이어 트리. 활성 레이어는 실행 중에만 유지한다.</summary>
    public sealed class RasterDocumentDto
    {
        /// <summary>
        /// Versioned separately from the board schema; raster layer changes bump this number, not
        /// BoardDocument.CurrentVersion.
        /// </summary>
        public const int CurrentVersion = 2;
        public int Version { get; set; } = CurrentVersion;
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public string? SourceName { get; set; }
        /// <summary>채보드 이미지에서 연 원본 SHA-256 참조. 비파괴적으로 수정한 source를 구분한다.</summary>
        public string? OriginalSourceAssetId { get; set; }
        public string? ImportWarning { get; set; }
        /// <summary>
        /// Hue, saturation and lightness adjustments apply to the whole raster document, not to
        /// individual layers.
        /// </summary>
        public byte FilterPreset { get; set; }
        public double HueDegrees { get; set; }
        public double Saturation { get; set; }
        public double Lightness { get; set; }
        public List<RasterLayerDto> Layers { get; set; } = [];
    }

    /// <summary>
    /// The first layer is the bottom of the stack. Pixels live in a sidecar asset referenced by
    /// PixelAssetId, never inline in the JSON.
    /// </summary>
    public sealed class RasterLayerDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public bool IsLocked { get; set; }
        public byte BlendMode { get; set; }
        public string PixelAssetId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Connector between two items. When an endpoint kind is World, that end uses the world X/Y
    /// pair instead of the item id and port.
    /// </summary>
    public sealed class BoardLinkDto
    {
        public Guid Id { get; set; }
        public Guid FromId { get; set; }
        public byte FromPort { get; set; }
        public Guid ToId { get; set; }
        public byte ToPort { get; set; }

        // ---- free endpoint schema v20+ ----
        // FreeEndpointKind(byte: 0=item, 1=world), FreeEndpointWorldX/Y.
        // Default (0/0,0=본문 Item) ⇒ null로 남겨 legacy bytes도 그대로 라운드트립(도킹/포트만 있는
        // 링크는 옛날 파일과 바이트가 같도록 유지). Command를 통해 FreeEndpointKind=World로 전이될 때는
        // BoardLinkDto 내부에 이 값들이 모두 채워져 저장된다.
        public byte? FromEndpointKind { get; set; }
        /// <summary>
        /// Unset means Item, the same as FromEndpointKind.
        /// </summary>
        public byte? ToEndpointKind { get; set; }
        public double? FromWorldX { get; set; }
        public double? FromWorldY { get; set; }
        public double? ToWorldX { get; set; }
        public double? ToWorldY { get; set; }

        // Defaults: Independent(0), Solid(0) — omitted when at default so older files stay byte-compatible.
        // LinePattern persisted as byte; absent ⇒ Solid.
        public byte? Style { get; set; } // 0 = Independent, 1 = Follower
        /// <summary>
        /// Nullable so that the default Solid is left out of the saved JSON.
        /// </summary>
        public byte? LinePattern { get; set; }
        public double? StrokeWidthPx { get; set; }
        public byte? TipStyle { get; set; }
        public uint? ColorArgb { get; set; }
    }
}
