/*
 * Holds the editable state of one feedback note placed on the board: its text, position, marker
 * look, author, assignee and resolution, plus display strings derived from them. Each setter
 * normalizes its input before storing it. When SetField reports a change, the setter raises
 * notifications for every derived text that reads the field, so bound views pick up the new
 * strings. SetAuthor, SetAssignee and SetResolved write several related fields as one step.
 * SetAssignee relies on a shared flag so its fields are stored together, instead of the assignee
 * email or name setters clearing the user id. The color preview brush is built on demand and
 * cached until the color changes.
 */
using System.Windows.Media;
using InRef.Foundation;
using InRef.Models;

namespace InRef.ViewModels;

/// <summary>Free-floating feedback note on the shared board.</summary>
public sealed class BoardFeedbackNoteViewModel : ObservableObject
{
    /// <summary>
    /// New notes get a fresh identifier, and the Id setter swaps Guid.Empty for a fresh one, so a
    /// note never holds the empty id.
    /// </summary>
    private Guid _id = Guid.NewGuid();
    private string _body = string.Empty;
    private string _authorUserId = string.Empty;
    private string _authorEmail = string.Empty;
    private string _authorDisplayName = string.Empty;
    private string _assigneeUserId = string.Empty;
    private string _assigneeEmail = string.Empty;
    private string _assigneeDisplayName = string.Empty;
    /// <summary>
    /// Defaults to construction time; the CreatedUtc setter also falls back to the current time
    /// when given a default DateTime.
    /// </summary>
    private DateTime _createdUtc = DateTime.UtcNow;
    private string _resolvedByUserId = string.Empty;
    private string _resolvedByEmail = string.Empty;
    private string _resolvedByDisplayName = string.Empty;
    private uint _colorArgb = DefaultColorArgb;
    private double _markerScale = 1.0;
    private double _x;
    private double _y;
    /// <summary>
    /// True only while SetAssignee runs; the assignee email and name setters check it so they do
    /// not clear AssigneeUserId mid-update.
    /// </summary>
    private bool _settingAssigneeIdentity;

    public const uint DefaultColorArgb = 0xFFFFC928u;

    private bool _isResolved;
    private DateTime? _resolvedUtc;
    private bool _isSelected;
    private FeedbackNoteMarkerStyle _markerStyle;
    private double _markerRotationDegrees;
    private Guid? _parentItemId;
    /// <summary>
    /// Cache for ColorPreviewBrush, reset to null whenever ColorArgb changes so the next read
    /// rebuilds it.
    /// </summary>
    private SolidColorBrush? _colorPreviewBrush;

    public Guid Id
    {
        get => _id;
        set => SetField(ref _id, value == Guid.Empty ? Guid.NewGuid() : value);
    }

    public double X
    {
        get => _x;
        set
        {
            // Deliberately preserve unbounded board coordinates.
            double normalized = double.IsFinite(value) ? value : 0.0;
            // NaN or infinity is stored as 0, so LocationText never formats a non-number;
            // LocationText is raised only when the stored value actually changes.
            if (SetField(ref _x, normalized)) Raise(nameof(LocationText));
        }
    }

    public double Y
    {
        get => _y;
        set
        {
            // Deliberately preserve unbounded board coordinates.
            double normalized = double.IsFinite(value) ? value : 0.0;
            if (SetField(ref _y, normalized)) Raise(nameof(LocationText));
        }
    }

    public string Body
    {
        get => _body;
        set
        {
            // A null body is stored as empty text, which BuildSummary turns into the placeholder;
            // Summary and AccessibilityName both derive from the body, hence the extra
            // notifications.
            if (SetField(ref _body, value ?? string.Empty))
            {
                Raise(nameof(Summary));
                Raise(nameof(AccessibilityName));
            }
        }
    }

    public uint ColorArgb
    {
        get => _colorArgb;
        set
        {
            // An alpha byte of zero is forced to fully opaque, e.g. 0x00123456 is stored as
            // 0xFF123456, so a fully transparent note color cannot be stored; any nonzero alpha is
            // kept as given.
            uint normalized = (value & 0xFF000000u) == 0 ? value | 0xFF000000u : value;
            if (!SetField(ref _colorArgb, normalized)) return;
            // The cached brush is dropped before the notification so bindings re-read a brush
            // built from the new color.
            _colorPreviewBrush = null;
            Raise(nameof(ColorPreviewBrush));
        }
    }

    public FeedbackNoteMarkerStyle MarkerStyle
    {
        get => _markerStyle;
        // Numbers cast to the enum that match no defined member are replaced with the enum's
        // default value.
        set => SetField(ref _markerStyle, Enum.IsDefined(value) ? value : default);
    }

    public double MarkerScale
    {
        get => _markerScale;
        // NaN or infinity resets the scale to 1.0, then the result is clamped to 0.5 to 4.0: 10
        // becomes 4.0 and 0.1 becomes 0.5.
        set => SetField(ref _markerScale, Math.Clamp(double.IsFinite(value) ? value : 1.0, 0.5, 4.0));
    }

    // Normalized onto [-180, 180) so a single canonical angle is stored
    // (45 + 360 and 405 are the same direction on a disc).
    public double MarkerRotationDegrees
    {
        get => _markerRotationDegrees;
        set
        {
            double degrees = double.IsFinite(value) ? value : 0.0;
            // Shifts by 180, wraps into [0, 360) with the double modulo so negative remainders
            // turn positive, then shifts back. Example: 405 gives (585 % 360 + 360) % 360 = 225,
            // minus 180 = 45; -190 gives 350 - 180 = 170; 180 maps to -180.
            double normalized = ((degrees + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            SetField(ref _markerRotationDegrees, normalized);
        }
    }

    public Guid? ParentItemId
    {
        get => _parentItemId;
        // Guid.Empty is treated as no parent and stored as null, so callers only need to check for
        // null.
        set => SetField(ref _parentItemId, value is { } id && id != Guid.Empty ? id : null);
    }

    public Brush ColorPreviewBrush
    {
        get
        {
            if (_colorPreviewBrush is not null)
            {
                return _colorPreviewBrush;
            }

            uint argb = ColorArgb;
            var color = System.Windows.Media.Color.FromArgb(
                (byte)(argb >> 24),
                (byte)(argb >> 16),
                (byte)(argb >> 8),
                (byte)argb);
            _colorPreviewBrush = new SolidColorBrush(color);
            // Freezing makes the brush immutable, so one instance can be handed to every binding
            // and used across threads.
            _colorPreviewBrush.Freeze();
            return _colorPreviewBrush;
        }
    }

    public string AuthorUserId
    {
        get => _authorUserId;
        // Identity setters go through SetIdentityField, which trims input and turns null into
        // empty text.
        set => SetIdentityField(ref _authorUserId, value, nameof(AuthorUserId));
    }

    public string AuthorEmail
    {
        get => _authorEmail;
        set => SetIdentityField(ref _authorEmail, value, nameof(AuthorEmail));
    }

    public string AuthorDisplayName
    {
        get => _authorDisplayName;
        set => SetIdentityField(ref _authorDisplayName, value, nameof(AuthorDisplayName));
    }

    public string AssigneeUserId
    {
        get => _assigneeUserId;
        set => SetIdentityField(ref _assigneeUserId, value, nameof(AssigneeUserId));
    }

    public string AssigneeEmail
    {
        get => _assigneeEmail;
        set
        {
            string normalized = value?.Trim() ?? string.Empty;
            // A direct edit that changes the trimmed email drops the stored user id, so the id is
            // not left paired with a different address. Setting the same address again, even with
            // extra spaces, keeps the id.
            if (!_settingAssigneeIdentity && !string.Equals(_assigneeEmail, normalized, StringComparison.Ordinal))
            {
                AssigneeUserId = string.Empty;
            }

            SetIdentityField(ref _assigneeEmail, normalized, nameof(AssigneeEmail));
        }
    }

    public string AssigneeDisplayName
    {
        get => _assigneeDisplayName;
        set
        {
            string normalized = value?.Trim() ?? string.Empty;
            // Same rule as AssigneeEmail: a hand-edited display name clears AssigneeUserId unless
            // SetAssignee is running.
            if (!_settingAssigneeIdentity && !string.Equals(_assigneeDisplayName, normalized, StringComparison.Ordinal))
            {
                AssigneeUserId = string.Empty;
            }

            SetIdentityField(ref _assigneeDisplayName, normalized, nameof(AssigneeDisplayName));
        }
    }

    public DateTime CreatedUtc
    {
        get => _createdUtc;
        set
        {
            // A default DateTime becomes the current time; non-UTC values are converted by
            // NormalizeUtc.
            DateTime normalized = NormalizeUtc(value, DateTime.UtcNow);
            if (SetField(ref _createdUtc, normalized)) Raise(nameof(CreatedText));
        }
    }

    public bool IsResolved
    {
        get => _isResolved;
        set
        {
            // Status, action label, tooltip and accessibility text all branch on IsResolved, so
            // each is re-raised.
            if (SetField(ref _isResolved, value))
            {
                Raise(nameof(StatusText));
                Raise(nameof(ActionLabel));
                Raise(nameof(ActionToolTip));
                Raise(nameof(AccessibilityName));
            }
        }
    }

    public DateTime? ResolvedUtc
    {
        get => _resolvedUtc;
        set
        {
            // Null stays null, which makes ResolvedText empty; any other value is normalized to
            // UTC the same way as CreatedUtc.
            DateTime? normalized = value is { } dt ? NormalizeUtc(dt, DateTime.UtcNow) : null;
            if (SetField(ref _resolvedUtc, normalized)) Raise(nameof(ResolvedText));
        }
    }

    public string ResolvedByUserId
    {
        get => _resolvedByUserId;
        set => SetResolvedIdentityField(ref _resolvedByUserId, value, nameof(ResolvedByUserId));
    }

    public string ResolvedByEmail
    {
        get => _resolvedByEmail;
        set => SetResolvedIdentityField(ref _resolvedByEmail, value, nameof(ResolvedByEmail));
    }

    public string ResolvedByDisplayName
    {
        get => _resolvedByDisplayName;
        set => SetResolvedIdentityField(ref _resolvedByDisplayName, value, nameof(ResolvedByDisplayName));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// The display name wins, then the email, then the fallback text; e.g. an empty display name
    /// with an email set shows the email.
    /// </summary>
    public string AuthorName => EffectiveName(AuthorDisplayName, AuthorEmail, "Unknown author");
    public string AssigneeName => EffectiveName(AssigneeDisplayName, AssigneeEmail, "Unassigned");
    public string AssignmentText => $"{AuthorName} → {AssigneeName}";
    public string Summary => BuildSummary(Body);
    public string StatusText => IsResolved ? "Resolved" : "Open";
    public string ActionLabel => IsResolved ? "Reopen" : "Resolve";
    public string ActionToolTip => IsResolved ? "Reopen this feedback note" : "Resolve this feedback note";
    /// <summary>
    /// Converted to local time and formatted with the short "g" pattern of the current culture.
    /// </summary>
    public string CreatedText => CreatedUtc.ToLocalTime().ToString("g");
    public string ResolvedText => ResolvedUtc is null
        ? string.Empty
        : $"Resolved by {EffectiveName(ResolvedByDisplayName, ResolvedByEmail, "a user")} on {ResolvedUtc.Value.ToLocalTime():g}";
    /// <summary>
    /// The 0 format rounds both coordinates to whole numbers for display only; the stored values
    /// keep their fractions.
    /// </summary>
    public string LocationText => $"Board position {X:0}, {Y:0}";
    public string AccessibilityName => $"{StatusText} note. {Summary}. {AssignmentText}";

    public void SetAuthor(BoardNoteIdentity identity)
    {
        AuthorUserId = identity.UserId;
        AuthorEmail = identity.Email;
        // No flag is needed here because the author setters never clear the author user id.
        AuthorDisplayName = identity.EffectiveDisplayName;
    }

    public void SetAssignee(BoardNoteIdentity identity)
    {
        // The flag is set before the writes and reset in finally, so an exception cannot leave it
        // on and disable id clearing for later edits.
        _settingAssigneeIdentity = true;
        try
        {
            // UserId is written first; without the flag, the email and name writes that follow
            // would see changed values and erase it again.
            AssigneeUserId = identity.UserId;
            AssigneeEmail = identity.Email;
            AssigneeDisplayName = identity.DisplayName?.Trim() ?? string.Empty;
        }
        finally
        {
            _settingAssigneeIdentity = false;
        }
    }

    public void SetResolved(bool resolved, BoardNoteIdentity actor, DateTime utcNow)
    {
        // The flag is set first and the timestamp and resolver fields follow; reopening clears all
        // four, so ResolvedText becomes empty.
        IsResolved = resolved;
        if (resolved)
        {
            // A default utcNow is replaced with the current time; the ResolvedUtc setter
            // normalizes again, which leaves a UTC value unchanged.
            ResolvedUtc = NormalizeUtc(utcNow, DateTime.UtcNow);
            ResolvedByUserId = actor.UserId;
            ResolvedByEmail = actor.Email;
            ResolvedByDisplayName = actor.EffectiveDisplayName;
        }
        else
        {
            ResolvedUtc = null;
            ResolvedByUserId = string.Empty;
            ResolvedByEmail = string.Empty;
            ResolvedByDisplayName = string.Empty;
        }
    }

    private void SetIdentityField(ref string field, string? value, string propertyName)
    {
        // Any change to an author or assignee field re-raises all four name-derived texts, since
        // the helper is shared by both people's fields.
        if (!SetField(ref field, value?.Trim() ?? string.Empty, propertyName)) return;
        Raise(nameof(AuthorName));
        Raise(nameof(AssigneeName));
        Raise(nameof(AssignmentText));
        Raise(nameof(AccessibilityName));
    }

    private void SetResolvedIdentityField(ref string field, string? value, string propertyName)
    {
        // Resolver fields only feed ResolvedText, so that is the one extra notification.
        if (SetField(ref field, value?.Trim() ?? string.Empty, propertyName)) Raise(nameof(ResolvedText));
    }

    /// <summary>
    /// Returns the fallback for default(DateTime). UTC values pass through, while Local and
    /// Unspecified values go through ToUniversalTime, which treats Unspecified as local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value, DateTime fallback)
        => value == default
            ? fallback
            : value.Kind == DateTimeKind.Utc
                ? value
                : value.ToUniversalTime();

    private static string EffectiveName(string? displayName, string? email, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(displayName)) return displayName.Trim();
        return string.IsNullOrWhiteSpace(email) ? fallback : email.Trim();
    }

    private static string BuildSummary(string? body)
    {
        // Line breaks become spaces, then the loop keeps replacing double spaces until none
        // remain; tabs are left as they are.
        string normalized = (body ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
        while (normalized.Contains("  ", StringComparison.Ordinal)) normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        // Empty or whitespace-only bodies get the placeholder text.
        if (normalized.Length == 0) return "Untitled feedback";
        // Long text keeps 89 characters plus an ellipsis, so a 100-character body becomes exactly
        // 92 characters, the same cap as untruncated text.
        return normalized.Length <= 92 ? normalized : normalized[..89] + "...";
    }
}
