/*
 * Builds the board's right-click menu from a model whose action sections are looked up by id, and
 * wires every item to call the supplied callback with that action's id. The menu takes one of
 * three shapes: an empty selection gets clipboard, Add and View entries; a link selection gets
 * connector actions and View; any other selection gets suggested actions, a filtered set of
 * selection actions, grouped submenus and a trailing lock or delete group. Sections missing from
 * the model are skipped, so the same code serves every selection.
 */
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Shell;

internal static class BoardContextMenuDefinitionFactory
{
    internal static EditorContextMenuDefinition Create(BoardContextMenuModel model, Action<string> invoke)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(invoke);

        // Sections are keyed by id with ordinal comparison, so ids must be unique; a duplicate id
        // makes ToDictionary throw.
        var sections = model.Sections.ToDictionary(section => section.Id, StringComparer.Ordinal);
        var builder = new EditorContextMenuBuilder("board");
        if (model.Selection.IsEmpty)
        {
            AddSectionActions(builder, sections, "clipboard", invoke);
            builder.AddSeparator();
            // The Add submenu holds create actions, and feedback actions follow behind a separator
            // only when that section exists.
            builder.AddSubmenu("board.create", "Add", add =>
            {
                AddSectionActions(add, sections, "create", invoke);
                if (sections.ContainsKey("feedback"))
                {
                    add.AddSeparator();
                    AddSectionActions(add, sections, "feedback", invoke);
                }
            });
            AddSectionSubmenu(builder, sections, "view", "View", invoke);
            return builder.Build();
        }

        // Connector actions apply to links, so no object submenus are offered here.
        if (model.Selection.IsLink)
        {
            AddSectionActions(builder, sections, "connector", invoke);
            builder.AddSeparator();
            AddSectionSubmenu(builder, sections, "view", "View", invoke);
            return builder.Build();
        }

        AddSectionActions(builder, sections, "suggested", invoke);
        if (sections.ContainsKey("suggested")) builder.AddSeparator();

        // When the selection section is missing, an empty list keeps the Where and Count calls
        // below from needing null checks.
        var selection = GetActions(sections, "selection");
        // Only these five ids go at the top; lock, unlock and delete are placed last instead.
        AddActions(builder, selection.Where(action => action.Id is "board.context.copy" or "board.context.copy-style" or "board.context.paste-style" or "board.context.duplicate" or "board.context.batch-rename"), invoke);
        // The separator depends on the whole section, so a selection section holding only delete
        // still adds one here.
        if (selection.Count > 0) builder.AddSeparator();
        AddArrangeSubmenu(builder, sections, invoke);
        AddSectionSubmenu(builder, sections, "mirror", "Mirror", invoke);
        AddSectionSubmenu(builder, sections, "object", "Object", invoke);
        AddSectionSubmenu(builder, sections, "structure", "Group & Parent", invoke);
        AddSectionSubmenu(builder, sections, "layer", "Order", invoke);
        AddSectionSubmenu(builder, sections, "view", "View", invoke);

        // Destructive and state actions come last, behind their own separator; selection ids in
        // neither filter are not shown.
        var states = selection.Where(action => action.Id is "board.context.lock" or "board.context.unlock" or "board.context.delete").ToArray();
        if (states.Length > 0)
        {
            builder.AddSeparator();
            AddActions(builder, states, invoke);
        }

        return builder.Build();
    }

    private static void AddArrangeSubmenu(EditorContextMenuBuilder builder,
                                          IReadOnlyDictionary<string, ContextActionSection> sections,
                                          Action<string> invoke)
    {
        string[] ids = ["image-layout", "arrange", "arrange-spacing", "align", "distribute"];
        // The Arrange submenu is added only when at least one of its five sections exists.
        if (!ids.Any(sections.ContainsKey)) return;

        builder.AddSubmenu("board.arrange", "Arrange", arrange =>
        {
            AddSectionActions(arrange, sections, "image-layout", invoke);
            AddSectionActions(arrange, sections, "arrange", invoke);
            if (sections.ContainsKey("arrange-spacing"))
            {
                arrange.AddSeparator();
                AddSectionSubmenu(arrange, sections, "arrange-spacing", "Spacing", invoke);
            }

            AddSectionSubmenu(arrange, sections, "align", "Align", invoke);
            AddSectionSubmenu(arrange, sections, "distribute", "Distribute", invoke);
        });
    }

    private static void AddSectionSubmenu(EditorContextMenuBuilder builder,
                                          IReadOnlyDictionary<string, ContextActionSection> sections,
                                          string sectionId,
                                          string label,
                                          Action<string> invoke)
    {
        // Missing or empty sections add nothing; otherwise the submenu id is "board." plus the
        // section id, such as "board.view".
        if (!sections.TryGetValue(sectionId, out var section) || section.Actions.Count == 0) return;
        builder.AddSubmenu("board." + sectionId, label, submenu => AddActions(submenu, section.Actions, invoke));
    }

    private static void AddSectionActions(EditorContextMenuBuilder builder,
                                          IReadOnlyDictionary<string, ContextActionSection> sections,
                                          string sectionId,
                                          Action<string> invoke)
    {
        // Unlike the submenu helper, this adds a section's actions directly, and an empty section
        // adds nothing.
        if (sections.TryGetValue(sectionId, out var section)) AddActions(builder, section.Actions, invoke);
    }

    private static IReadOnlyList<ContextActionDescriptor> GetActions(
        IReadOnlyDictionary<string, ContextActionSection> sections, string sectionId)
        => sections.TryGetValue(sectionId, out var section) ? section.Actions : Array.Empty<ContextActionDescriptor>();

    private static void AddActions(EditorContextMenuBuilder builder,
                                   IEnumerable<ContextActionDescriptor> actions,
                                   Action<string> invoke)
    {
        // Each lambda captures its own loop variable, so clicking an item passes that item's id to
        // invoke.
        foreach (var action in actions)
            builder.AddAction(action.Id, action.Label, () => invoke(action.Id),
                              icon:Icons.Get(action.IconKey), gesture:action.GestureText,
                              description:action.Description, isDestructive:action.IsDestructive,
                              iconRotation:action.IconRotation);
    }
}
