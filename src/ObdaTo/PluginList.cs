/*
 * Renders plugins and collapsible group headers as owner-drawn rows in a multi-select list, and
 * turns mouse and keyboard input into events. The list never adds, removes or reorders items
 * itself: expanding or collapsing a group is left to GroupToggled handlers, and context menus to
 * ContextRequested handlers. Clicking a plugin's checkbox area or pressing Space flips
 * PluginInfo.Selected, which is separate from the ListBox selection, and then raises Toggled. The
 * hover index is shared between the mouse handlers, which repaint only the affected rows, and
 * OnDrawItem, which paints the hover background. All pixel sizes are design units scaled through
 * Theme.S.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ModernUi;

namespace ObdaTo
{
internal sealed class PluginList : ListBox
{
    /// <summary>
    /// Drawn with Theme.IconsSmall for a closed group, paired with Glyphs.ChevronDown for an open
    /// one.
    /// </summary>
    const string ChevronRight = "\uE76C";

    /// <summary>
    /// Unscaled width of the right-hand column that holds the version line and the state text; it
    /// is passed through Theme.S at draw time.
    /// </summary>
    public const int RightW = 210;

    // fixed-width date column grouped after the text, so every column stays at its own x
    public static int DateW = 92;

    /// <summary>
    /// Shows an en dash when there is no local date, otherwise the short date in local time,
    /// formatted for the current culture.
    /// </summary>
    public static string DateText(PluginInfo p)
    {
        return p.LocalDate == null ? "–" : p.LocalDate.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Raised after a plugin's Selected flag flips; a keyboard toggle of several plugins passes
    /// only the first of them.
    /// </summary>
    public event Action<PluginInfo> Toggled;
    public event Action<PluginGroup> GroupToggled;
    public event Action<PluginInfo, Point> ContextRequested;

    /// <summary>
    /// Italic variant of Theme.Small, cached together with the base font it was built from.
    /// </summary>
    Font noteFont;
    Font noteBase;

    /// <summary>
    /// Rebuilds and disposes the cached italic font whenever Theme.Small becomes a different Font
    /// instance, so a font change is picked up on the next paint.
    /// </summary>
    Font NoteFont
    {
        get
        {
            if (!ReferenceEquals(noteBase, Theme.Small))
            {
                if (noteFont != null) noteFont.Dispose();
                noteBase = Theme.Small;
                noteFont = new Font(noteBase, FontStyle.Italic);
            }
            return noteFont;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && noteFont != null) noteFont.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Index of the row under the mouse, or -1 when there is none; OnDrawItem reads it to paint the
    /// hover background.
    /// </summary>
    int hover = -1;

    /// <summary>
    /// OwnerDrawVariable lets OnMeasureItem give headers and plugins different heights, and
    /// MultiExtended enables Shift and Ctrl selection. With IntegralHeight off, the last row may be
    /// shown cut off instead of the control shrinking.
    /// </summary>
    public PluginList()
    {
        DrawMode = DrawMode.OwnerDrawVariable;
        SelectionMode = SelectionMode.MultiExtended;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = Theme.Current.Card;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    // redraw on every resize: ListBox does not invalidate on expand/shrink on its own
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs a window handle, so it can only run once the handle exists.
        Theme.Current.ApplyScrollbars(Handle, "DarkMode_Explorer");
    }

    /// <summary>
    /// Drops group headers from the selection.
    /// </summary>
    public List<PluginInfo> SelectedPlugins { get { return SelectedItems.OfType<PluginInfo>().ToList(); } }

    /// <summary>
    /// Current and Update fall back to a default text only when Message is empty; Error shows
    /// Message unchanged, whatever it holds.
    /// </summary>
    public static string StateText(PluginInfo p)
    {
        switch (p.State)
        {
            case PluginState.Checking: return L.T("Checking…", "Prüfe …");
            case PluginState.Current: return string.IsNullOrEmpty(p.Message) ? L.T("up to date", "aktuell") : p.Message;
            case PluginState.Update: return string.IsNullOrEmpty(p.Message) ? L.T("update available", "Update verfügbar") : p.Message;
            case PluginState.Unknown: return L.T("installed version unknown", "installierte Version unbekannt");
            case PluginState.NotFound: return L.T("no source found", "keine Quelle gefunden");
            case PluginState.Ignored: return L.T("ignored", "ignoriert");
            case PluginState.Error: return p.Message;
            default: return "";
        }
    }

    /// <summary>
    /// The keys match the first element of the badge pairs built in OnDrawItem; "ignored" falls
    /// through to the default SubText colour.
    /// </summary>
    public static Color ActionColor(string action)
    {
        var t = Theme.Current;
        switch (action)
        {
            case "skipped": return Color.FromArgb(168, 120, 220);
            case "marked": return t.Accent;
            default: return t.SubText;
        }
    }

    public static Color StateColor(PluginInfo p)
    {
        var t = Theme.Current;
        switch (p.State)
        {
            case PluginState.Update: return t.Warning;
            case PluginState.Current: return t.Success;
            case PluginState.Error: return t.Danger;
            case PluginState.Ignored: return t.StrongBorder;
            default: return t.SubText;
        }
    }

    // redraw only the row an update belongs to instead of the whole card
    public void InvalidateItem(PluginInfo p)
    {
        int i = Items.IndexOf(p);
        if (i >= 0) Invalidate(GetItemRectangle(i));
    }

    /// <summary>
    /// An 18-unit square, 14 units in from the left and centred vertically; at scale 1 with a
    /// 52-high row, its top is Y+17.
    /// </summary>
    Rectangle CheckRect(Rectangle bounds)
    {
        int s = Theme.S(18);
        return new Rectangle(bounds.X + Theme.S(14), bounds.Y + (bounds.Height - s) / 2, s, s);
    }

    /// <summary>
    /// Only plugins with a source and a non-empty download URL get a checkbox and can be toggled.
    /// </summary>
    internal static bool Installable(PluginInfo p) { return p.Source != null && !string.IsNullOrEmpty(p.DownloadUrl); }

    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
        // Headers are 38 units high and plugins 52; an index outside Items is measured as a plugin
        // row.
        e.ItemHeight = Theme.S((e.Index >= 0 && e.Index < Items.Count && Items[e.Index] is PluginGroup) ? 38 : 52);
    }

    /// <summary>
    /// Repaints only the row that lost the hover and the row that gained it.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = ItemAt(e.Location);
        if (i != hover)
        {
            Redraw(hover);
            hover = i;
            Redraw(hover);
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        Redraw(hover);
        hover = -1;
        base.OnMouseLeave(e);
    }

    int ItemAt(Point pt)
    {
        int i = IndexFromPoint(pt);
        // Maps any result outside the current Items range to -1.
        return i < 0 || i >= Items.Count ? -1 : i;
    }

    void Redraw(int i) { if (i >= 0 && i < Items.Count) Invalidate(GetItemRectangle(i)); }

    /// <summary>
    /// A left click on a header or inside the first 46 units of an installable plugin returns
    /// before base runs, so it does not change the ListBox selection.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        int i = ItemAt(e.Location);
        if (i < 0) { base.OnMouseDown(e); return; }
        var group = Items[i] as PluginGroup;
        if (group != null)
        {
            // defer: manipulating the list from inside a mouse-down corrupts its capture state (first collapse click dies)
            if (e.Button == MouseButtons.Left && GroupToggled != null) BeginInvoke(new Action(() => GroupToggled(group)));
            return;
        }
        var p = (PluginInfo)Items[i];
        var bounds = GetItemRectangle(i);
        // 46 units is where the state dot starts, so the click zone covers the checkbox and its
        // margin.
        if (e.Button == MouseButtons.Left && Installable(p) && e.X < bounds.X + Theme.S(46))
        {
            p.Selected = !p.Selected;
            Redraw(i);
            if (Toggled != null) Toggled(p);
            return;
        }
        if (e.Button == MouseButtons.Right)
        {
            // Right-clicking an unselected row makes it the only selection; on an already-selected
            // row the multi-selection is kept, so the menu applies to all of it.
            if (!GetSelected(i)) { ClearSelected(); SetSelected(i, true); }
            if (ContextRequested != null) ContextRequested(p, PointToScreen(e.Location));
            return; // never heed base here: the stock capture handling kills the list for good
        }
        base.OnMouseDown(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var sel = SelectedItems.Cast<object>().ToList();
        // Group keys only apply when exactly one item is selected and that item is a header.
        var grp = sel.Count == 1 ? sel[0] as PluginGroup : null;

        if (e.KeyCode == Keys.A && e.Control)
        {
            // Ctrl+A selects every plugin row and actively deselects every header.
            for (int i = 0; i < Items.Count; i++) SetSelected(i, Items[i] is PluginInfo); // groups aren't selectable
            e.Handled = true;
            return;
        }
        // Right only expands a collapsed group and Left only collapses an open one; other arrow
        // presses fall through to normal navigation.
        if (grp != null && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return
            || (e.KeyCode == Keys.Right && grp.Collapsed) || (e.KeyCode == Keys.Left && !grp.Collapsed)))
        {
            if (GroupToggled != null) GroupToggled(grp);
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Space)
        {
            // Sets every selected installable plugin to the opposite of the first one's state, so
            // a mixed selection becomes uniform; if the first is unchecked, all end up checked.
            // The whole control is invalidated because several rows may change.
            var plugins = sel.OfType<PluginInfo>().Where(Installable).ToList();
            if (plugins.Count > 0)
            {
                bool on = !plugins[0].Selected;
                foreach (var p in plugins) p.Selected = on;
                Invalidate();
                if (Toggled != null) Toggled(plugins[0]);
            }
            // Space is swallowed even when no selected plugin is installable.
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var t = Theme.Current;
        var g = e.Graphics;
        // Filled before the index check, so a call with no valid item still clears its area.
        using (var bg = new SolidBrush(t.Card))
            g.FillRectangle(bg, e.Bounds); // full item width; the control border draws on top

        if (e.Index < 0 || e.Index >= Items.Count) return;
        bool selected = (e.State & DrawItemState.Selected) != 0;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset 2 units sideways and 1 vertically, so neighbouring hover or selection cards keep a
        // gap between them.
        var card = new RectangleF(e.Bounds.X + Theme.S(2), e.Bounds.Y + Theme.S(1),
            e.Bounds.Width - Theme.S(4), e.Bounds.Height - Theme.S(2));
        if (selected || e.Index == hover)
        {
            using (var path = Theme.RoundedRect(card, Theme.S(4)))
            using (var b = new SolidBrush(selected ? t.ControlPressed : t.ControlHover))
                g.FillPath(b, path);
        }

        var canEnd = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        var canEndRight = canEnd | TextFormatFlags.Right;

        var group = Items[e.Index] as PluginGroup;
        if (group != null) { DrawGroup(g, e.Bounds, group, canEnd, canEndRight); return; }
        var p = (PluginInfo)Items[e.Index];

        if (Installable(p))
        {
            var cr = CheckRect(e.Bounds);
            using (var cp = Theme.RoundedRect(cr, Theme.S(4)))
            {
                if (p.Selected)
                {
                    using (var b = new SolidBrush(t.Accent)) g.FillPath(b, cp);
                    // Falls back to a text check mark when no icon font is loaded.
                    if (Theme.IconsSmall != null) Theme.DrawGlyph(g, Glyphs.Check, Theme.IconsSmall, cr, t.AccentText);
                    else TextRenderer.DrawText(g, "✓", Theme.Small, cr, t.AccentText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                else using (var pen = new Pen(t.StrongBorder, 1.2f)) g.DrawPath(pen, cp);
            }
        }

        var sc = StateColor(p);
        int dot = Theme.S(9), stateX = e.Bounds.X + Theme.S(46);
        using (var b = new SolidBrush(sc)) g.FillEllipse(b, stateX, e.Bounds.Y + (e.Bounds.Height - dot) / 2, dot, dot);

        // Layout runs from the right: the right column ends 12 units before the edge, the date
        // column sits 8 units to its left, and the name gets what is left minus an 8-unit gap. At
        // scale 1 with X 0 and width 700: right=478, dateLeft=378, x=65, textW=305.
        int rightW = Theme.S(RightW);
        int x = stateX + dot + Theme.S(10);
        int right = e.Bounds.Right - Theme.S(12) - rightW;
        int dateLeft = right - Theme.S(8) - Theme.S(DateW);
        int textW = dateLeft - x - Theme.S(8);
        // date grouped against the name text, like the version/status right after it, not pinned to the column gap
        TextRenderer.DrawText(g, DateText(p), Theme.Body,
            new Rectangle(dateLeft, e.Bounds.Y + (e.Bounds.Height - Theme.S(18)) / 2, Theme.S(DateW), Theme.S(18)),
            p.State == PluginState.Ignored ? t.SubText : t.Text, canEndRight);

        TextRenderer.DrawText(g, p.Name, Theme.Strong,
            new Rectangle(x, e.Bounds.Y + Theme.S(9), textW, Theme.S(18)),
            p.State == PluginState.Ignored ? t.SubText : t.Text, canEnd);
        if (p.Note.Length > 0)
        {
            // The note starts 10 units after the name's measured width and is drawn only if more
            // than 24 units are left before the date column.
            int noteX = x + TextRenderer.MeasureText(g, p.Name, Theme.Strong,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Theme.S(10);
            if (x + textW - noteX > Theme.S(24))
                TextRenderer.DrawText(g, p.Note, NoteFont,
                    new Rectangle(noteX, e.Bounds.Y + Theme.S(10), x + textW - noteX, Theme.S(17)), t.SubText, canEnd);
        }
        // Parts are joined with a spaced middle dot; the source label is left out while the plugin
        // is still being checked.
        string sub = p.Types.ToUpperInvariant();
        if (p.Where != null) sub += "  \u00b7  " + p.Where;
        if (!p.Registered) sub += "  \u00b7  " + L.T("not in wincmd.ini", "nicht in wincmd.ini");
        if (p.Source != null && p.State != PluginState.Checking) sub += "  \u00b7  " + Sources.Label(p.Source);
        var fmt = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, sub, Theme.Small,
            new Rectangle(x, e.Bounds.Y + Theme.S(28), textW, Theme.S(16)), t.SubText, canEnd);

        // Badges are laid out after the subline's measured width, in the order ignored, skipped,
        // marked. The loop stops at the first badge that does not fit, so any later badges are
        // dropped as well. Ellipsis is turned off because each box is the measured width plus 4.
        var sz = new Size(int.MaxValue, int.MaxValue);
        int sx = x + TextRenderer.MeasureText(g, sub, Theme.Small, sz, fmt).Width;
        foreach (var b in new[] { p.State == PluginState.Ignored ? new[] { "ignored", L.T("ignored", "ignoriert") } : null,
            p.IsSkipped ? new[] { "skipped", L.T("skipped", "übersprungen") } : null,
            p.IsMarked ? new[] { "marked", L.T("marked as updated", "als aktualisiert markiert") } : null })
        {
            if (b == null) continue;
            string bs = "  \u00b7  " + b[1];
            int bw = TextRenderer.MeasureText(g, bs, Theme.Small, sz, fmt).Width;
            if (sx + bw > x + textW) break; // no room: never draw over the dates/version columns
            TextRenderer.DrawText(g, bs, Theme.Small,
                new Rectangle(sx, e.Bounds.Y + Theme.S(28), bw + Theme.S(4), Theme.S(16)), ActionColor(b[0]), canEnd & ~TextFormatFlags.EndEllipsis);
            sx += bw;
        }

        // An update from a newer archive shows "ver → newer archive", any other update shows "ver
        // → online version", and an unknown version with an online version shows "? → online".
        // Otherwise only the local version is shown, or "?" when it is missing.
        string ver = p.LocalVersion ?? "?";
        string versionText = p.State == PluginState.Update && p.ArchiveNewer ? ver + "  →  " + L.T("newer archive", "neueres Archiv")
            : p.State == PluginState.Update ? ver + "  →  " + p.OnlineVersion
            : p.State == PluginState.Unknown && p.OnlineVersion != null ? "?  →  " + p.OnlineVersion : ver;
        TextRenderer.DrawText(g, versionText, Theme.Strong,
            new Rectangle(right, e.Bounds.Y + Theme.S(9), rightW, Theme.S(18)), t.Text, canEndRight);
        // Uses the same colour as the state dot.
        TextRenderer.DrawText(g, StateText(p), Theme.Small,
            new Rectangle(right, e.Bounds.Y + Theme.S(28), rightW, Theme.S(16)), sc, canEndRight);
    }

    /// <summary>
    /// Lays out the header row: chevron at 12 units, title at 38 with the count 10 units after its
    /// measured width, an optional update badge right-aligned in a 160-unit box, and a divider line
    /// along the bottom.
    /// </summary>
    void DrawGroup(Graphics g, Rectangle bounds, PluginGroup group, TextFormatFlags flags, TextFormatFlags right)
    {
        var t = Theme.Current;
        int cy = bounds.Y + bounds.Height / 2;
        var chev = new Rectangle(bounds.X + Theme.S(12), cy - Theme.S(9), Theme.S(18), Theme.S(18));
        if (Theme.IconsSmall != null) Theme.DrawGlyph(g, group.Closed ? ChevronRight : Glyphs.ChevronDown, Theme.IconsSmall, chev, t.SubText);
        else TextRenderer.DrawText(g, group.Closed ? "▸" : "▾", Theme.Small, chev, t.SubText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        int x = bounds.X + Theme.S(38);
        // size the title so the count follows it instead of floating at a fixed gap
        var tsize = TextRenderer.MeasureText(g, group.Title, Theme.Strong,
            new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, group.Title, Theme.Strong,
            new Rectangle(x, cy - Theme.S(10), tsize.Width + Theme.S(4), Theme.S(20)), t.Text, flags);
        TextRenderer.DrawText(g, group.Count.ToString(CultureInfo.InvariantCulture), Theme.Small,
            new Rectangle(x + tsize.Width + Theme.S(10), cy - Theme.S(8), Theme.S(60), Theme.S(16)), t.SubText, flags);

        if (group.Updates > 0) // a collapsed group hides its updates: surface them
        {
            string badge = group.Updates == 1 ? L.T("1 update", "1 Update")
                : L.F("{0} updates", "{0} Updates", group.Updates);
            TextRenderer.DrawText(g, badge, Theme.Small,
                new Rectangle(bounds.Right - Theme.S(12) - Theme.S(160), cy - Theme.S(8), Theme.S(160), Theme.S(16)), t.Warning, right);
        }

        // Antialiasing is switched off so the 1-pixel divider stays sharp; OnDrawItem turned it on
        // earlier.
        g.SmoothingMode = SmoothingMode.None;
        using (var pen = new Pen(t.CardBorder)) // card divider: items stay borderless
            g.DrawLine(pen, bounds.X + Theme.S(12), bounds.Bottom - 1, bounds.Right - Theme.S(12), bounds.Bottom - 1);
    }
}
} // namespace
