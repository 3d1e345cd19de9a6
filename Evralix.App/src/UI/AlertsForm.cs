/*
 * Lists alerts from an AlertsViewModel and shows the selected one in an AlertDetailPanel, or an
 * "All quiet" view when the list is empty. Reload copies the view model's items into _items, which
 * matches the list box row for row, and reselects by the id kept in _shownId. The view model's
 * Changed event is moved to the UI thread and restarts a 150 ms timer, so a burst of changes leads
 * to one Reload. A detail panel's own Changed event also triggers a Reload. In read-only mode the
 * dismissed-toggle and delete buttons stay hidden.
 */
namespace Evralix.App.UI;

// The full alerts window: list on the left, detail on the right.
public sealed class AlertsForm : Form
{
    private readonly AlertsViewModel _vm;
    /// <summary>
    /// DrawItem and ShowSelected index this list with the list box index, so it must always hold
    /// the same items in the same order as _list.Items.
    /// </summary>
    private readonly List<AlertVm> _items = [];
    private readonly ListBox _list = new()
        { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, BorderStyle = BorderStyle.None, IntegralHeight = false, BackColor = Theme.CardBg, AccessibleName = "Alerts" };
    private readonly Panel _right = new() { Dock = DockStyle.Fill, BackColor = Theme.CardBg };
    /// <summary>
    /// Id of the alert to show. It outlives reloads so that the same alert stays selected when it
    /// is still listed.
    /// </summary>
    private string? _shownId;
    private readonly Button _toggleDismissed, _deleteAll;
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 150 };

    public string? ShownAlertId => _shownId;
    public AlertDetailPanel? Detail { get; private set; }

    public AlertsForm(AlertsViewModel vm, string? openId = null)
    {
        _vm = vm;
        Theme.ApplyForm(this, "Your alerts", new Size(980, 860));
        MinimumSize = new Size(Theme.Px(780), Theme.Px(640));
        Theme.KeepOnScreen(this);

        _list.ItemHeight = Theme.Px(98);
        _list.DrawItem += DrawItem;
        _list.SelectedIndexChanged += (_, _) => ShowSelected();

        var left = new Panel { Dock = DockStyle.Left, Width = Theme.Px(300), BackColor = Theme.CardBg, Padding = new Padding(0) };
        var head = new Label { Text = "Alerts", Dock = DockStyle.Top, Height = Theme.Px(44), Font = Theme.Bold, ForeColor = Theme.Text, BackColor = Theme.Palette.InfoBg, Padding = new Padding(Theme.Px(14), Theme.Px(10), 0, 0), UseMnemonic = false };
        left.Controls.Add(_list);
        left.Controls.Add(head);

        var split = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Border };

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Theme.Bg,
            Padding = new Padding(Theme.Px(14), Theme.Px(8), Theme.Px(14), Theme.Px(4))
        };
        _toggleDismissed = Theme.Secondary("Show alerts I dismissed", 230);
        // Reloads at once instead of waiting for the view model to raise Changed.
        _toggleDismissed.Click += (_, _) => { _vm.ShowDismissed = !_vm.ShowDismissed; Reload(); };
        _deleteAll = Theme.Secondary("Delete all alerts", 190);
        _deleteAll.Click += (_, _) =>
        {
            // The second button, No, is the default, so pressing Enter does not delete.
            if (MessageBox.Show(this, "Delete all alerts and the screenshots and text kept for them on this computer? This can't be undone.",
                "Alerts for you", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                _vm.DeleteAll();
        };
        var close = Theme.Secondary("Close", 110);
        close.Click += (_, _) => Close();
        bottom.Controls.AddRange([_toggleDismissed, _deleteAll, close]);
        CancelButton = close;

        // The fill panel goes first and the docked panels after, so the header, bottom bar, list
        // and divider take their edges before _right fills the remainder.
        Controls.Add(_right);
        Controls.Add(split);
        Controls.Add(left);
        Controls.Add(bottom);
        Controls.Add(Theme.Header(_vm.ReadOnly ? "Alerts" : "Your alerts",
            _vm.ReadOnly ? "Your parent lets you read the alerts Evralix raises about your chats: the same alerts your parent sees, written for you. You can read them, not change or delete them. \"Reviewed\" means your parent has looked at it. They stay on this PC, encrypted, for 30 days."
                         : "Shown only to you. Kept on this PC, encrypted.", 72));

        _vm.Changed += OnChanged;
        // The timer is stopped on its first tick, so each burst of changes yields exactly one
        // Reload.
        _debounce.Tick += (_, _) => { _debounce.Stop(); if (!IsDisposed) Reload(); };
        // Unsubscribing means that later Changed events no longer reach the closed form.
        FormClosed += (_, _) => { _vm.Changed -= OnChanged; _debounce.Dispose(); };
        // Set before the first Reload so that the alert named by openId is selected if it is
        // listed; otherwise the first item is.
        _shownId = openId;
        Reload();
        Shown += (_, _) => _list.Focus();
    }

    private void OnChanged()
    {
        // Changed may be raised off the UI thread; marshalling onto a handle that is
        // being destroyed throws, which is ignored here.
        try
        {
            // Each change restarts the 150 ms wait, so changes that arrive 100 ms apart keep
            // pushing the Reload back until they stop.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(() => { _debounce.Stop(); _debounce.Start(); }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    // Open the window on a specific alert (from a notification).
    public void Select(string id)
    {
        _shownId = id;
        int idx = _items.FindIndex(x => x.Id == id);
        // An id not in _items triggers a fresh Reload, which keeps the id. If the alert is still
        // absent, Reload falls back to the first item.
        if (idx < 0) { Reload(); return; }
        // Changing SelectedIndex raises SelectedIndexChanged, which calls ShowSelected. When the
        // index is already selected no event fires, so the call is made directly.
        if (_list.SelectedIndex != idx) _list.SelectedIndex = idx;
        else ShowSelected();
    }

    private void Reload()
    {
        // Snapshot of the wanted id, taken before the list is rebuilt.
        string? keep = _shownId;
        _items.Clear();
        _items.AddRange(_vm.Items());
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var a in _items) _list.Items.Add(a.Headline);
        _list.EndUpdate();

        _toggleDismissed.Visible = !_vm.ReadOnly && (_vm.DismissedCount > 0 || _vm.ShowDismissed);
        _toggleDismissed.Text = _vm.ShowDismissed ? "Hide alerts I dismissed" : "Show alerts I dismissed";
        _deleteAll.Visible = !_vm.ReadOnly && (_items.Count > 0 || _vm.DismissedCount > 0);

        // Examples: with no kept id and 3 items, index 0 is chosen. With the kept id at position
        // 2, index 2 is chosen. A kept id no longer listed gives -1, which the next line turns
        // into 0. With no items at all, the result is -1 and the empty view is shown.
        int idx = keep == null ? (_items.Count > 0 ? 0 : -1) : _items.FindIndex(x => x.Id == keep);
        if (idx < 0 && _items.Count > 0) idx = 0;
        if (idx >= 0)
        {
            _list.SelectedIndex = idx;
            // Also called directly in case no SelectedIndexChanged fires. A repeat call for an
            // unchanged, not-new alert returns early at the Detail check.
            ShowSelected();
        }
        else
        {
            _shownId = null;
            ShowEmpty();
        }
    }

    private void ShowSelected()
    {
        int idx = _list.SelectedIndex;
        if (idx < 0 || idx >= _items.Count) return;
        var item = _items[idx];
        // A red reminder that fires again while this window is open must show up too,
        // or the alert screen shows nothing new while a bell buzzes.
        if (Detail != null && Detail.AlertId == item.Id && !item.IsNew)
        {
            _shownId = item.Id;
            return;
        }
        _shownId = item.Id;
        _right.SuspendLayout();
        ClearRight();
        Detail = new AlertDetailPanel(_vm, item);
        // Clearing the id makes the Reload select the first item, since the changed alert may have
        // left the list.
        Detail.Changed += () => { _shownId = null; Reload(); };
        _right.Controls.Add(Detail);
        _right.ResumeLayout();
    }

    private void ShowEmpty()
    {
        ClearRight();
        var f = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(Theme.Px(40), Theme.Px(50), Theme.Px(40), 0), BackColor = Theme.CardBg
        };
        f.Controls.Add(Theme.Label("All quiet", Theme.Title, Theme.Good, 480));
        f.Controls.Add(Theme.Label(_vm.EmptyText, Theme.Big, Theme.Text, 480));
        _right.Controls.Add(f);
    }

    /// <summary>
    /// Detail is cleared first so that ShowSelected never treats a disposed panel as the one on
    /// screen.
    /// </summary>
    private void ClearRight()
    {
        Detail = null;
        // Index 0 is removed repeatedly because each removal shifts the rest down; every child is
        // disposed after being removed.
        while (_right.Controls.Count > 0)
        {
            var c = _right.Controls[0];
            _right.Controls.RemoveAt(0);
            c.Dispose();
        }
    }

    /// <summary>
    /// Each 98-pixel row gets a 5-pixel severity bar and three text lines at offsets 8, 40 and 66.
    /// The bounds check skips rows with no matching entry in _items.
    /// </summary>
    private void DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _items.Count) return;
        var a = _items[e.Index];
        var (barColor, bandColor) = Theme.Severity(a.Severity);
        bool sel = (e.State & DrawItemState.Selected) != 0;
        // Selected rows use the severity band colour, or the system highlight colours in
        // high-contrast mode.
        var bg = sel
            ? (Theme.Mode == ThemeMode.HighContrast ? SystemColors.Highlight : bandColor)
            : Theme.CardBg;
        var fg = sel && Theme.Mode == ThemeMode.HighContrast ? SystemColors.HighlightText : Theme.Text;
        var muted = sel && Theme.Mode == ThemeMode.HighContrast ? SystemColors.HighlightText : Theme.Muted;

        using (var b = new SolidBrush(bg)) e.Graphics.FillRectangle(b, e.Bounds);
        using (var b = new SolidBrush(barColor)) e.Graphics.FillRectangle(b, e.Bounds.X, e.Bounds.Y, Theme.Px(5), e.Bounds.Height);
        using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);

        int x = e.Bounds.X + Theme.Px(16);
        int w = e.Bounds.Width - Theme.Px(24);
        var headlineFont = a.IsNew ? Theme.Bold : Theme.Base;
        // New alerts are drawn in bold with a bullet. NoPrefix keeps '&' in headlines as a literal
        // character.
        TextRenderer.DrawText(e.Graphics, (a.IsNew ? "● " : "") + a.Headline, headlineFont,
            new Rectangle(x, e.Bounds.Y + Theme.Px(8), w, Theme.Px(30)), fg, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, a.SeverityLabel, Theme.Small,
            new Rectangle(x, e.Bounds.Y + Theme.Px(40), w, Theme.Px(26)), barColor, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, a.When, Theme.Small,
            new Rectangle(x, e.Bounds.Y + Theme.Px(66), w, Theme.Px(26)), muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (sel) e.DrawFocusRectangle();
    }
}
