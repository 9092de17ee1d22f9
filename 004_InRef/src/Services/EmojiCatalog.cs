/*
 * Builds a fixed, in-memory icon catalog from grouped tuples, then derives a flat list, lookup
 * tables by id and by glyph, and a catalog-order index from it during static initialization.
 * Search filters icons so that every whitespace-separated term matches, either as a raw substring
 * or after stripping non-alphanumerics. GetPickerIcons ranks those matches by how closely the name
 * fits, then by stored use counts, recent-use position and catalog position. RememberRecent writes
 * the use counts and the recent list that the picker ranking and GetRecentIcons later read back
 * through UserPreferencesService.Current.
 */
using InRef.Models;
using System.Collections.Generic;
using System.Linq;

namespace InRef.Services;

/// <summary>
/// Provides the built-in icon placeholder catalog and recent-icon state.
/// </summary>
public static class EmojiCatalog
{
    /// <summary>
    /// Gets the first icon category as a safe fallback.
    /// </summary>
    public static EmojiCategory DefaultCategory => Categories.Count > 0
        ? Categories[0]
        : new EmojiCategory("all", "All", "⭐", System.Array.Empty<IconEntry>());

    /// <summary>
    /// One icon entry in the catalog, with its glyph, name, category and search keywords.
    /// </summary>
    public sealed class IconEntry
    {
        /// <summary>
        /// Both search strings are computed once here, so every search reads precomputed text
        /// instead of rebuilding it per query.
        /// </summary>
        public IconEntry(string id, string glyph, string name, string categoryId, string categoryName, string keywords)
        {
            Id = id;
            Glyph = glyph;
            Name = name;
            CategoryId = categoryId;
            CategoryName = categoryName;
            Keywords = keywords;
            // Joins id, glyph, name, category id, category name and keywords with single spaces. A
            // term can therefore match any of these fields, including the full "placeholder." id
            // prefix that every catalog entry carries.
            SearchText = string.Join(' ', id, glyph, name, categoryId, categoryName, keywords);
            // Holds the same text reduced to lower-case letters and digits. A query such as
            // "lightbulb" can then still find the entry named "Light bulb".
            SearchTextCompact = CompactSearchText(SearchText);
        }

        /// <summary>
        /// The id is compared case-insensitively by the lookups and ranking below.
        /// </summary>
        public string Id { get; }
        /// <summary>
        /// The glyph is matched ordinally by FindByGlyph, so variant code-unit sequences of
        /// similar-looking glyphs count as different keys.
        /// </summary>
        public string Glyph { get; }
        public string Name { get; }
        public string CategoryId { get; }
        public string CategoryName { get; }
        /// <summary>
        /// Keywords are space-separated words. The relevance tier for keywords tests each query
        /// term as a substring of this whole string, not word by word.
        /// </summary>
        public string Keywords { get; }
        public string SearchText { get; }
        public string SearchTextCompact { get; }
        /// <summary>
        /// Shows only the name when there are no keywords; otherwise the keywords go on a second
        /// line.
        /// </summary>
        public string ToolTipText => string.IsNullOrWhiteSpace(Keywords) ? Name : $"{Name}\n{Keywords}";
        /// <summary>
        /// Derived from the id, so it is unique per entry as long as ids are unique.
        /// </summary>
        public string AutomationId => $"IconPicker.Item.{Id}";

        /// <summary>
        /// Gets the default tint palette for this icon.
        /// </summary>
        public IconTintPalette DefaultTintPalette => IconVectorArtwork.GetDefaultPalette(this);
    }

    /// <summary>
    /// A named group of entries with the glyph used for its tab.
    /// </summary>
    public sealed class EmojiCategory
    {
        public EmojiCategory(string id, string name, string tabGlyph, IReadOnlyList<IconEntry> entries)
        {
            Id = id;
            Name = name;
            TabGlyph = tabGlyph;
            Entries = entries;
            // Copies the glyphs out once, in entry order, so Emojis always lines up index by index
            // with Entries.
            Emojis = entries.Select(entry => entry.Glyph).ToArray();
        }

        public string Id { get; }
        public string Name { get; }
        public string TabGlyph { get; }
        /// <summary>
        /// Returns the same value as TabGlyph.
        /// </summary>
        public string HeaderEmoji => TabGlyph;
        public IReadOnlyList<IconEntry> Entries { get; }
        public IReadOnlyList<string> Emojis { get; }
    }

    /// <summary>
    /// Expands compact (Id, Glyph, Name, Keywords) tuples into entries that carry their category id
    /// and name.
    /// </summary>
    private static EmojiCategory Category(
        string id,
        string name,
        string tabGlyph,
        params (string Id, string Glyph, string Name, string Keywords)[] entries)
    {
        // The full id is "placeholder.{category}.{local id}", so local ids only need to be unique
        // within one category. For example, "radio" appears in both media and shapes and yields
        // placeholder.media.radio and placeholder.shapes.radio.
        var icons = entries
            .Select(entry => new IconEntry($"placeholder.{id}.{entry.Id}", entry.Glyph, entry.Name, id, name, entry.Keywords))
            .ToArray();

        // Entries keep the tuple order, and that order feeds both AllIcons and the catalog order
        // used as the last sort key.
        return new EmojiCategory(id, name, tabGlyph, icons);
    }

    /// <summary>
    /// The static placeholder catalog, grouped by category.
    /// </summary>
    public static readonly IReadOnlyList<EmojiCategory> Categories =
    [
        Category("essentials", "Essentials", "⭐",
            ("star", "⭐", "Star", "favorite rating featured important"),
            ("sparkles", "✨", "Sparkles", "magic new shine special"),
            ("heart", "❤️", "Heart", "love like favorite"),
            ("fire", "🔥", "Fire", "hot popular urgent"),
            ("target", "🎯", "Target", "goal objective focus"),
            ("light-bulb", "💡", "Light bulb", "idea insight tip"),
            ("pushpin", "📌", "Pushpin", "pin attach remember"),
            ("location-pin", "📍", "Location pin", "place map marker"),
            ("bookmark", "🔖", "Bookmark", "save mark reference"),
            ("label", "🏷️", "Label", "tag price metadata"),
            ("link", "🔗", "Link", "chain url connect"),
            ("lock", "🔒", "Locked", "secure private closed"),
            ("unlock", "🔓", "Unlocked", "open public access"),
            ("key", "🔑", "Key", "access password unlock"),
            ("bell", "🔔", "Bell", "notification alert reminder"),
            ("calendar", "📅", "Calendar", "date schedule event"),
            ("clock", "🕒", "Clock", "time deadline recent"),
            ("rocket", "🚀", "Rocket", "launch fast project"),
            ("compass", "🧭", "Compass", "navigate direction explore"),
            ("gift", "🎁", "Gift", "present reward surprise"),
            ("trophy", "🏆", "Trophy", "award winner achievement"),
            ("gem", "💎", "Gem", "premium valuable diamond"),
            ("crown", "👑", "Crown", "top royal leader"),
            ("magic-wand", "🪄", "Magic wand", "effect transform generate")),

        Category("status", "Status", "✅",
            ("check", "✅", "Complete", "check success done approved"),
            ("cross", "❌", "Failed", "cross error remove rejected"),
            ("warning", "⚠️", "Warning", "caution risk alert"),
            ("information", "ℹ️", "Information", "info help details"),
            ("question", "❓", "Question", "help unknown query"),
            ("important", "❗", "Important", "exclamation urgent priority"),
            ("prohibited", "🚫", "Prohibited", "blocked forbidden no"),
            ("stop", "⛔", "Stop", "blocked restricted halt"),
            ("new", "🆕", "New", "fresh recently added"),
            ("ok", "🆗", "OK", "accepted confirmed"),
            ("soon", "🔜", "Coming soon", "later upcoming planned"),
            ("repeat", "🔁", "Repeat", "again loop recurring"),
            ("recycle", "♻️", "Recycle", "reuse refresh sustainable"),
            ("green-circle", "🟢", "Green status", "online ready healthy go"),
            ("yellow-circle", "🟡", "Yellow status", "waiting attention pending"),
            ("red-circle", "🔴", "Red status", "offline error blocked stop"),
            ("blue-circle", "🔵", "Blue status", "active information"),
            ("orange-circle", "🟠", "Orange status", "review caution"),
            ("purple-circle", "🟣", "Purple status", "special custom"),
            ("white-circle", "⚪", "Empty status", "neutral inactive"),
            ("black-circle", "⚫", "Filled status", "dark inactive"),
            ("hourglass", "⏳", "In progress", "waiting loading time"),
            ("construction", "🚧", "Under construction", "work progress building"),
            ("hundred", "💯", "One hundred", "complete perfect score")),

        Category("actions", "Actions", "⚙️",
            ("settings", "⚙️", "Settings", "gear preferences configure"),
            ("tools", "🛠️", "Tools", "build edit repair"),
            ("hammer", "🔨", "Hammer", "build make repair"),
            ("wrench", "🔧", "Wrench", "fix maintenance settings"),
            ("screwdriver", "🪛", "Screwdriver", "fix tool maintenance"),
            ("magnet", "🧲", "Magnet", "snap attract connect"),
            ("scissors", "✂️", "Cut", "scissors trim split"),
            ("pencil", "✏️", "Edit", "pencil write rename"),
            ("pen", "🖊️", "Pen", "draw sign write"),
            ("paintbrush", "🖌️", "Paint", "brush style color"),
            ("palette", "🎨", "Palette", "color art design"),
            ("search", "🔍", "Search", "find inspect zoom"),
            ("zoom", "🔎", "Zoom", "search magnify inspect"),
            ("save", "💾", "Save", "disk store persist"),
            ("delete", "🗑️", "Delete", "trash remove discard"),
            ("package", "📦", "Package", "box bundle archive"),
            ("download", "📥", "Download", "import receive inbox"),
            ("upload", "📤", "Upload", "export send outbox"),
            ("refresh", "🔄", "Refresh", "reload sync rotate"),
            ("shuffle", "🔀", "Shuffle", "random mix reorder"),
            ("plus", "➕", "Add", "plus create new"),
            ("minus", "➖", "Remove", "minus subtract reduce"),
            ("multiply", "✖️", "Multiply", "close times clear"),
            ("divide", "➗", "Divide", "split ratio")),

        Category("arrows", "Arrows", "➡️",
            ("arrow-left", "⬅️", "Left arrow", "back previous west"),
            ("arrow-right", "➡️", "Right arrow", "next forward east"),
            ("arrow-up", "⬆️", "Up arrow", "north increase top"),
            ("arrow-down", "⬇️", "Down arrow", "south decrease bottom"),
            ("arrow-up-left", "↖️", "Up-left arrow", "north west diagonal"),
            ("arrow-up-right", "↗️", "Up-right arrow", "north east diagonal"),
            ("arrow-down-right", "↘️", "Down-right arrow", "south east diagonal"),
            ("arrow-down-left", "↙️", "Down-left arrow", "south west diagonal"),
            ("arrow-turn-up", "⤴️", "Turn up", "curve return"),
            ("arrow-turn-down", "⤵️", "Turn down", "curve return"),
            ("arrow-left-right", "↔️", "Left-right arrow", "horizontal resize both"),
            ("arrow-up-down", "↕️", "Up-down arrow", "vertical resize both"),
            ("arrows-clockwise", "🔃", "Clockwise arrows", "reload cycle rotate"),
            ("back", "🔙", "Back", "previous return"),
            ("end", "🔚", "End", "finish last"),
            ("on", "🔛", "On", "enabled active"),
            ("soon-arrow", "↪️", "Curved right arrow", "next forward return curve"),
            ("top", "🔝", "Top", "first highest"),
            ("triangle-up", "🔼", "Move up", "sort increase"),
            ("triangle-down", "🔽", "Move down", "sort decrease"),
            ("fast-up", "⏫", "Fast up", "raise top"),
            ("fast-down", "⏬", "Fast down", "lower bottom"),
            ("next-track", "⏭️", "Next", "skip forward"),
            ("previous-track", "⏮️", "Previous", "skip back")),

        Category("files", "Files & notes", "📁",
            ("folder", "📁", "Folder", "directory collection closed"),
            ("open-folder", "📂", "Open folder", "directory browse"),
            ("document", "📄", "Document", "file page paper"),
            ("document-folded", "📃", "Page", "document scroll file"),
            ("pages", "📑", "Tabbed pages", "bookmarks documents"),
            ("clipboard", "📋", "Clipboard", "copy list checklist"),
            ("memo", "📝", "Memo", "note write document"),
            ("notebook", "📓", "Notebook", "notes journal"),
            ("ledger", "📒", "Ledger", "book records"),
            ("books", "📚", "Books", "library references learning"),
            ("book-open", "📖", "Open book", "read guide reference"),
            ("newspaper", "📰", "News", "article publication"),
            ("paperclip", "📎", "Attachment", "paperclip file attach"),
            ("card-index", "🗂️", "Card index", "organize categories files"),
            ("file-box", "🗃️", "File box", "archive records storage"),
            ("archive-box", "🗄️", "Archive cabinet", "storage files database"),
            ("inbox", "📨", "Inbox", "incoming mail receive"),
            ("outbox", "📧", "Email", "message send mail"),
            ("chart", "📊", "Bar chart", "analytics data report"),
            ("chart-up", "📈", "Trending up", "growth graph increase"),
            ("chart-down", "📉", "Trending down", "decline graph decrease"),
            ("receipt", "🧾", "Receipt", "invoice list transaction"),
            ("briefcase", "💼", "Briefcase", "work business project"),
            ("calendar-tearoff", "🗓️", "Planner", "calendar schedule date")),

        Category("media", "Media", "🎬",
            ("image", "🖼️", "Image", "picture photo gallery"),
            ("camera", "📷", "Camera", "photo capture image"),
            ("video-camera", "📹", "Video camera", "record movie"),
            ("film", "🎞️", "Film", "video movie frames"),
            ("clapper", "🎬", "Clapper board", "movie scene action"),
            ("play", "▶️", "Play", "start media run"),
            ("pause", "⏸️", "Pause", "hold media"),
            ("stop-media", "⏹️", "Stop media", "end square"),
            ("record", "⏺️", "Record", "capture media red"),
            ("eject", "⏏️", "Eject", "remove media"),
            ("speaker", "🔊", "Volume", "audio sound loud"),
            ("mute", "🔇", "Muted", "audio sound off"),
            ("headphones", "🎧", "Headphones", "listen audio"),
            ("microphone", "🎤", "Microphone", "voice record audio"),
            ("music", "🎵", "Music note", "audio song"),
            ("music-notes", "🎶", "Music notes", "audio playlist song"),
            ("radio", "📻", "Radio", "broadcast audio"),
            ("television", "📺", "Television", "screen video"),
            ("gamepad", "🎮", "Game controller", "game play input"),
            ("dice", "🎲", "Dice", "random game chance"),
            ("puzzle", "🧩", "Puzzle", "plugin piece solve"),
            ("joystick", "🕹️", "Joystick", "game control"),
            ("ticket", "🎟️", "Ticket", "event admission"),
            ("circus", "🎪", "Event", "show venue")),

        Category("communication", "Communication", "💬",
            ("speech", "💬", "Message", "chat speech comment"),
            ("speech-left", "🗨️", "Speech bubble", "chat dialog comment"),
            ("thought", "💭", "Thought", "idea thinking note"),
            ("anger", "💢", "Emphasis", "anger impact"),
            ("email", "✉️", "Mail", "email letter message"),
            ("mailbox", "📬", "Mailbox", "mail received inbox"),
            ("megaphone", "📣", "Megaphone", "announce broadcast"),
            ("loudspeaker", "📢", "Announcement", "broadcast alert"),
            ("phone", "☎️", "Telephone", "call contact"),
            ("mobile", "📱", "Mobile phone", "device call app"),
            ("satellite", "📡", "Antenna", "signal broadcast network"),
            ("globe-network", "🌐", "Web", "internet network global"),
            ("handshake", "🤝", "Handshake", "agreement partnership"),
            ("wave", "👋", "Wave", "hello goodbye hand"),
            ("thumbs-up", "👍", "Thumbs up", "approve like yes"),
            ("thumbs-down", "👎", "Thumbs down", "reject dislike no"),
            ("clap", "👏", "Applause", "celebrate thanks"),
            ("raised-hand", "✋", "Raised hand", "stop volunteer"),
            ("point-right", "👉", "Point right", "direction attention"),
            ("point-left", "👈", "Point left", "direction attention"),
            ("eyes", "👀", "Watching", "view inspect eyes"),
            ("ear", "👂", "Listening", "hear audio"),
            ("brain", "🧠", "Brain", "think knowledge intelligence"),
            ("robot", "🤖", "Robot", "automation ai bot")),

        Category("people", "People", "👤",
            ("person", "👤", "Person", "user profile account"),
            ("people", "👥", "People", "users team group"),
            ("adult", "🧑", "Adult", "person user"),
            ("woman", "👩", "Woman", "person user"),
            ("man", "👨", "Man", "person user"),
            ("technologist", "🧑‍💻", "Technologist", "developer computer coder"),
            ("artist", "🧑‍🎨", "Artist", "creative designer painter"),
            ("mechanic", "🧑‍🔧", "Mechanic", "engineer repair worker"),
            ("scientist", "🧑‍🔬", "Scientist", "research laboratory"),
            ("teacher", "🧑‍🏫", "Teacher", "education trainer"),
            ("student", "🧑‍🎓", "Student", "education graduate"),
            ("office-worker", "🧑‍💼", "Office worker", "business manager"),
            ("builder", "🧑‍🏭", "Factory worker", "industry builder"),
            ("pilot", "🧑‍✈️", "Pilot", "aviation travel"),
            ("astronaut", "🧑‍🚀", "Astronaut", "space explorer"),
            ("doctor", "🧑‍⚕️", "Doctor", "health medical care"),
            ("chef", "🧑‍🍳", "Chef", "food cook kitchen"),
            ("farmer", "🧑‍🌾", "Farmer", "agriculture nature"),
            ("firefighter", "🧑‍🚒", "Firefighter", "emergency rescue"),
            ("detective", "🕵️", "Detective", "investigate search"),
            ("guard", "💂", "Guard", "security protect"),
            ("ninja", "🥷", "Ninja", "stealth skill"),
            ("baby", "👶", "Baby", "child new"),
            ("family", "👪", "Family", "home people group")),

        Category("places", "Places & travel", "🏠",
            ("home", "🏠", "Home", "house start residence"),
            ("office", "🏢", "Office", "building work company"),
            ("school", "🏫", "School", "education building"),
            ("hospital", "🏥", "Hospital", "medical health building"),
            ("factory", "🏭", "Factory", "industry production"),
            ("shop", "🏪", "Shop", "store retail building"),
            ("bank", "🏦", "Bank", "finance institution"),
            ("hotel", "🏨", "Hotel", "travel stay"),
            ("castle", "🏰", "Castle", "historic landmark"),
            ("stadium", "🏟️", "Stadium", "sport venue"),
            ("tent", "⛺", "Tent", "camp outdoors"),
            ("mountain", "⛰️", "Mountain", "landscape outdoors"),
            ("beach", "🏖️", "Beach", "holiday sea"),
            ("island", "🏝️", "Island", "travel tropical"),
            ("car", "🚗", "Car", "vehicle drive road"),
            ("bus", "🚌", "Bus", "vehicle public transport"),
            ("train", "🚆", "Train", "rail transport journey"),
            ("tram", "🚋", "Tram", "rail street transport"),
            ("bicycle", "🚲", "Bicycle", "cycle vehicle travel"),
            ("airplane", "✈️", "Airplane", "flight travel"),
            ("ship", "🚢", "Ship", "boat sea travel"),
            ("anchor", "⚓", "Anchor", "ship marine fixed"),
            ("map", "🗺️", "Map", "location travel plan"),
            ("flag", "🚩", "Flag", "marker destination")),

        Category("objects", "Objects", "🧰",
            ("toolbox", "🧰", "Toolbox", "tools kit work"),
            ("computer", "🖥️", "Desktop computer", "screen technology"),
            ("laptop", "💻", "Laptop", "computer technology work"),
            ("keyboard", "⌨️", "Keyboard", "type input computer"),
            ("mouse", "🖱️", "Mouse", "pointer input computer"),
            ("printer", "🖨️", "Printer", "paper output device"),
            ("battery", "🔋", "Battery", "power energy charge"),
            ("plug", "🔌", "Plug", "power connect"),
            ("flashlight", "🔦", "Flashlight", "light torch inspect"),
            ("candle", "🕯️", "Candle", "light memorial"),
            ("test-tube", "🧪", "Test tube", "science experiment"),
            ("microscope", "🔬", "Microscope", "science inspect research"),
            ("telescope", "🔭", "Telescope", "space inspect research"),
            ("ruler", "📏", "Ruler", "measure size scale"),
            ("triangle-ruler", "📐", "Set square", "measure angle design"),
            ("gear-object", "⚙", "Gear", "mechanism settings cog"),
            ("brick", "🧱", "Brick", "build wall block"),
            ("door", "🚪", "Door", "entrance exit"),
            ("chair", "🪑", "Chair", "furniture seat"),
            ("lamp", "🛋️", "Furniture", "interior sofa lamp"),
            ("shopping-cart", "🛒", "Shopping cart", "store purchase basket"),
            ("money", "💰", "Money bag", "finance cost budget"),
            ("credit-card", "💳", "Credit card", "payment finance"),
            ("shield", "🛡️", "Shield", "security protect safety")),

        Category("nature", "Nature", "🌿",
            ("sun", "☀️", "Sun", "weather light day"),
            ("moon", "🌙", "Moon", "night dark"),
            ("cloud", "☁️", "Cloud", "weather online storage"),
            ("rain", "🌧️", "Rain", "weather water storm"),
            ("snow", "❄️", "Snowflake", "weather cold winter"),
            ("lightning", "⚡", "Lightning", "energy fast power"),
            ("water", "💧", "Water drop", "liquid moisture"),
            ("wave-water", "🌊", "Wave", "water sea ocean"),
            ("rainbow", "🌈", "Rainbow", "color weather hope"),
            ("earth", "🌍", "Earth", "world global planet"),
            ("seedling", "🌱", "Seedling", "grow new nature"),
            ("herb", "🌿", "Herb", "leaf nature green"),
            ("tree", "🌳", "Tree", "forest nature"),
            ("evergreen", "🌲", "Evergreen tree", "forest nature"),
            ("cactus", "🌵", "Cactus", "desert plant"),
            ("flower", "🌸", "Flower", "nature spring blossom"),
            ("rose", "🌹", "Rose", "flower love"),
            ("mushroom", "🍄", "Mushroom", "nature forest"),
            ("paw", "🐾", "Paw prints", "animal pet track"),
            ("bird", "🐦", "Bird", "animal fly"),
            ("cat", "🐈", "Cat", "animal pet"),
            ("dog", "🐕", "Dog", "animal pet"),
            ("bee", "🐝", "Bee", "animal insect busy"),
            ("butterfly", "🦋", "Butterfly", "animal insect transform")),

        Category("shapes", "Shapes & symbols", "🔷",
            ("blue-square", "🟦", "Blue square", "shape color tile"),
            ("green-square", "🟩", "Green square", "shape color tile"),
            ("yellow-square", "🟨", "Yellow square", "shape color tile"),
            ("red-square", "🟥", "Red square", "shape color tile"),
            ("orange-square", "🟧", "Orange square", "shape color tile"),
            ("purple-square", "🟪", "Purple square", "shape color tile"),
            ("brown-square", "🟫", "Brown square", "shape color tile"),
            ("black-square", "⬛", "Black square", "shape filled"),
            ("white-square", "⬜", "White square", "shape empty"),
            ("blue-diamond", "🔷", "Blue diamond", "shape rhombus"),
            ("orange-diamond", "🔶", "Orange diamond", "shape rhombus"),
            ("small-blue-diamond", "🔹", "Small blue diamond", "shape bullet"),
            ("small-orange-diamond", "🔸", "Small orange diamond", "shape bullet"),
            ("red-triangle-up", "🔺", "Red triangle up", "shape direction"),
            ("red-triangle-down", "🔻", "Red triangle down", "shape direction"),
            ("white-check", "☑️", "Checked box", "shape checkbox complete"),
            ("radio", "🔘", "Radio button", "shape selected option"),
            ("white-button", "🔳", "Outlined square", "shape frame"),
            ("black-button", "🔲", "Filled square", "shape frame"),
            ("infinity", "♾️", "Infinity", "forever unlimited loop"),
            ("copyright", "©️", "Copyright", "legal ownership"),
            ("registered", "®️", "Registered", "legal trademark"),
            ("trademark", "™️", "Trademark", "legal brand"),
            ("hash", "#️⃣", "Number sign", "hash tag index"))
    ];

    /// <summary>
    /// All icon placeholders across every category.
    /// </summary>
    public static readonly IReadOnlyList<IconEntry> AllIcons = Categories
        .SelectMany(category => category.Entries)
        .ToArray();

    /// <summary>
    /// Static field initializers run in textual order, so these tables must stay below Categories
    /// and AllIcons, or they would read null. ToDictionary throws on a duplicate key, so two ids
    /// differing only in case would already fail type initialization here, before Validate could
    /// run.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IconEntry> EntriesById = AllIcons
        .ToDictionary(entry => entry.Id, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Groups by exact glyph and keeps the first entry of each group in catalog order. If glyphs
    /// were shared, this lookup would resolve to the earliest one instead of throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IconEntry> EntriesByGlyph = AllIcons
        .GroupBy(entry => entry.Glyph, System.StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.First(), System.StringComparer.Ordinal);

    /// <summary>
    /// Maps each id to its position in AllIcons. It serves as the final, fully deterministic
    /// tie-breaker when sorting picker results.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> CatalogOrderById = AllIcons
        .Select((entry, index) => (entry.Id, index))
        .ToDictionary(pair => pair.Id, pair => pair.index, System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Finds one icon placeholder by its stable semantic identifier.
    /// </summary>
    public static IconEntry? FindById(string? id)
    {
        // Null, empty or blank ids return null. Other ids are trimmed and matched without regard
        // to case, so " PLACEHOLDER.ESSENTIALS.STAR " finds the star entry.
        return string.IsNullOrWhiteSpace(id) || !EntriesById.TryGetValue(id.Trim(), out var entry)
            ? null
            : entry;
    }

    /// <summary>
    /// Finds one catalog entry using its exact visible glyph.
    /// </summary>
    public static IconEntry? FindByGlyph(string? glyph)
    {
        // Unlike FindById, the glyph is neither trimmed nor case-folded. The input must equal the
        // stored glyph code unit for code unit.
        return string.IsNullOrWhiteSpace(glyph) || !EntriesByGlyph.TryGetValue(glyph, out var entry)
            ? null
            : entry;
    }

    /// <summary>
    /// Filters icon placeholders by name, keywords, category, glyph, or stable id.
    /// </summary>
    public static IReadOnlyList<IconEntry> Search(string? query, IEnumerable<IconEntry>? source = null)
    {
        // The optional source lets callers narrow the search to a subset, such as one category's
        // Entries, while keeping the same matching rules.
        var icons = source ?? AllIcons;
        // Splitting on an empty separator array splits on any whitespace. Empty pieces are
        // dropped, so "  light   bulb " yields the two terms "light" and "bulb".
        var terms = (query ?? string.Empty).Split(System.Array.Empty<char>(), System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (terms.Length == 0)
        {
            // With no usable terms, the whole source is returned as a new array, in source order.
            return icons.ToArray();
        }

        // Terms are combined with AND: an entry is kept only if every term matches it. "red
        // circle" keeps "Red status" because its id contains "red-circle", but drops "Red square".
        return icons
            .Where(entry => terms.All(term => MatchesSearchTerm(entry, term)))
            .ToArray();
    }

    /// <summary>
    /// Searches and ranks catalog icons for the picker. Matches are ranked by search relevance,
    /// then by usage count, recency and catalog order.
    /// </summary>
    public static IReadOnlyList<IconEntry> GetPickerIcons(string? query)
    {
        // Reads the stored use counts and recent ids from the current preferences, then delegates
        // to the overload that takes them as arguments.
        return GetPickerIcons(
            query,
            UserPreferencesService.Current.IconCatalogUseCounts,
            UserPreferencesService.Current.RecentIconCatalogIds);
    }

    /// <summary>
    /// Takes counts and recents as parameters, so the ranking can be computed from any supplied
    /// values rather than only the stored preferences.
    /// </summary>
    internal static IReadOnlyList<IconEntry> GetPickerIcons(
        string? query,
        IReadOnlyDictionary<string, int>? useCounts,
        IReadOnlyList<string>? recentIds)
    {
        // Trimming first keeps the relevance comparisons consistent with the filter. A query of "
        // Star " is ranked as "Star".
        var cleanQuery = (query ?? string.Empty).Trim();
        // Filtering always runs over AllIcons here, so every candidate id is present in
        // CatalogOrderById and the indexer below cannot miss.
        var candidates = Search(cleanQuery);
        // Built once per call, so each comparison during sorting is a dictionary lookup instead of
        // a list scan.
        var recentOrder = BuildRecentOrder(recentIds);

        // Sort keys, in order: relevance (all zero for an empty query), then positive use count,
        // highest first, then recent position, with never-used icons at int.MaxValue after all
        // recent ones, then catalog position. For example, with an empty query, an icon used 3
        // times precedes one used once, whatever their recency.
        return candidates
            .OrderByDescending(entry => string.IsNullOrEmpty(cleanQuery) ? 0 : GetSearchRelevance(entry, cleanQuery))
            .ThenByDescending(entry => GetValidUseCount(entry, useCounts))
            .ThenBy(entry => recentOrder.TryGetValue(entry.Id, out var index) ? index : int.MaxValue)
            .ThenBy(entry => CatalogOrderById[entry.Id])
            .ToArray();
    }

    /// <summary>
    /// Gets recently used catalog icons, newest first.
    /// </summary>
    public static IReadOnlyList<IconEntry> GetRecentIcons()
    {
        // Ids are taken in stored order, which RememberRecent keeps newest first. Ids that no
        // longer resolve through FindById are dropped, and the result is capped at 24, the same
        // limit RememberRecent keeps.
        return (UserPreferencesService.Current.RecentIconCatalogIds ?? new List<string>())
            .Select(FindById)
            .Where(entry => entry != null)
            .Cast<IconEntry>()
            .Take(24)
            .ToArray();
    }

    /// <summary>
    /// Records one explicit local choice from the icon picker.
    /// </summary>
    public static void RememberRecent(IconEntry entry)
    {
        // A null entry throws before any preference is changed.
        System.ArgumentNullException.ThrowIfNull(entry);

        var preferences = UserPreferencesService.Current;
        // Creates and attaches the dictionary when it is missing, so the count below is written
        // into the stored preferences rather than a throwaway copy.
        var useCounts = preferences.IconCatalogUseCounts ??= new Dictionary<string, int>();
        // A missing id leaves previousCount at 0, so the first use stores 1.
        useCounts.TryGetValue(entry.Id, out var previousCount);
        // Negative stored counts restart at 1, a count at int.MaxValue stays there instead of
        // overflowing, and any other value rises by one. So -3 becomes 1, 0 becomes 1 and 5
        // becomes 6.
        useCounts[entry.Id] = previousCount < 0 ? 1 : previousCount == int.MaxValue ? int.MaxValue : previousCount + 1;

        preferences = UserPreferencesService.Current;
        // Creates and attaches the recent list when it is missing, like the use-count dictionary
        // above.
        var recent = preferences.RecentIconCatalogIds ??= new List<string>();

        // Removes every copy of the id, ignoring case, so re-choosing an icon moves it to the
        // front instead of listing it twice.
        recent.RemoveAll(id => string.Equals(id, entry.Id, System.StringComparison.OrdinalIgnoreCase));
        // Newest first: index 0 is the most recent choice, which BuildRecentOrder turns into the
        // best recency rank.
        recent.Insert(0, entry.Id);
        // With 24 ids already stored, adding a new one makes 25, and the oldest, last item is cut
        // off. Re-choosing an icon already in the list keeps the count unchanged.
        if (recent.Count > 24)
        {
            recent.RemoveRange(24, recent.Count - 24);
        }

        // Calls UserPreferencesService.Save once both the count and the recent list have been
        // updated.
        UserPreferencesService.Save();
    }

    /// <summary>
    /// Confirms that this placeholder catalog remains distinct and complete.
    /// </summary>
    public static void Validate()
    {
        // Requires at least eight categories.
        if (Categories.Count < 8)
        {
            throw new System.InvalidOperationException("The icon catalog must provide at least eight categories.");
        }

        // Requires at least 288 entries in total across all categories.
        if (AllIcons.Count < 288)
        {
            throw new System.InvalidOperationException("The icon catalog must provide at least 288 placeholders.");
        }

        // Whitespace-only values count as missing, just as empty or null ones do.
        if (AllIcons.Any(entry => string.IsNullOrWhiteSpace(entry.Id)
            || string.IsNullOrWhiteSpace(entry.Glyph)
            || string.IsNullOrWhiteSpace(entry.Name)))
        {
            throw new System.InvalidOperationException("Every icon placeholder requires an id, glyph, and accessible name.");
        }

        // Ids must be unique under the same case-insensitive comparer the lookup tables use.
        if (AllIcons.Select(entry => entry.Id).Distinct(System.StringComparer.OrdinalIgnoreCase).Count() != AllIcons.Count)
        {
            throw new System.InvalidOperationException("Icon catalog ids must be unique.");
        }

        // Glyphs must be unique ordinally. Without this check, EntriesByGlyph would silently
        // resolve a shared glyph to its first entry.
        if (AllIcons.Select(entry => entry.Glyph).Distinct(System.StringComparer.Ordinal).Count() != AllIcons.Count)
        {
            throw new System.InvalidOperationException("Placeholder icon glyphs must be unique.");
        }
    }

    /// <summary>
    /// Maps each usable recent id to its position. Blank ids and ids not in the catalog are
    /// skipped, and if an id repeats, its first, lowest index wins.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildRecentOrder(IReadOnlyList<string>? recentIds)
    {
        var order = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        if (recentIds == null)
        {
            // A null list yields an empty map, so every icon sorts as not recent.
            return order;
        }

        for (var index = 0; index < recentIds.Count; index++)
        {
            var id = recentIds[index];
            // Indices stay the raw list positions even when earlier items were skipped. For
            // ["unknown", "placeholder.status.check", "placeholder.status.check"], the result is
            // check → 1, which still orders correctly against other ids.
            if (!string.IsNullOrWhiteSpace(id) && EntriesById.ContainsKey(id) && !order.ContainsKey(id))
            {
                order[id] = index;
            }
        }

        return order;
    }

    /// <summary>
    /// Missing, zero or negative counts all become 0, so damaged stored values cannot push an icon
    /// ahead of ones that have never been used.
    /// </summary>
    private static int GetValidUseCount(IconEntry entry, IReadOnlyDictionary<string, int>? useCounts)
    {
        return useCounts != null && useCounts.TryGetValue(entry.Id, out var count) && count > 0
            ? count
            : 0;
    }

    /// <summary>
    /// Scores a candidate that has already passed Search; the score only orders the results. Glyph
    /// equality 1000, exact name 900, name prefix 800, name substring 700, every term in the name
    /// 600, every term in the keywords 500, otherwise 400. For "left arrow", "Left arrow" scores
    /// 900 and "Up-left arrow" 700.
    /// </summary>
    private static int GetSearchRelevance(IconEntry entry, string query)
    {
        if (string.Equals(entry.Glyph, query, System.StringComparison.Ordinal))
        {
            return 1000;
        }

        if (string.Equals(entry.Name, query, System.StringComparison.OrdinalIgnoreCase))
        {
            return 900;
        }

        if (entry.Name.StartsWith(query, System.StringComparison.OrdinalIgnoreCase))
        {
            return 800;
        }

        if (entry.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase))
        {
            return 700;
        }

        // Re-splits the query for the per-term tiers. For "up arrow", "Up-left arrow" fails all
        // the whole-query checks, but both "up" and "arrow" occur in its name, so it scores 600.
        var terms = query.Split(System.Array.Empty<char>(), System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (terms.Length > 0 && terms.All(term => entry.Name.Contains(term, System.StringComparison.OrdinalIgnoreCase)))
        {
            return 600;
        }

        // Each term is a substring test against the whole keyword string. For "sort", "Move up"
        // scores 500 because its keywords contain "sort increase".
        if (terms.Length > 0 && terms.All(term => entry.Keywords.Contains(term, System.StringComparison.OrdinalIgnoreCase)))
        {
            return 500;
        }

        // Matched only through id, category, glyph or compact text. For example, a query of
        // "status" matching via the category name scores here.
        return 400;
    }

    /// <summary>
    /// Keeps letters and digits and lower-cases them with the invariant culture. Emoji, punctuation
    /// and spaces are dropped, so "Light bulb" becomes "lightbulb" and null becomes an empty
    /// string.
    /// </summary>
    private static string CompactSearchText(string? value)
    {
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// Tries the raw, case-insensitive substring match first, and falls back to the compact forms
    /// only when that fails.
    /// </summary>
    private static bool MatchesSearchTerm(IconEntry entry, string term)
    {
        if (entry.SearchText.Contains(term, System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var compactTerm = CompactSearchText(term);
        // A term with no letters or digits, such as "--", compacts to empty and is rejected here,
        // rather than matching every entry through an empty substring.
        return compactTerm.Length > 0 && entry.SearchTextCompact.Contains(compactTerm, System.StringComparison.Ordinal);
    }
}
