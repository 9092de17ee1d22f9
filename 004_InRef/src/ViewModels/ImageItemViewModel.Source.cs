namespace InRef.ViewModels;

/// <summary>The item's source file as the packing and export code name it, and the board that holds it.</summary>
public sealed partial class ImageItemViewModel
{
    /// <summary>The board this item is on; set while the board holds it.</summary>
    public BoardViewModel? Owner { get; internal set; }

    /// <summary>The item's title is its name.</summary>
    public string Title => Name;

    public string SourcePath => Path;

    /// <summary>The source path as a full path; empty when there is none or it is malformed.</summary>
    public string NormalizedSourcePath
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Path))
                return string.Empty;
            try
            {
                return System.IO.Path.GetFullPath(Path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
            {
                return string.Empty;
            }
        }
    }

    public long SourceLastWriteTicks => SourceStamp.LastWriteTicks;

    public long SourceFileSize => SourceStamp.FileSize;

    /// <summary>The pixel size an export of this item has, such as "1920 × 1080".</summary>
    public string GetExportSizeLabel() => $"{PixelWidth} × {PixelHeight}";
}
