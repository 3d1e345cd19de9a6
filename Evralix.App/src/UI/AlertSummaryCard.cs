using System;
using System.Drawing;
using System.Windows.Forms;
using static Evralix.App.UI.Widgets;
using Evralix.CloudClient;

namespace Evralix.App.UI;

/// <summary>
/// The on-screen version of an alert. Severity is shown in three ways at once — word, icon and colour — and the wording
/// comes from <see cref="AlertVm"/>.
///
/// Cards are plain <see cref="Panel"/>s laid out by the parent's panel.
/// </summary>
public sealed class AlertSummaryCard : Panel
{
    /// <param name="wrap">
    /// The surface's shared <see cref="WrapGroup"/>. When it is given, the wrapping text in this card joins the group and the group
    /// sets its width. Left out, the card's texts are given a fixed width of their own.
    /// </param>
    public AlertSummaryCard(AlertVm a, int totalOpen, Action open, Action seeAll, WrapGroup wrap = null)
    {
        var (stripe, tint) = Theme.Severity(a.Severity);

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.CardBg;
        // Cards sit next to each other down a page: a little air between the cards, so the list reads as a list of
        // separate things rather than one sheet.
        Margin = new Padding(0, 0, 0, Theme.Px(12));
        Dock = DockStyle.Top;
        AccessibleName = a.SeverityLabel + ": " + a.Headline;
        AccessibleRole = AccessibleRole.Pane;
        Name = "alertCard";

        var body = new BarPanel(stripe, tint) { Dock = DockStyle.Top };
        body.Padding = new Padding(Theme.Px(18), Theme.Px(6), Theme.Px(12), Theme.Px(4));

        // The badge at the top — the icon, the word in the colour of the stripe, and the chip — stays on one line.
        var top = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
        };
        top.Controls.Add(new SeverityIcon(a.Severity, 30) { Margin = new Padding(0, Theme.Px(2), Theme.Px(10), 0) });
        // `UseMnemonic = false`: the severity word can contain a `&`.
        top.Controls.Add(new Label
        {
            Text = a.SeverityLabel,
            AutoSize = true,
            Font = Theme.Bold,
            ForeColor = stripe,
            BackColor = Color.Transparent,
            Margin = new Padding(0, Theme.Px(6), Theme.Px(10), 0),
            UseMnemonic = false,
            Name = "severityBadge",
        });
        if (a.Review != null)
        {
            // The parent's review of it, in place of the "New" chip.
            top.Controls.Add(Widgets.Chip(a.ReviewLabel,
                a.Review == "reviewed" ? Theme.Muted : stripe, tint));
        }
        else if (a.IsNew)
        {
            top.Controls.Add(Widgets.Chip("New", stripe, tint));
        }
        body.Controls.Add(top);

        // The headline wraps to the card's width rather than being truncated.
        var headline = Wrap(Theme.Label(a.Headline, Theme.H2, Theme.Text, wrap == null ? 520 : 0));
        headline.Name = "headline";
        headline.Margin = new Padding(0, Theme.Px(2), 0, 0);
        body.Controls.Add(headline);

        // Where and when, under the headline.
        body.Controls.Add(Wrap(Theme.Label(a.Where + "  ·  " + a.When, Theme.Small, Theme.Muted, wrap == null ? 520 : 0)));

        // What happened, and what to do about it.
        var happened = string.IsNullOrWhiteSpace(a.Summary) ? a.Why.Trim() : a.Summary.Trim();
        if (happened.Length > 0)
        {
            var what = Wrap(Theme.Label("What happened: " + Trim(happened, 170), Theme.Base, Theme.Text, wrap == null ? 520 : 0));
            what.Name = "whatHappened";
            what.Margin = new Padding(0, Theme.Px(4), 0, Theme.Px(2));
            body.Controls.Add(what);
        }
        if (a.Guidance.Count > 0)
        {
            var todo = Wrap(Theme.Label("What you can do: " + Trim(a.Guidance[0], 110), Theme.Base, Theme.Text, wrap == null ? 520 : 0));
            todo.Name = "whatToDo";
            todo.Margin = new Padding(0, 0, 0, Theme.Px(2));
            body.Controls.Add(todo);
        }

        // The full details of this alert, and the list of all open alerts by count.
        var actions = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoSize = true,
            BackColor = Color.Transparent,
            Margin = new Padding(0, Theme.Px(4), 0, 0),
        };
        var more = Theme.Primary("Open this alert", 170);
        more.Name = "openAlert";
        more.Click += (_, _) => open();
        var list = Theme.Secondary(Strings.HomeSeeAllCount(totalOpen), 170);
        list.Name = "seeAll";
        list.Click += (_, _) => seeAll();
        actions.Controls.AddRange(new Control[] { more, list });
        body.Controls.Add(actions);

        Controls.Add(body);

        Label Wrap(Label l, int inset = 100)
        {
            wrap?.Add(l, inset);
            return l;
        }
    }

    private static string Trim(string s, int max) =>
        s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
}
