namespace Evralix.App.UI;

/// <summary>"Run a test": the five steps of <see cref="SelfCheckSteps"/>, each with its status and, when it fails, what to do
/// and a code to quote.</summary>
public sealed class SelfCheckWindow : Form
{
    private readonly AgentController _c;
    private readonly Dictionary<SelfCheckStep, (Label Mark, Label Hint)> _rows = new();
    private readonly Button _start = Theme.Primary("Start the test", 200);
    private readonly Label _result = Theme.Label("", Theme.Bold, Theme.Text, 540);

    public SelfCheckWindow(AgentController c)
    {
        _c = c;
        Theme.ApplyForm(this, "Run a test", new Size(620, 520));
        MaximizeBox = false;
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, BackColor = Theme.Bg,
            Padding = new Padding(Theme.Px(28), Theme.Px(16), Theme.Px(28), Theme.Px(8)),
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.Px(40)));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        body.Controls.Add(Theme.Label("Check that Evralix works from start to finish. It takes about a minute and sends a test alert.",
            Theme.Base, Theme.Text, 540), 0, 0);
        body.SetColumnSpan(body.GetControlFromPosition(0, 0), 2);
        var row = 1;
        foreach (SelfCheckStep s in Enum.GetValues(typeof(SelfCheckStep)))
        {
            var mark = Theme.Label("", Theme.Bold, Theme.Muted);
            var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
            var hint = Theme.Label("", Theme.Small, Theme.Bad, 500);
            text.Controls.Add(Theme.Label(Strings.TestStep(s), Theme.Base, Theme.Text));
            text.Controls.Add(hint);
            body.Controls.Add(mark, 0, row);
            body.Controls.Add(text, 1, row++);
            _rows[s] = (mark, hint);
        }
        body.Controls.Add(_result, 1, row);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(28), Theme.Px(8), Theme.Px(28), Theme.Px(8)) };
        var close = Theme.Secondary("Close", 120);
        close.Click += (_, _) => Close();
        _start.Click += async (_, _) => await RunOnceAsync();
        bar.Controls.AddRange(new Control[] { _start, close });
        Controls.Add(body);
        Controls.Add(bar);
        Controls.Add(Theme.Header("Run a test", "Is Evralix working?", 76));
        PreviewStates(Enum.GetValues(typeof(SelfCheckStep)).Cast<SelfCheckStep>().Select(s => new SelfCheckState(s, StepStatus.Pending)).ToArray());
    }

    /// <summary>The id of the last run, quoted to support with a failure.</summary>
    public string TestId { get; private set; } = "";

    public async Task<IReadOnlyList<SelfCheckState>> RunOnceAsync()
    {
        _start.Enabled = false;
        _result.Text = "";
        TestId = SelfCheckId.New();
        var runner = new SelfCheckRunner();
        runner.Progress += states => { try { BeginInvoke(new Action(() => PreviewStates(states.ToArray()))); } catch (InvalidOperationException) { } };
        try
        {
            var ok = await runner.RunAsync(SelfCheckSteps.For(_c, TestId));
            if (!IsDisposed)
            {
                PreviewStates(runner.Current.ToArray());
                _result.Text = ok ? "Everything works." : "The test stopped at a step. Test id: " + TestId;
            }
        }
        finally { if (!IsDisposed) _start.Enabled = true; }
        return runner.Current;
    }

    /// <summary>Shows these states as they are (also for a design preview).</summary>
    public void PreviewStates(SelfCheckState[] states)
    {
        foreach (var s in states)
        {
            var (mark, hint) = _rows[s.Step];
            (mark.Text, mark.ForeColor) = s.Status switch
            {
                StepStatus.Passed => ("✓", Theme.Good),
                StepStatus.Failed => ("✗", Theme.Bad),
                StepStatus.Running => ("…", Theme.Text),
                _ => ("○", Theme.Muted),
            };
            hint.Text = s.Status == StepStatus.Failed ? $"{s.Hint} ({s.Code})" : "";
        }
    }
}
