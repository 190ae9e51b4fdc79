/*
 * Modal dialog that asks for a silence length in seconds. The value can be typed or filled in from
 * preset buttons. Accept validates the entry and only stores it in Seconds and closes with OK when
 * it lies between 0.01 and 600 seconds.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

/// <summary>Компактный диалог точной вставки тишины.</summary>
internal class PauseDialog : DarkWindow
{
    readonly TextBox duration = new TextBox();
    readonly Label validation = new Label();
    public double Seconds;

    public PauseDialog()
    {
        Text = "Вставить паузу — AudioREC";
        Size = new Size(560, 325);
        MinimumSize = Size;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int h in new[] { 40, 38, 45, 52, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        Controls.Add(layout);
        layout.BringToFront();
        layout.Controls.Add(new Label { Text = "Пауза в месте курсора", Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true }, 0, 0);

        var input = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        input.Controls.Add(new Label { Text = "Длительность, сек:", AutoSize = true, Padding = new Padding(0, 5, 8, 0) });
        // Starts at one second, and the Shown handler selects the text so that typing replaces the
        // default.
        duration.Text = "1"; duration.Width = 125; duration.BackColor = Color.FromArgb(43, 43, 43);
        duration.ForeColor = Color.White; duration.BorderStyle = BorderStyle.FixedSingle; duration.Font = new Font("Segoe UI", 12f);
        input.Controls.Add(duration);
        layout.Controls.Add(input, 0, 1);

        var presets = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        // Presets use a comma decimal to match the on-screen text; Accept converts the comma
        // before parsing.
        foreach (string value in new[] { "0,25", "0,5", "1", "2", "5" })
        {
            // Each button captures its own value, because a foreach variable is fresh on every
            // iteration.
            presets.Controls.Add(Make(value + " с", () => { duration.Text = value; duration.Focus(); duration.SelectAll(); }));
        }
        layout.Controls.Add(presets, 0, 2);
        validation.Dock = DockStyle.Fill; validation.ForeColor = Color.Silver;
        validation.Text = "От 0,01 до 600 секунд. Остальной звук сдвинется вправо.\nПлавные границы • Ctrl+Z для отмены";
        layout.Controls.Add(validation, 0, 3);
        // Right-to-left flow puts Cancel, added first, at the far right, with the confirm button
        // to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        var cancel = Make("Отмена", () => DialogResult = DialogResult.Cancel);
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        var ok = Make("Вставить паузу", Accept);
        ok.BackColor = Color.FromArgb(180, 48, 73);
        buttons.Controls.Add(ok);
        AcceptButton = ok;
        layout.Controls.Add(buttons, 0, 4);
        Shown += (s, e) => { duration.Focus(); duration.SelectAll(); };
    }

    Button Make(string text, Action action)
    {
        var b = new DarkButton { Text = text, AutoSize = true, Height = 33, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(48, 48, 48), ForeColor = Color.White };
        b.Click += (s, e) => action();
        return b;
    }

    void Accept()
    {
        double value;
        // Commas become dots and parsing uses the invariant culture, so 0,5 and 0.5 both give 0.5
        // whatever the system locale. With AllowDecimalPoint alone, signs, exponents and thousands
        // separators are rejected.
        if (!double.TryParse(duration.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) ||
            value < 0.01 || value > 600)
        {
            // On rejection the hint turns salmon and the entry is reselected, while Seconds stays
            // unchanged and the dialog stays open.
            validation.ForeColor = Color.Salmon;
            validation.Text = "Введите длительность от 0,01 до 600 секунд.\nМожно использовать точку или запятую.";
            duration.Focus();
            duration.SelectAll();
            return;
        }
        // Seconds is written only after validation passes, so callers should read it only when the
        // result is OK.
        Seconds = value;
        DialogResult = DialogResult.OK;
    }
}
