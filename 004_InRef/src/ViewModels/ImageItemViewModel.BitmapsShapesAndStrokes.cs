using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Collaboration;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;

namespace InRef.ViewModels;

/// <summary>
/// Single board object. <see cref="Kind"/> selects which fields matter.
/// </summary>
public sealed partial class ImageItemViewModel : ObservableObject
{
	/// <summary>
	/// Returns the best <strong>already-decoded</strong> bitmap for the current zoom level without blocking on a missing pyramid tier.
	/// When LOD does not cover the zoom level, the largest preview that is resident in the cache and does not exceed the requested edge is returned.
	/// </summary>
	public BitmapSource? GetBestBitmap(ImageStreamingManager streamer, VideoThumbnailService videoThumbnails, BoardSettings settings, ViewportState view)
	{	//Vector layers own their rasterized composite and must not borrow the raster pyramid.
		// A vector composite always wins over raster tiers, so this check has to run before the
		// LOD lookups further down.
		if (Kind == BoardObjectKind.Image)
		{
			BitmapSource? composite = RasterCompositeBitmap;
			if (composite is not null)
				return composite;
		}

		//3D wrappers use their model preview, not raster LODs.
		if (Kind == BoardObjectKind.Model)
		{
			BitmapSource? previewOverride = ModelPreviewBitmapOverride;
			if (previewOverride is not null)
				return previewOverride;
			// A model with no preview source yields nothing rather than falling through to the
			// image path.
			string? model=GetPreferredModelPreviewSource();
			if (string.IsNullOrWhiteSpace(model))
				return null;
			int adaptive = GetAdaptivePreviewWidth(settings, view);
			return streamer.Cache.TryGetBestPreview(
				model,
				adaptive,
				GetMaximumPreviewWidth(settings),
				out BitmapSource? modelPreview)
					? modelPreview
					: null;
		}

//Video cards use the resolved poster, falling back to the preferred poster source; the LOD pyramid
//is consulted when magnification asks for more than the preview width.
		if (Kind == BoardObjectKind.Video)
		{
			string? videoPoster=
				videoThumbnails.TryGetResolvedPosterPath(this) ??
				GetPreferredVideoPosterSource();
			if (string.IsNullOrWhiteSpace(videoPoster))
				return null;
			double desiredVideoSource=
				CropStreamingMetrics.GetDesiredDecodeWidth(this, view);
			// Video posters clamp against the card's PixelWidth, while images use the cropped
			// source width.
			int videoLodCandidate=ClampLodDecodeWidth(settings,desiredVideoSource,PixelWidth);
			// The LOD cache is only consulted when the request exceeds what a preview tier can
			// hold; smaller requests are served from previews.
			if(videoLodCandidate>settings.PreviewDecodeWidth)
			{
				int maximumUsefulVideoLod=GetMaximumUsefulLodWidth(
					settings,
					videoLodCandidate,
					PixelWidth);
				if(streamer.Cache.TryGetBestLod(videoPoster,
					videoLodCandidate,
					settings.PreviewDecodeWidth,
					maximumUsefulVideoLod,
					out BitmapSource? video))
				{
					// Once a real bitmap is resident, the handoff bitmap is dropped so it is not
					// held in memory.
					_boardBrushHandoffBitmap=null;
					return video;
				}
			}
			int videoPreviewWidth=
				GetAdaptivePreviewWidth(settings,view);
			return streamer.Cache.TryGetBestPreview(videoPoster,videoPreviewWidth,GetMaximumPreviewWidth(settings),out BitmapSource? posterPreview) ? posterPreview : null;
		}
		// Every kind except Image has returned by this point, so the remaining kinds render no
		// bitmap.
		if (Kind != BoardObjectKind.Image) return null;
		if (IsMissing) return null;
		// Tiled images skip the whole-image LOD pyramid here and show only an overview preview.
		if (!UseTiles)
		{	double desiredSource=CropStreamingMetrics.GetDesiredDecodeWidth(this,view);
			int sourceWidth=CropStreamingMetrics.GetSourcePixelWidth(this);
			int lodCandidate=ClampLodDecodeWidth(settings,desiredSource,sourceWidth);
			if(lodCandidate>settings.PreviewDecodeWidth)
			{	int maximumUsefulLod=GetMaximumUsefulLodWidth(
					settings,
					lodCandidate,
					sourceWidth);
				if(streamer.Cache.TryGetBestLod(GetPreferredImageSource(),
					lodCandidate,
					settings.PreviewDecodeWidth,
					maximumUsefulLod,
					out BitmapSource? source))return source;
			}
			string? previewKey = GetPreferredPreviewSource();
			int previewWidth=GetAdaptivePreviewWidth(settings,view);
			//Never request a heavier replacement from the UI path.
			if(streamer.Cache.TryGetBestPreview(previewKey,previewWidth,GetMaximumPreviewWidth(settings),out BitmapSource? preview))
			{	_boardBrushHandoffBitmap=null;
				return preview;
			}
			// With nothing resident, the bitmap handed off from the board brush keeps the card
			// from going blank.
			return GetBoardBrushHandoffBitmap();
		}
		string? overviewKey = GetPreferredPreviewSource();
		int overviewWidth=GetAdaptivePreviewWidth(settings,view);
		if (streamer.Cache.TryGetBestPreview(overviewKey, overviewWidth, GetMaximumPreviewWidth(settings), out BitmapSource? overview)){
			_boardBrushHandoffBitmap=null;
			return overview;}
		return GetBoardBrushHandoffBitmap();
	}

	/// <summary>
	/// The claim is memoized until a real bitmap replaces it, so TryClaim runs at most once per
	/// handoff.
	/// </summary>
	private BitmapSource? GetBoardBrushHandoffBitmap()
	{	return _boardBrushHandoffBitmap??=
			BoardBrushVisualHandoffRegistry.TryClaim(this);
	}

	/// <summary>
	/// Caps the LOD fallback range at twice the desired width, but never beyond what the source or
	/// the LOD ceiling can supply, and never below the desired width itself. Example: desired 1024,
	/// source 4000, MaxLodDecodeWidth 8192 gives 2048; with a 700 px source it gives 1024.
	/// </summary>
	private static int GetMaximumUsefulLodWidth(BoardSettings settings,int desiredWidth,int sourcePixelWidth)
	{	int sourceAvailable=Math.Min(settings.MaxLodDecodeWidth,Math.Max(1,sourcePixelWidth));
		return Math.Max(desiredWidth,(int)Math.Min(sourceAvailable,desiredWidth*2L));
	}

	private static int ClampLodDecodeWidth(
		BoardSettings settings,
		double desiredMax,
		int sourcePixelWidth)
	{	//Never decode above the source's native raster width.
		// The inner Math.Max keeps a zero or negative source width from collapsing the range, and
		// the outer one keeps the clamp bounds valid.
		int sourceMaximum=Math.Max(
			1,
			Math.Min(settings.MaxLodDecodeWidth,Math.Max(1,sourcePixelWidth)));
		// The 64 px floor drops to the source width for tiny sources, so Math.Clamp never receives
		// a minimum above its maximum, which would throw.
		int floor=Math.Min(64,sourceMaximum);
		int capped=(int)Math.Clamp(desiredMax,floor,sourceMaximum);
		// Quantizing can round above the source maximum, so the result is clamped again
		// afterwards.
		return Math.Min(settings.QuantizePow2(capped),sourceMaximum);
	}

	private int GetAdaptivePreviewWidth(BoardSettings settings, ViewportState view)
	{	double desired=CropStreamingMetrics.GetDesiredDecodeWidth(this,view);
		// Asks for 1.5x the on-screen width, bounded to 64..PreviewDecodeWidth, then snapped to a
		// power of two. Example: 300 px desired gives 450, which quantizes to the pyramid tier.
		int base64=settings.QuantizePow2((int)Math.Clamp(desired*1.5,64d,settings.PreviewDecodeWidth));
		// Never asks for a preview wider than the source, and never below 1 px.
		return Math.Max(1,Math.Min(base64,CropStreamingMetrics.GetSourcePixelWidth(this)));
	}

	private int GetMaximumPreviewWidth(BoardSettings settings)
		=>Math.Max(
			1,
			Math.Min(
				settings.PreviewDecodeWidth,
				CropStreamingMetrics.GetSourcePixelWidth(this)));

	/// <summary>
	/// Returns the largest power-of-two overview width, at least 1 px, whose scaled image fits within
	/// <paramref name="maximumEdge"/> and the original width.
	/// </summary>
	internal int GetOverviewPreviewDecodeWidth(int maximumEdge = 64)
	{	int originalWidth=_manifest?.OriginalWidth??CropStreamingMetrics.GetSourcePixelWidth(this);
		int originalHeight=_manifest?.OriginalHeight??CropStreamingMetrics.GetSourcePixelHeight(this);
		// Scales the longer edge down to maximumEdge and keeps the aspect ratio. Example:
		// 4000x2000 with edge 64 gives 64 px wide; 2000x4000 gives 32. A non-positive maximumEdge
		// is treated as 1.
		int exactUpperWidth=Math.Max(
			1,
			(int)Math.Floor(Math.Min(
				originalWidth,
				Math.Max(1,maximumEdge)*((double)originalWidth/Math.Max(originalWidth,originalHeight)))));
		int decodeWidth=1;
		// Keeps the largest power of two not above exactUpperWidth; 48 gives 32, and 1 stays 1.
		while(decodeWidth*2<=exactUpperWidth)
			decodeWidth<<=1;
		return decodeWidth;
	}

	private static bool EnsureAdaptivePreview(
		ImageStreamingManager streamer,
		string source,
		FileStamp stamp,
		int desiredWidth,
		int maximumPreviewWidth,
		int priority,
		bool compactEmbeddedPackagePreview)
	{	desiredWidth=Math.Max(1,desiredWidth);
		// Desired widths of 64 or less skip the two-step path and are requested directly.
		int firstWidth=Math.Min(64,desiredWidth);
		if(desiredWidth>firstWidth&&
			!streamer.Cache.TryGetPreviewAtLeast(
				source,
				firstWidth,
				maximumPreviewWidth,
				out BitmapSource? _))
		{	//Request the bounded 64 px overview before escalating. This keeps thousands of shared textures
			//from all fetching their final adaptive size during a burst drop.
			return streamer.EnsurePreview(source,stamp,firstWidth,maximumPreviewWidth,priority,false,
				compactEmbeddedPackagePreview);
		}
		// The escalation flag is set only when a smaller overview already exists, so this request
		// replaces it.
		return streamer.EnsurePreview(source,stamp,desiredWidth,maximumPreviewWidth,priority,
			desiredWidth>firstWidth,compactEmbeddedPackagePreview);
	}

	/// <summary>ARGB tint overlay.</summary>
	public uint TintArgb
	{
		get => _tintArgb;
		set
		{	bool solidChanged=SetField(ref _tintArgb,value);
			// Assigning any solid tint, even the current value, removes an existing gradient.
			bool gradientChanged=_groupFillGradientArgb.Count>0;
			if(solidChanged||gradientChanged)
			{	_groupFillGradientArgb.Clear();
				_tintPreviewBrush=null;
				_groupFillBrush=null;
				Raise(nameof(TintHex));Raise(nameof(TintPreviewBrush));
				Raise(nameof(TintGradientArgb));Raise(nameof(HasTintGradient));
				Raise(nameof(GroupFillGradientArgb));Raise(nameof(HasGroupFillGradient));
				Raise(nameof(GroupFillBrush));
			}
		}
	}
	// Gradient companion to the retained solid ARGB key. Empty means the
	// solid colour is authoritative; two or more stops are mapped
	// horizontally along the visual's bounds.
	public IReadOnlyList<uint> TintGradientArgb=>_groupFillGradientArgb;
	public bool HasTintGradient=>_groupFillGradientArgb.Count>=2;
	public void SetTintGradient(IEnumerable<uint> values)
	{	List<uint>? normalized=ColorGradientPaint.Normalize(values);
		// Setting an equal gradient is a no-op, so no change notifications are raised.
		if(ColorGradientPaint.SequenceEquals(_groupFillGradientArgb,normalized))return;
		_groupFillGradientArgb.Clear();
		if(normalized!=null)_groupFillGradientArgb.AddRange(normalized);
		_tintPreviewBrush=null;
		_groupFillBrush=null;
		Raise(nameof(TintGradientArgb));Raise(nameof(HasTintGradient));
		Raise(nameof(GroupFillGradientArgb));Raise(nameof(HasGroupFillGradient));
		Raise(nameof(TintPreviewBrush));Raise(nameof(GroupFillBrush));
	}
	/// <summary>
	/// Group fill and tint share one gradient list; changing either changes both.
	/// </summary>
	public IReadOnlyList<uint> GroupFillGradientArgb=>TintGradientArgb;
	public bool HasGroupFillGradient=>HasTintGradient;
	public void SetGroupFillGradient(IEnumerable<uint> values)
		=>SetTintGradient(values);

	/// <summary>Hex string ("#FFRRGGBB") accepted by the settings UI.</summary>
	public string TintHex
	{
		get => $"#{TintArgb:X8}";
		set
		{
			if (string.IsNullOrWhiteSpace(value)) return;
			string s = value.Trim();
			if (s.StartsWith("#")) s = s.Substring(1);
			// Six-digit input is taken as opaque RGB; any other length besides eight is ignored.
			if (s.Length == 6) s = "FF" + s;
			if (s.Length != 8) return;
			if (uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
				TintArgb = v;
		}
	}

	/// <summary>Live tint swatch bound by the picker cards; UI thread only.</summary>
	public Brush TintPreviewBrush=>_tintPreviewBrush??=
		HasTintGradient
			? ColorGradientPaint.CreateBrush(_groupFillGradientArgb
				.Select(argb=>0xFF000000u|(argb&0xFFFFFFu)).ToArray(),
				new Point(0,.5),new Point(1,.5),BrushMappingMode.RelativeToBoundingBox,1d)
			: CreateTintBrush(TintArgb,255);

	/// <summary>
	/// Filled body of a group, drawn *under* the members. Same RGB as <see cref="TintArgb"/>, ~10% alpha:
	/// the collection cue is subtle by design.
	/// </summary>
	public Brush GroupFillBrush=>_groupFillBrush??=HasTintGradient
		? ColorGradientPaint.CreateBrush(_groupFillGradientArgb,
			new Point(0,.5),new Point(1,.5),BrushMappingMode.RelativeToBoundingBox,24d/255d)
		: CreateBrush((uint)(byte)(((byte)(TintArgb>>24)*24+127)/255)<<24|
			(TintArgb&0xFFFFFFu));

	/// <summary>Outline shape of a group.</summary>
	public GroupShapeKind GroupShape
	{
		get => _groupShape;
		set
		{	if(SetField(ref _groupShape,value))
			{	Raise(nameof(GroupShapeIndex));Raise(nameof(IsGroupSquare));
				Raise(nameof(IsGroupCircle));Raise(nameof(IsGroupPolygon));
				// Switching to Polygon with fewer than three vertices installs the default
				// octagon, so a polygon group always has a drawable outline.
				if(_groupShape==GroupShapeKind.Polygon&&_groupPolygonPoints.Count<3)ResetGroupPolygon();
				// The segmentation mode follows the shape: circles segment polar, other shapes use the rectangular grid.
				GroupSegmentationSettings.SegmentationMode intrinsic=
					_groupShape==GroupShapeKind.Circle?
					GroupSegmentationSettings.SegmentationMode.Polar:
					GroupSegmentationSettings.SegmentationMode.RectGrid;
				if(_groupSegmentation.Mode!=intrinsic)_groupSegmentation.Mode=intrinsic;
				Raise(nameof(IsGroupRectCompatible));
			}
		}
	}
	public int GroupShapeIndex
	{
		get => (byte)_groupShape;
		set
		{	var kind=(GroupShapeKind)(byte)Math.Clamp(value,0,2);
			GroupShape=kind;
		}
	}
	public bool IsGroupSquare=>IsGroup&&GroupShape==GroupShapeKind.Square;
	public bool IsGroupCircle=>IsGroup&&GroupShape==GroupShapeKind.Circle;
	public bool IsGroupPolygon=>IsGroup&&GroupShape==GroupShapeKind.Polygon;
	public bool GroupTitleVisible
	{
		get => _groupTitleVisible;
		set => SetField(ref _groupTitleVisible,value);
	}
	public bool IsGroupRectCompatible=>IsGroup&&GroupShape!=GroupShapeKind.Circle;

	/// <summary>Vector outline shape preset.</summary>
	public ShapePresetKind ShapePreset
	{
		get => _shapePreset;
		set
		{	value=(ShapePresetKind)(byte)Math.Clamp((int)(byte)value,0,12);
			if(SetField(ref _shapePreset,value))
			{	Raise(nameof(ShapePresetIndex));Raise(nameof(DisplayName));
			}
		}
	}
	public int ShapePresetIndex
	{
		get => (byte)_shapePreset;
		set => ShapePreset=(ShapePresetKind)(byte)Math.Clamp(value,0,12);
	}
	/// <summary>WPF path-geometry text. Empty means unset.</summary>
	public string ShapeGeometryData
	{
		get => _shapeGeometryData;
		set
		{	string? trimmed=string.IsNullOrWhiteSpace(value)?null:value.Trim();
			// Whitespace-only input is stored as null, so repeated blank sets raise nothing.
			if(!SetField(ref _shapeGeometryData,trimmed))return;
			_shapeGeometry=null;
			_shapeGeometryParsed=false;
			Raise(nameof(ShapeGeometry));Raise(nameof(DisplayName));
		}
	}
	/// <summary>
	/// Geometry parsed from <see cref="ShapeGeometryData"/>, memoized and frozen; UI thread only.
	/// Null when unset or unparseable.
	/// </summary>
	[JsonIgnore]
	public Geometry? ShapeGeometry
	{
		get
		{	if(_shapeGeometryParsed)return _shapeGeometry;
			// The flag is set before parsing, so a malformed string is parsed only once and caches
			// null until the data changes.
			_shapeGeometryParsed=true;
			if(string.IsNullOrWhiteSpace(_shapeGeometryData))return null;
			try
			{	var g=Geometry.Parse(_shapeGeometryData);
				// Freezing makes the cached geometry shareable and unchangeable.
				if(g.CanFreeze)g.Freeze();
				_shapeGeometry=g;
			}
			catch(FormatException){_shapeGeometry=null;}
			return _shapeGeometry;
		}
	}

	/// <summary>Fill ARGB.</summary>
	public uint ShapeFillArgb
	{
		get => _shapeFillArgb;
		set { if(SetField(ref _shapeFillArgb,value)){_shapeFillBrush=null;Raise(nameof(ShapeFillHex));Raise(nameof(ShapeFillBrush));} }
	}
	/// <summary>Hex string ("#AARRGGBB") accepted by the editor field.</summary>
	public string ShapeFillHex
	{
		get => $"#{ShapeFillArgb:X8}";
		set { if(TryParseArgbHex(value,out uint v))ShapeFillArgb=v; }
	}
	/// <summary>Live swatch bound by the picker cards; UI thread only.</summary>
	public Brush ShapeFillBrush=>_shapeFillBrush??=CreateBrush(ShapeFillArgb);

	/// <summary>Border ARGB.</summary>
	public uint ShapeBorderArgb
	{
		get => _shapeBorderArgb;
		set { if(SetField(ref _shapeBorderArgb,value)){_shapeBorderBrush=null;Raise(nameof(ShapeBorderHex));Raise(nameof(ShapeBorderBrush));} }
	}
	public string ShapeBorderHex
	{
		get => $"#{ShapeBorderArgb:X8}";
		set { if(TryParseArgbHex(value,out uint v))ShapeBorderArgb=v; }
	}
	public Brush ShapeBorderBrush=>_shapeBorderBrush??=CreateBrush(ShapeBorderArgb);
	/// <summary>Border width in pixels, clamped to 0..64.</summary>
	public double ShapeBorderWidthPx
	{
		get => _shapeBorderWidthPx;
		set => SetField(ref _shapeBorderWidthPx,Math.Clamp(value,0d,64d));
	}

	/// <summary>The outline silhouette of a FlowBox, ignored for every other kind.</summary>
	public FlowBoxShapeKind FlowShape
	{
		get => _flowShape;
		set
		{	if(SetField(ref _flowShape,value)){Raise(nameof(FlowShapeIndex));Raise(nameof(IsFlowShapeRectangle));Raise(nameof(IsFlowShapeRounded));Raise(nameof(IsFlowShapePill));Raise(nameof(IsFlowShapeDiamond));}
		}
	}
	public int FlowShapeIndex
	{
		get => (byte)_flowShape;
		set { var kind=(FlowBoxShapeKind)(byte)Math.Clamp(value,0,7); FlowShape=kind; }
	}
	public bool IsFlowShapeRectangle=>IsFlowBox&&FlowShape==FlowBoxShapeKind.Rectangle;
	public bool IsFlowShapeRounded=>IsFlowBox&&FlowShape==FlowBoxShapeKind.Rounded;
	public bool IsFlowShapePill=>IsFlowBox&&FlowShape==FlowBoxShapeKind.Pill;
	public bool IsFlowShapeDiamond=>IsFlowBox&&FlowShape==FlowBoxShapeKind.Diamond;

	/// <summary>Fill ARGB.</summary>
	public uint FlowFillArgb
	{
		get => _flowFillArgb;
		set { if(SetField(ref _flowFillArgb,value)){_flowFillBrush=null;Raise(nameof(FlowFillHex));Raise(nameof(FlowFillBrush));} }
	}
	/// <summary>Hex string ("#AARRGGBB") accepted by the editor field.</summary>
	public string FlowFillHex
	{
		get => $"#{FlowFillArgb:X8}";
		set { if(TryParseArgbHex(value,out uint v))FlowFillArgb=v; }
	}
	/// <summary>Live swatch bound by the picker cards; UI thread only.</summary>
	public Brush FlowFillBrush=>_flowFillBrush??=CreateBrush(FlowFillArgb);

	/// <summary>Border ARGB.</summary>
	public uint FlowBorderArgb
	{
		get => _flowBorderArgb;
		set { if(SetField(ref _flowBorderArgb,value)){_flowBorderBrush=null;Raise(nameof(FlowBorderHex));Raise(nameof(FlowBorderBrush));} }
	}
	public string FlowBorderHex
	{
		get => $"#{FlowBorderArgb:X8}";
		set { if(TryParseArgbHex(value,out uint v))FlowBorderArgb=v; }
	}
	public Brush FlowBorderBrush=>_flowBorderBrush??=CreateBrush(FlowBorderArgb);

	/// <summary>Text ARGB. Alpha is forced opaque: only the RGB matters.</summary>
	public uint FlowTextArgb
	{
		get => _flowTextArgb;
		set
		{	value=ForceOpaqueRgb(value);
			if(SetField(ref _flowTextArgb,value)){_flowTextBrush=null;Raise(nameof(FlowTextHex));Raise(nameof(FlowTextBrush));}
		}
	}
	public string FlowTextHex
	{
		get => ColorUtil.ToHex(ArgbToColor(FlowTextArgb),true);
		set { if(TryParseArgbHex(value,out uint v))FlowTextArgb=ForceOpaqueRgb(v); }
	}
	/// <summary>Live swatch bound by the picker cards; UI thread only.</summary>
	public Brush FlowTextBrush=>_flowTextBrush??=CreateBrush(FlowTextArgb);

	/// <summary>Unit-space (0..1) vertices for a Polygon group, traversed in order; null for every other
	/// kind or group shape, or when fewer than three vertices exist.</summary>
	public IReadOnlyList<Point>? GetGroupPolygonPoints()
	{
		if(Kind!=BoardObjectKind.Group)return null;
		if(GroupShape!=GroupShapeKind.Polygon)return null;
		if(_groupPolygonPoints.Count<3)return null;
		// Returns a copy, so callers cannot change the stored polygon.
		return _groupPolygonPoints.ToArray();
	}

	/// <summary>Generates a <paramref name="pointCount"/>-vertex polygon walked evenly along the unit square's
	/// perimeter and installs it as the active polygon.</summary>
	public void ResetGroupPolygon(int pointCount=8)
	{	pointCount=System.Math.Clamp(pointCount,3,64);
		_groupPolygonPoints.Clear();
		for(int i=0;i<pointCount;i++)
		{	double t=4.0*i/pointCount;
			double x,y;
			if(t<1){x=t;y=0;}else if(t<2){x=1;y=t-1;}else if(t<3){x=3-t;y=1;}else{x=0;y=4-t;}
			_groupPolygonPoints.Add(new System.Windows.Point(x,y));
		}
		Raise(nameof(GroupPolygonPoints));Raise(nameof(GroupPolygonPointCount));
	}

	/// <summary>
	/// Installs a polygon wholesale, clamped to the unit square; falls back to the default polygon when
	/// fewer than three points remain.
	/// </summary>
	public void SetGroupPolygonPoints(IEnumerable<Point> normalizedPoints)
	{	_groupPolygonPoints.Clear();
		if(normalizedPoints!=null)
			foreach(Point p in normalizedPoints)
			{	double px=System.Math.Clamp(p.X,0d,1d);
				double py=System.Math.Clamp(p.Y,0d,1d);
				_groupPolygonPoints.Add(new System.Windows.Point(px,py));
			}
		// Fewer than three clamped points, or null input, fall back to the default octagon.
		if(_groupPolygonPoints.Count<3)ResetGroupPolygon();
		Raise(nameof(GroupPolygonPoints));Raise(nameof(GroupPolygonPointCount));
	}

	/// <summary>Replaces one vertex, clamped to the unit square; the editor's per-node move.</summary>
	public void SetGroupPolygonPoint(int index,Point normalizedPoint)
	{	if(index<0||index>=_groupPolygonPoints.Count)return;
		normalizedPoint=new System.Windows.Point(System.Math.Clamp(normalizedPoint.X,0d,1d),
			System.Math.Clamp(normalizedPoint.Y,0d,1d));
		_groupPolygonPoints[index]=normalizedPoint;
		Raise(nameof(GroupPolygonPoints));
	}

	public IReadOnlyList<Point> GroupPolygonPoints=>_groupPolygonPoints;
	public int GroupPolygonPointCount=>_groupPolygonPoints.Count;

	/// <summary>The per-group segmentation object.</summary>
	public GroupSegmentationSettings GroupSegmentation=>_groupSegmentation;

	/// <summary>Swatch for the seam-line color.</summary>
	public Brush SegLineColorBrush=>_segLineColorBrush??=CreateBrush(GroupSegmentation.LineArgb);

	public string SegLineColorHex
	{
		get => $"#{GroupSegmentation.LineArgb:X8}";
		set { if(TryParseArgbHex(value,out uint v))GroupSegmentation.LineArgb=v; }
	}

	/// <summary>ComboBox index 0/1/2 = Solid/Dashed/Dotted.</summary>
	public int SegDashStyleIndex
	{
		get => GroupSegmentation.DashStyle;
		set => GroupSegmentation.DashStyle=(byte)Math.Clamp(value,0,2);
	}

	/// <summary>Monotonic count of committed geometry replacements; stroke consumers use this cheap key
	/// to reuse derived data instead of rebuilding it.</summary>
	internal long StrokeGeometryRevision=>_strokeGeometryRevision;
	public IReadOnlyList<Point> StrokeLocalPoints=>_strokeLocalPoints;
	/// <summary>All committed segments of a stroke. StrokeLocalPoints remains the primary
	/// segment for older callers.</summary>
	public IReadOnlyList<IReadOnlyList<Point>> StrokeLocalPaths=>_strokeLocalPaths;

	public IReadOnlyList<Point>? GetStrokeLocalPoints()
	{
		if(Kind!=BoardObjectKind.Stroke)return null;
		if(_strokeLocalPoints.Count==0)return null;
		return _strokeLocalPoints.ToArray();
	}

	public IReadOnlyList<IReadOnlyList<Point>>? GetStrokeLocalPaths()
	{
		if(Kind!=BoardObjectKind.Stroke)return null;
		// Deep copies are returned, so callers may keep them without seeing later edits.
		if(_strokeLocalPaths.Count>0)return _strokeLocalPaths.Select(path=>(IReadOnlyList<Point>)path.ToArray()).ToList();
		if(_strokeLocalPoints.Count==0)return null;
		return new List<IReadOnlyList<Point>>{_strokeLocalPoints.ToArray()};
	}

	/// <summary>Read-only enumeration of the non-empty stroke paths without copying.</summary>
	public IEnumerable<IReadOnlyList<Point>> EnumerateStrokeLocalPaths()
	{
		if(_strokeLocalPaths.Count>0)
		{	foreach(List<Point> path in _strokeLocalPaths)
				if(path.Count>0)yield return path;
		}
		else if(_strokeLocalPoints.Count>0)
			yield return _strokeLocalPoints;
	}

	public void SetStrokeLocalPoints(IEnumerable<Point>? points)
	{	_strokeLocalPoints.Clear();
		_strokeLocalPaths.Clear();
		if(points!=null)
		{	var list=points.ToList();_strokeLocalPoints.AddRange(list);
			// Empty input clears both lists and still bumps the revision.
			if(list.Count>0)_strokeLocalPaths.Add(list);
		}
		//Bump the revision so cached geometry consumers rebuild.
		_strokeGeometryRevision++;
		Raise(nameof(StrokeLocalPoints));Raise(nameof(StrokeLocalPaths));
	}

	public void SetStrokeLocalPaths(IEnumerable<IEnumerable<Point>>? paths)
	{	_strokeLocalPoints.Clear();_strokeLocalPaths.Clear();
		if(paths!=null)foreach(IEnumerable<Point> path in paths)
			if(path!=null){var list=path.ToList();if(list.Count>0)_strokeLocalPaths.Add(list);}
		//Legacy consumers retain one primary path; renderers consume StrokeLocalPaths.
		if(_strokeLocalPaths.Count>0)_strokeLocalPoints.AddRange(_strokeLocalPaths[0]);
		_strokeGeometryRevision++;
		Raise(nameof(StrokeLocalPoints));Raise(nameof(StrokeLocalPaths));
	}

	/// <summary>ARGB stroke ink. Setting it clears any gradient.</summary>
	public uint StrokeColorArgb
	{
		get => _strokeColorArgb;
		set
		{	bool solidChanged=SetField(ref _strokeColorArgb,value);
			// As with tint, any solid assignment removes an existing gradient, even when the
			// colour is unchanged.
			bool gradientChanged=_strokeGradientArgb.Count>0;
			if(solidChanged||gradientChanged)
			{	_strokeGradientArgb.Clear();
				_strokeColorBrush=null;
				Raise(nameof(StrokeColorHex));Raise(nameof(StrokeColorBrush));
				Raise(nameof(StrokeGradientArgb));Raise(nameof(HasStrokeGradient));
				// An unset ink kind depends on the colour.
				if(_strokeInkKind is null)Raise(nameof(StrokeInkKind));
			}
		}
	}

	/// <summary>Ordered gradient stops. Empty means the solid colour applies.</summary>
	public IReadOnlyList<uint> StrokeGradientArgb=>_strokeGradientArgb;

	/// <summary>True only for a genuine color gradient (two or more stops).</summary>
	public bool HasStrokeGradient=>_strokeGradientArgb.Count>=2;

	public void SetStrokeGradient(IEnumerable<uint>? values)
	{	List<uint>? normalized=ColorGradientPaint.Normalize(values);
		if(ColorGradientPaint.SequenceEquals(_strokeGradientArgb,normalized))return;
		_strokeGradientArgb.Clear();
		if(normalized!=null)_strokeGradientArgb.AddRange(normalized);
		_strokeColorBrush=null;
		Raise(nameof(StrokeGradientArgb));Raise(nameof(HasStrokeGradient));Raise(nameof(StrokeColorBrush));
	}

	/// <summary>Hex string ("#AARRGGBB") accepted by the eyedropper status line and settings UI.</summary>
	public string StrokeColorHex
	{
		get => $"#{StrokeColorArgb:X8}";
		set { if(TryParseArgbHex(value,out uint v))StrokeColorArgb=v; }
	}

	/// <summary>Live swatch bound by the picker cards; UI thread only.</summary>
	public Brush StrokeColorBrush=>_strokeColorBrush??=
		HasStrokeGradient
			? ColorGradientPaint.CreateBrush(_strokeGradientArgb,
				new Point(0,.5),new Point(1,.5),BrushMappingMode.RelativeToBoundingBox,1d)
			: CreateBrush(StrokeColorArgb);

	/// <summary>Stroke width in pixels (0.1..512).</summary>
	public double StrokeWidthPx
	{
		get => _strokeWidthPx;
		set => SetField(ref _strokeWidthPx,Math.Clamp(value,.1d,512d));
	}

	/// <summary>Smoothing preference, clamped to 0..1.</summary>
	public double StrokeSmoothing
	{
		get => _strokeSmoothing;
		set => SetField(ref _strokeSmoothing,Math.Clamp(value,0d,1d));
	}
}
