/*
 * Edits a room effect's strength and decay in a modal dark window and returns them as
 * RoomSettings. Edit opens the dialog with the current settings written into two text boxes.
 * Accept parses both boxes: on bad input it keeps the dialog open with a red hint, and on good
 * input it stores the result and sets DialogResult to OK. Edit returns that result, or null on
 * cancel. Strength is typed as a percent but kept as a fraction from 0 to 1.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

/// <summary>Компактный диалог холла и реверберации для выделения.</summary>
internal class RoomDialog : DarkWindow
{
    /// <summary>
    /// Inclusive decay bounds in seconds. SessionProject.Load checks stored decays against the same
    /// two constants, so a project can hold only values this dialog accepts.
    /// </summary>
    public const double MinimumDecay = 0.1, MaximumDecay = 10;
    readonly TextBox amount = new TextBox();
    readonly TextBox decay = new TextBox();
    readonly Label validation = new Label();
    /// <summary>
    /// Assigned only by Accept just before the OK result. It stays null after a cancel.
    /// </summary>
    RoomSettings result;

    RoomDialog(string title, RoomSettings current)
    {
        Text = title + " — AudioREC";
        Size = new Size(560, 340);
        MinimumSize = Size;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (int h in new[] { 40, 42, 42, 52, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        Controls.Add(layout);
        layout.BringToFront();
        layout.Controls.Add(new Label { Text = title + " на выделении", Font = new Font("Segoe UI", 17f, FontStyle.Bold), AutoSize = true }, 0, 0);
        // Wet is a fraction shown as a percent with at most one decimal, so 0.4 shows as "40" and
        // 0.123 as "12.3". The invariant culture makes the decimal separator a dot.
        layout.Controls.Add(Field("Сила эффекта, %:", amount, (current.Wet * 100).ToString("0.#", CultureInfo.InvariantCulture)), 0, 1);
        layout.Controls.Add(Field("Затухание, сек:", decay, current.Decay.ToString("0.##", CultureInfo.InvariantCulture)), 0, 2);
        validation.Dock = DockStyle.Fill; validation.ForeColor = Color.Silver;
        validation.Text = "Сила от 0 до 100 %, затухание от 0,1 до 10 секунд.\nПлавные границы • Ctrl+Z для отмены";
        layout.Controls.Add(validation, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.RightToLeft };
        var cancel = Make("Отмена", () => DialogResult = DialogResult.Cancel);
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        var ok = Make("Применить", Accept);
        ok.BackColor = Color.FromArgb(180, 48, 73);
        buttons.Controls.Add(ok);
        AcceptButton = ok;
        layout.Controls.Add(buttons, 0, 4);
        // Focusing and selecting the strength box lets the user type a new value straight away.
        Shown += (s, e) => { amount.Focus(); amount.SelectAll(); };
    }

    public static RoomSettings Edit(IWin32Window owner, string title, RoomSettings current)
    {
        using (var dialog = new RoomDialog(title, current))
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.result : null;
    }

    /// <summary>
    /// Builds one row of label and box and sets the box's starting text. The label's 170-pixel
    /// minimum width lines up the two boxes under each other.
    /// </summary>
    Control Field(string text, TextBox box, string value)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        row.Controls.Add(new Label { Text = text, AutoSize = true, MinimumSize = new Size(170, 0), Padding = new Padding(0, 5, 8, 0) });
        box.Text = value; box.Width = 125; box.BackColor = Color.FromArgb(43, 43, 43);
        box.ForeColor = Color.White; box.BorderStyle = BorderStyle.FixedSingle; box.Font = new Font("Segoe UI", 12f);
        row.Controls.Add(box);
        return row;
    }

    Button Make(string text, Action action)
    {
        var b = new DarkButton { Text = text, AutoSize = true, Height = 33, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(48, 48, 48), ForeColor = Color.White };
        b.Click += (s, e) => action();
        return b;
    }

    /// <summary>
    /// AllowDecimalPoint permits no sign, exponent or group separator, so "-1" and "1e1" fail to
    /// parse. Leading and trailing spaces pass only because of the Trim. The bounds are inclusive,
    /// so 0 and 100 are accepted.
    /// </summary>
    static bool Parse(TextBox box, double minimum, double maximum, out double value)
    {
        // Both "1,5" and "1.5" are accepted, as in PauseDialog.
        return double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value) && value >= minimum && value <= maximum;
    }

    void Accept()
    {
        double wet, seconds;
        // If strength fails, decay is never parsed. Either failure shows the same message and
        // leaves the previous result untouched.
        if (!Parse(amount, 0, 100, out wet) || !Parse(decay, MinimumDecay, MaximumDecay, out seconds))
        {
            // On bad input the dialog stays open.
            validation.ForeColor = Color.Salmon;
            validation.Text = "Введите силу от 0 до 100 % и затухание от 0,1 до 10 секунд.\nМожно использовать точку или запятую.";
            return;
        }
        // Typed "40" becomes Wet 0.4, inside the 0 to 1 range that SessionProject.Load accepts,
        // and "1,5" becomes Decay 1.5.
        result = new RoomSettings { Wet = wet / 100, Decay = seconds };
        DialogResult = DialogResult.OK;
    }
}
