/*
 * Stores a video marker as a time in seconds with an optional label and formats both for display.
 */
namespace InRef.ViewModels;

public sealed class VideoTimestampMarker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Seconds { get; set; }
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Negative times show as 0:00. Under an hour the format is m:ss, otherwise h:mm:ss, so 65
    /// gives "1:05" and 3725 gives "1:02:05". A non-blank label is trimmed and added after two
    /// spaces.
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, Seconds));
            string time = span.TotalHours >= 1
                ? span.ToString(@"h\:mm\:ss")
                : span.ToString(@"m\:ss");
            return string.IsNullOrWhiteSpace(Label) ? time : $"{time}  {Label.Trim()}";
        }
    }
}
