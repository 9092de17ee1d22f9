/*
 * Backs the tool-options bar for a single selected 3D model. It captures that item once at
 * construction and exposes render mode, lighting, orbit, parallax and material textures as
 * bindable properties. Edits other than MaterialName first pass through EnsureTargetInspection,
 * which confirms the captured item is still the sole selection and opens its inspection window if
 * needed. Only then is the change forwarded to the owning MainViewModel and the matching
 * notifications raised. Material edits clone the current settings, change one field and hand the
 * copy to ApplyActiveModelMaterial. ModelTextureSlotViewModel holds one preview per slot and loads
 * thumbnails asynchronously, discarding results that arrive after the slot's path has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.ViewModels;

public sealed class Model3DOptionsBarContext : ObservableObject, IToolOptionsBarContent
{
    private readonly MainViewModel _owner;
    private readonly ImageItemViewModel? _item;
    private readonly ModelTextureSlotViewModel[] _textureSlots;
    private string _materialName;

    public Model3DOptionsBarContext(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // The selection is captured once. Later selection changes do not retarget this context,
        // which is why EnsureTargetInspection re-checks it before each edit.
        _item = owner.Board.SelectionCount == 1 ? owner.Board.SelectedItem : null;
        // Non-model items are dropped here, so _item is null unless exactly one model is selected;
        // the getters below then fall back to their defaults.
        _item = _item?.IsModel == true ? _item : null;
        _materialName = _item?.ModelMaterial.Name ?? "Material";
        // Slot order matters: RefreshTextureSlots writes paths by index, so index 0 must stay
        // BaseColor and index 5 Emissive, matching this array.
        _textureSlots =
        [
            new ModelTextureSlotViewModel("BaseColor", "Colour"),
            new ModelTextureSlotViewModel("Normal", "Normal"),
            new ModelTextureSlotViewModel("Roughness", "Roughness"),
            new ModelTextureSlotViewModel("Metallic", "Metallic"),
            new ModelTextureSlotViewModel("Opacity", "Opacity"),
            new ModelTextureSlotViewModel("Emissive", "Emissive")
        ];
        RefreshTextureSlots();
    }

    public bool CanEditModel => _item?.CanInspectModel == true;
    /// <summary>
    /// The mode setters act only on true. In a group of mutually exclusive toggles the one being
    /// switched off receives false, and ignoring it avoids a second mode change. SetMode then
    /// raises all four flags so the other toggles clear.
    /// </summary>
    public bool IsLit
    {
        get => _item?.ModelRenderMode == Model3DRenderMode.Lit;
        set
        {
            if (value)
            {
                SetMode(Model3DRenderMode.Lit);
            }
        }
    }

    public bool IsClay
    {
        get => _item?.ModelRenderMode == Model3DRenderMode.Clay;
        set
        {
            if (value)
            {
                SetMode(Model3DRenderMode.Clay);
            }
        }
    }

    public bool IsWireframe
    {
        get => _item?.ModelRenderMode == Model3DRenderMode.Wireframe;
        set
        {
            if (value)
            {
                SetMode(Model3DRenderMode.Wireframe);
            }
        }
    }

    public bool IsSolidWire
    {
        get => _item?.ModelRenderMode == Model3DRenderMode.SolidWire;
        set
        {
            if (value)
            {
                SetMode(Model3DRenderMode.SolidWire);
            }
        }
    }

    // The perpetual orbit is a viewport camera mode owned by the item's
    // inspection window rather than serialized object state. Enabling it
    // creates/targets that window; disabling only applies to the already
    // targeted window so ordinary render switches cannot accidentally open the
    // wrong model after a selection change.
    public bool AutoOrbit
    {
        get => _owner.IsModelInspectorOpenFor(_item) && _owner.ModelAutoOrbitEnabled;
        set
        {
            if (value)
            {
                if (!EnsureTargetInspection())
                {
                    return;
                }
            }
            else if (!_owner.IsModelInspectorOpenFor(_item))
            {
                return;
            }

            _owner.ModelAutoOrbitEnabled = value;
            Raise(nameof(AutoOrbit));
        }
    }
    public bool ThreePointLighting
    {
        // With no model selected, three-point lighting and keep-in-frame show as on (?? true),
        // while orbit light shows as off (== true).
        get => _item?.ModelThreePointLightingEnabled ?? true;
        set
        {
            if (!EnsureTargetInspection())
            {
                return;
            }

            _owner.SetActiveModelThreePointLighting(value);
            Raise(nameof(ThreePointLighting));
        }
    }

    public bool OrbitLight
    {
        get => _item?.ModelOrbitLightEnabled == true;
        set
        {
            if (!EnsureTargetInspection())
            {
                return;
            }

            _owner.SetActiveModelOrbitLight(value);
            Raise(nameof(OrbitLight));
        }
    }

    public bool KeepInFrame
    {
        get => _item?.ModelKeepInFrameEnabled ?? true;
        set
        {
            if (!EnsureTargetInspection())
            {
                return;
            }

            _owner.SetActiveModelKeepInFrame(value);
            Raise(nameof(KeepInFrame));
        }
    }

    public bool ParallaxOcclusion
    {
        get => Material.ParallaxOcclusionEnabled;
        set
        {
            if (!EnsureTargetInspection())
            {
                return;
            }

            if (Material.ParallaxOcclusionEnabled == value)
            {
                return;
            }

            // Cloning first means the item's current ModelMaterial instance is not changed in
            // place; the owner receives a whole new settings object.
            ModelMaterialSettings material = Material.Clone();
            material.ParallaxOcclusionEnabled = value;
            _owner.ApplyActiveModelMaterial(material);
            Raise(nameof(ParallaxOcclusion));
        }
    }

    public double ParallaxDepth
    {
        get
        {
            double value = Material.ParallaxDepth;
            // Out-of-range depths are shown clamped to 0..0.25, and NaN or infinity shows as 0.08.
            // The setter applies the same rule, so 0.4 is stored as 0.25 and -1 as 0.
            return double.IsFinite(value) ? Math.Clamp(value, 0.0, 0.25) : 0.08;
        }
        set
        {
            if (!EnsureTargetInspection())
            {
                return;
            }

            double normalized = double.IsFinite(value) ? Math.Clamp(value, 0.0, 0.25) : 0.08;
            // Differences below 0.0001 count as no change, so re-setting the clamped value does
            // not reapply the material.
            if (Math.Abs(Material.ParallaxDepth - normalized) < 0.0001)
            {
                return;
            }

            ModelMaterialSettings material = Material.Clone();
            material.ParallaxDepth = normalized;
            _owner.ApplyActiveModelMaterial(material);
            Raise(nameof(ParallaxDepth));
        }
    }

    public string MeshLabel => _item?.ModelDisplayLabel ?? "Mesh";

    /// <summary>
    /// Without a model, each read returns a fresh default ModelMaterialSettings, so nothing written
    /// to it is kept.
    /// </summary>
    public ModelMaterialSettings Material => _item?.ModelMaterial ?? new ModelMaterialSettings();

    public IReadOnlyList<ModelMaterialSettings> SavedMaterials => _owner.GetSavedModelMaterials();
    public bool HasSavedMaterials => SavedMaterials.Count > 0;

    public IReadOnlyList<ModelTextureSlotViewModel> TextureSlots => _textureSlots;

    public string MaterialName
    {
        get => _materialName;
        set => SetField(ref _materialName, value ?? string.Empty);
    }

    /// <summary>
    /// Slots load one at a time. ConfigureAwait(true) resumes on the captured context, so each
    /// slot's notifications are raised where the await began. Cancellation is checked before each
    /// slot and also passed into each load.
    /// </summary>
    public async Task LoadTextureThumbnailsAsync(CancellationToken cancellationToken)
    {
        foreach (ModelTextureSlotViewModel slot in _textureSlots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await slot.LoadThumbnailAsync(cancellationToken).ConfigureAwait(true);
        }
    }

    public Task<bool> ReplaceMeshAsync(BuiltInModelPrimitive primitive)
    {
        return EnsureTargetInspection()
            ? _owner.ReplaceActiveModelWithBuiltInAsync(primitive, CancellationToken.None)
            : Task.FromResult(false);
    }

    public Task<bool> ImportMeshAsync()
    {
        return EnsureTargetInspection()
            ? _owner.ChooseAndReplaceActiveModelAsync(CancellationToken.None)
            : Task.FromResult(false);
    }

    /// <summary>
    /// Slot keys map to material path fields, and a null path becomes empty, which clears that
    /// texture. An unknown key returns before anything is applied. Height and AmbientOcclusion are
    /// written to the material but have no entry among the six slots, so only the material
    /// notifications reflect them.
    /// </summary>
    public void SetTexture(string slot, string path)
    {
        if (!EnsureTargetInspection())
        {
            return;
        }

        var material = Material.Clone();
        path ??= string.Empty;
        switch (slot)
        {
            case "BaseColor": material.BaseColorPath = path; break;
            case "Normal": material.NormalPath = path; break;
            case "Height": material.HeightPath = path; break;
            case "Roughness": material.RoughnessPath = path; break;
            case "Metallic": material.MetallicPath = path; break;
            case "Emissive": material.EmissivePath = path; break;
            case "Opacity": material.OpacityPath = path; break;
            case "AmbientOcclusion": material.AmbientOcclusionPath = path; break;
            default: return;
        }

        _owner.ApplyActiveModelMaterial(material);
        RefreshTextureSlots();
        RaiseMaterialProperties();
    }

    public void ApplySavedMaterial(ModelMaterialSettings? material)
    {
        if (material is null || !EnsureTargetInspection())
        {
            return;
        }

        // The field is set directly rather than through MaterialName, and its notification is
        // raised after the material has been applied.
        _materialName = material.Name;
        _owner.ApplyActiveModelMaterial(material);
        RefreshTextureSlots();
        Raise(nameof(MaterialName));
        RaiseMaterialProperties();
    }

    public void SaveMaterial()
    {
        if (!EnsureTargetInspection())
        {
            return;
        }

        // Saves under the current MaterialName text, then refreshes the saved list so
        // HasSavedMaterials can turn from false to true.
        _owner.SaveActiveModelMaterial(MaterialName);
        Raise(nameof(SavedMaterials));
        Raise(nameof(HasSavedMaterials));
    }

    public void ResetView()
    {
        if (EnsureTargetInspection())
        {
            _owner.RequestResetActiveModelView();
        }
    }

    /// <summary>
    /// Close never opens an inspector. Unlike the editing paths through EnsureTargetInspection, it
    /// acts only when one is already open for this item.
    /// </summary>
    public void Close()
    {
        if (_owner.IsModelInspectorOpenFor(_item))
        {
            _owner.RequestCloseActiveModelInspection();
        }
    }

    /// <summary>
    /// Writes the owner's active-model mode; the mode getters read the value back from the item.
    /// </summary>
    private void SetMode(Model3DRenderMode mode)
    {
        if (!EnsureTargetInspection())
        {
            return;
        }

        _owner.ActiveModelRenderMode = mode;
        Raise(nameof(IsLit));
        Raise(nameof(IsClay));
        Raise(nameof(IsWireframe));
        Raise(nameof(IsSolidWire));
    }

    /// <summary>
    /// Checks run in order and stop at the first failure. The item must be inspectable, the only
    /// selection, the same instance and still on the board. Only then, and only if no inspector is
    /// open for it, is RequestInspectModel called, and its result decides whether the edit goes
    /// ahead. Example: if a second item has since been selected, SelectionCount is 2 and the edit
    /// is dropped without opening anything.
    /// </summary>
    private bool EnsureTargetInspection()
    {
        return _item is not null
            && _item.CanInspectModel
            && _owner.Board.SelectionCount == 1
            && ReferenceEquals(_owner.Board.SelectedItem, _item)
            && _owner.Board.Items.Contains(_item)
            && (_owner.IsModelInspectorOpenFor(_item) || _owner.RequestInspectModel(_item));
    }

    /// <summary>
    /// Re-reads the item's state into the slots and notifies the item-derived properties. The
    /// render-mode flags and AutoOrbit are not raised here.
    /// </summary>
    public void Refresh()
    {
        RefreshTextureSlots();
        Raise(nameof(CanEditModel));
        Raise(nameof(MeshLabel));
        Raise(nameof(SavedMaterials));
        Raise(nameof(HasSavedMaterials));
        Raise(nameof(ThreePointLighting));
        Raise(nameof(OrbitLight));
        Raise(nameof(KeepInFrame));
        RaiseMaterialProperties();
    }

    private void RaiseMaterialProperties()
    {
        Raise(nameof(Material));
        Raise(nameof(TextureSlots));
        Raise(nameof(ParallaxOcclusion));
        Raise(nameof(ParallaxDepth));
    }

    /// <summary>
    /// SetSourcePath ignores a path that matches the current one apart from case, so an unchanged
    /// material keeps the thumbnails already loaded.
    /// </summary>
    private void RefreshTextureSlots()
    {
        ModelMaterialSettings material = Material;
        _textureSlots[0].SetSourcePath(material.BaseColorPath);
        _textureSlots[1].SetSourcePath(material.NormalPath);
        _textureSlots[2].SetSourcePath(material.RoughnessPath);
        _textureSlots[3].SetSourcePath(material.MetallicPath);
        _textureSlots[4].SetSourcePath(material.OpacityPath);
        _textureSlots[5].SetSourcePath(material.EmissivePath);
    }
}

// A stable, observable texture slot. The material path is the change-identity
// key, so a stale thumbnail load is dropped when the path changes meanwhile.
public sealed class ModelTextureSlotViewModel : ObservableObject
{
    private string _sourcePath = string.Empty;
    private BitmapSource? _thumbnail;
    private bool _isLoading;
    private bool _isUnavailable;
    private int _sourceGeneration;

    public ModelTextureSlotViewModel(string slotKey, string label)
    {
        SlotKey = slotKey;
        Label = label;
        // Automation identifiers come from the label; for example, the label Colour yields
        // ToolOptions.Model3D.Texture.Colour plus its .Thumbnail and .Label variants.
        AutomationId = "ToolOptions.Model3D.Texture." + label;
    }

    public string SlotKey { get; }
    public string Label { get; }
    public string AutomationId { get; }
    public string ThumbnailAutomationId => AutomationId + ".Thumbnail";
    public string LabelAutomationId => AutomationId + ".Label";
    public string AutomationName => Label + " texture slot";
    public BitmapSource? Thumbnail => _thumbnail;
    public bool HasAssignedTexture => !string.IsNullOrWhiteSpace(_sourcePath);
    public bool HasThumbnail => _thumbnail is not null;
    public bool IsLoading => _isLoading;
    public bool IsUnavailable => _isUnavailable;
    /// <summary>
    /// Three cases: with no path it asks for a texture; a failed preview offers replacement;
    /// otherwise it offers replace or right-click to clear.
    /// </summary>
    public string ToolTipText => !HasAssignedTexture
        ? "Choose " + Label + " texture"
        : IsUnavailable ? Label + " texture preview unavailable - click to replace" : "Replace " + Label + " texture - right-click to clear";

    /// <summary>
    /// Paths compare without regard to case. A real change increments _sourceGeneration and clears
    /// the thumbnail and load flags, so a load already in flight sees a different generation and
    /// discards its result.
    /// </summary>
    internal void SetSourcePath(string? path)
    {
        string normalized = path ?? string.Empty;
        if (string.Equals(_sourcePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _sourcePath = normalized;
        _sourceGeneration++;
        _thumbnail = null;
        _isLoading = false;
        _isUnavailable = false;
        RaiseState();
    }

    internal async Task LoadThumbnailAsync(CancellationToken cancellationToken)
    {
        // Path and generation are captured before the first await so they can be compared with the
        // slot's state when the load finishes.
        string path = _sourcePath;
        int generation = _sourceGeneration;
        // Nothing to do for an empty slot or one that already has a thumbnail. SetSourcePath
        // clears the thumbnail, which allows loading again.
        if (string.IsNullOrWhiteSpace(path) || _thumbnail is not null)
        {
            return;
        }

        _isLoading = true;
        _isUnavailable = false;
        Raise(nameof(IsLoading)); Raise(nameof(IsUnavailable)); Raise(nameof(ToolTipText));

        BitmapSource? thumbnail = null;
        try
        {
            const int thumbnailMax = 64;
            // The file must exist, and its header size must be readable and within the
            // bounded-ingress limits. Otherwise thumbnail stays null and the slot ends up marked
            // unavailable.
            if (System.IO.File.Exists(path) &&
                WicDecode.TryReadPixelSize(path, out int sourceWidth, out int sourceHeight, out _) &&
                BoundedImageIngressPolicy.IsGeometryWithinBounds(sourceWidth, sourceHeight))
            {
                int decodeWidth = BoundedImageIngressPolicy.GetOrientationSafeDecodeWidth(
                    sourceWidth,
                    sourceHeight,
                    thumbnailMax);
                BitmapSource decoded = await WicDecode
                    .DecodeToWidthAsync(path, decodeWidth, cancellationToken)
                    .ConfigureAwait(true);
                // A decode that returns the failure placeholder is treated as having no thumbnail.
                if (!WicDecode.IsFailurePlaceholder(decoded))
                {
                    thumbnail = CreateDetachedThumbnail(decoded, thumbnailMax);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the method returns without publishing a result.
            return;
        }
        catch
        {
            // Any other failure becomes a missing thumbnail, which is published below as
            // unavailable.
            thumbnail = null;
        }

        // The result is dropped if the load was cancelled or the path changed during decoding. The
        // generation check also catches a change that later returned to the same path.
        if (cancellationToken.IsCancellationRequested || generation != _sourceGeneration ||
            !string.Equals(path, _sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _thumbnail = thumbnail;
        _isLoading = false;
        _isUnavailable = thumbnail is null;
        RaiseState();
    }

    private static BitmapSource CreateDetachedThumbnail(BitmapSource source, int maximumEdge)
    {
        // The scale keeps the longer edge at most maximumEdge. Example: 256×128 with maximum 64
        // gives scale 0.25 and a 64×32 result; smaller sources keep their size.
        int edge = Math.Max(source.PixelWidth, source.PixelHeight);
        BitmapSource scaled = source;
        if (edge > maximumEdge)
        {
            double scale = (double)maximumEdge / edge;
            var transformed = new System.Windows.Media.Imaging.TransformedBitmap(
                source,
                new System.Windows.Media.ScaleTransform(scale, scale));
            transformed.Freeze();
            scaled = transformed;
        }

        // Copying into a WriteableBitmap gives the thumbnail its own pixel buffer, separate from
        // the decoded source. Freezing makes it read-only and usable across threads.
        var result = new WriteableBitmap(scaled);
        result.Freeze();
        return result;
    }

    private void RaiseState()
    {
        Raise(nameof(Thumbnail)); Raise(nameof(HasAssignedTexture)); Raise(nameof(HasThumbnail));
        Raise(nameof(IsLoading)); Raise(nameof(IsUnavailable)); Raise(nameof(ToolTipText));
    }
}
