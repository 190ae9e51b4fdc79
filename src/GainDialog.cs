/*
 * Modal dialog for choosing a gain for the selected audio in half-decibel steps. The slider sets a
 * requested gain, which is capped at the caller's safe maximum before it is shown, previewed or
 * applied. Preview hands the capped value to the caller's callback, and Apply stores it in GainDb
 * and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Компактный диалог точной громкости выделения.</summary>
internal class GainDialog : DarkWindow
{
    /// <summary>
    /// Requested gain in dB before the cap; only the slider handler changes it.
    /// </summary>
    double requested;
    readonly double maximum;
    readonly Label amount = new Label();
    readonly Label note = new Label();
    readonly GainSlider slider = new GainSlider();
    readonly Button apply;
    readonly Action<double> preview;
    public double GainDb;

    public GainDialog(double safeMaximum, Action<double> audition)
    {
        maximum = safeMaximum;
        preview = audition;
        Text = "Громкость выделения — AudioREC";
        Size = new Size(580, 400);
        MinimumSize = Size;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), RowCount = 6, ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int h in new[] { 42, 43, 52, 25, 64, 44 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        Controls.Add(layout);
        layout.BringToFront();
        layout.Controls.Add(new Label { Text = "Громкость выделенного участка", Font = new Font("Segoe UI", 16f, FontStyle.Bold), AutoSize = true }, 0, 0);

        amount.Dock = DockStyle.Fill;
        amount.TextAlign = ContentAlignment.MiddleCenter;
        amount.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
        layout.Controls.Add(amount, 0, 1);
        slider.Dock = DockStyle.Fill;
        // Slider values count half-decibel steps, so a value of 7 gives 3.5 dB.
        slider.Changed += () => { requested = slider.Value / 2.0; RefreshAmount(); };
        layout.Controls.Add(slider, 0, 2);

        var ruler = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        for (int i = 0; i < 3; i++)
        {
            ruler.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            ruler.Controls.Add(new Label
            {
                Text = i == 0 ? "−24 дБ • тише" : i == 1 ? "0 дБ • без изменений" : "+24 дБ • громче",
                Dock = DockStyle.Fill,
                ForeColor = Color.Gray,
                TextAlign = i == 0 ? ContentAlignment.MiddleLeft : i == 1 ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleRight
            }, i, 0);
        }
        layout.Controls.Add(ruler, 0, 3);

        note.Dock = DockStyle.Fill;
        note.ForeColor = Color.Silver;
        layout.Controls.Add(note, 0, 4);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // Errors from the preview callback are shown in a prompt instead of escaping the click
        // handler.
        buttons.Controls.Add(Make("▶ Проверить", () => { try { preview(Math.Min(requested, maximum)); } catch (Exception e) { DarkPrompt.Ask(this, e.Message, false); } }));
        buttons.Controls.Add(Make("Сброс", () => slider.Value = 0));
        // GainDb keeps the capped value, so a request of +6 dB with a 2.37 dB maximum applies 2.37
        // dB.
        apply = Make("Применить", () => { GainDb = Math.Min(requested, maximum); DialogResult = DialogResult.OK; });
        apply.BackColor = Color.FromArgb(180, 48, 73);
        buttons.Controls.Add(apply);
        var cancel = Make("Отмена", () => DialogResult = DialogResult.Cancel);
        buttons.Controls.Add(cancel);
        CancelButton = cancel; AcceptButton = apply;
        layout.Controls.Add(buttons, 0, 5);
        // Runs last because RefreshAmount touches the apply button, which is created only just
        // above.
        RefreshAmount();
    }

    Button Make(string text, Action action)
    {
        var b = new DarkButton { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(48, 48, 48), ForeColor = Color.White };
        b.Click += (s, e) => action();
        return b;
    }

    void RefreshAmount()
    {
        // The format's negative section uses a typographic minus, and zero is shown without a
        // sign.
        amount.Text = requested.ToString("+0.0;−0.0;0.0") + " дБ";
        double effective = Math.Min(requested, maximum);
        // The protection wording appears only when the cap actually lowered the request.
        note.Text = (effective < requested
            ? "Защита от перегруза: применится +" + effective.ToString("0.00") + " дБ."
            : "Будет применено " + effective.ToString("+0.0;−0.0;0.0") + " дБ.") +
            "\nТолько выделение • плавные границы • Ctrl+Z для отмены";
        // Apply is disabled whenever the effective gain is about zero, which covers both a 0 dB
        // request and a cap of zero on a positive request.
        apply.Enabled = Math.Abs(effective) > 0.0001;
    }
}

/// <summary>
/// Value counts half-decibel steps from −48 to +48, the dialog's ruler of −24 to +24 dB.
/// </summary>
internal class GainSlider : TrackBar
{
    public event Action Changed;

    public GainSlider()
    {
        // TickFrequency 12 marks every 6 dB, LargeChange 4 moves 2 dB and SmallChange 1 moves 0.5
        // dB.
        Minimum = -48; Maximum = 48; TickFrequency = 12; LargeChange = 4; SmallChange = 1;
        // Re-raises ValueChanged as a parameterless event, so mouse, keyboard and code changes
        // such as the reset button all reach the dialog the same way.
        ValueChanged += (s, e) => { if (Changed != null) Changed(); };
    }
}
