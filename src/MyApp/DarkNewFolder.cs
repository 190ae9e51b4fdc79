/*
 * Shows a modal dark window that asks for a folder name and creates that folder inside a given
 * parent folder, returning the new folder's full path. Create builds the window, shows it over the
 * owner and reads the path that Accept stored. Accept checks the trimmed name, creates the
 * directory, and only then sets DialogResult to OK. A refused or failing name therefore leaves the
 * dialog open, with the reason in the message label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MyApp
{
    /// <summary>
    /// Asks for a folder name and creates that folder inside the file dialog's current folder.
    /// </summary>
    internal class DarkNewFolder : DarkWindow
    {
        readonly TextBox name = new TextBox();
        readonly Label message = new Label();
        readonly string parent;
        /// <summary>
        /// The full path returned by Directory.CreateDirectory. Only a successful Accept sets it,
        /// and Create reads it only when the result is OK.
        /// </summary>
        string created;

        DarkNewFolder(string folder)
        {
            parent = folder;
            Text = "Новая папка — AudioREC";
            Size = new Size(500, 260); MinimumSize = Size;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (int h in new[] { 40, 50, 46 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            // Bringing the layout to the front makes it dock last, so its Fill takes only the
            // space that the window's other docked controls leave.
            Controls.Add(layout); layout.BringToFront();
            name.Text = "Новая папка"; name.Dock = DockStyle.Fill; name.BackColor = Color.FromArgb(43, 43, 43);
            name.ForeColor = Color.White; name.BorderStyle = BorderStyle.FixedSingle; name.Font = new Font("Segoe UI", 11);
            layout.Controls.Add(name, 0, 0);
            // The trailing separator is trimmed first so that GetFileName returns the last folder
            // name instead of an empty string. For example, a parent ending in "Audio" plus a
            // separator shows "Audio".
            message.Dock = DockStyle.Fill; message.ForeColor = Color.Silver; message.Text = "Папка появится в " + Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
            layout.Controls.Add(message, 0, 1);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            Button cancel = Make("Отмена", delegate { DialogResult = DialogResult.Cancel; });
            Button ok = Make("Создать", Accept); ok.BackColor = Color.FromArgb(180, 48, 73);
            // The panel flows right to left, so Cancel, added first, sits at the right edge with
            // Create to its left.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            layout.Controls.Add(buttons, 0, 2);
            CancelButton = cancel; AcceptButton = ok;
            // Selecting the default name when the window is shown lets the first keystroke replace
            // it.
            Shown += delegate { name.Focus(); name.SelectAll(); };
        }

        public static string Create(IWin32Window owner, string folder)
        {
            using (var dialog = new DarkNewFolder(folder))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.created : null;
        }

        Button Make(string text, Action action)
        {
            Button b = new DarkButton { Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(48, 48, 48), ForeColor = Color.White };
            b.Click += delegate { action(); };
            return b;
        }

        void Accept()
        {
            string text = name.Text.Trim();
            // A name that is blank after trimming, holds a character invalid in file names, or is
            // "." or ".." gives no path. For example, " " trims to empty and is refused.
            string path = text.Length == 0 || text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || text == "." || text == ".." ? null : Path.Combine(parent, text);
            // On a refused name the dialog stays open with the reason.
            message.ForeColor = Color.Salmon;
            if (path == null) { message.Text = "Введите имя папки без символов \\ / : * ? \" < > |."; return; }
            // CreateDirectory succeeds without complaint on an existing folder, so without this
            // check an old folder would be reported as newly created. A file with the same name
            // blocks the folder as well.
            if (Directory.Exists(path) || File.Exists(path)) { message.Text = "Такая папка уже есть."; return; }
            // Failures such as missing rights or an overlong path show the exception's own
            // message, and the dialog stays open.
            try { created = Directory.CreateDirectory(path).FullName; }
            catch (Exception error) { message.Text = error.Message; return; }
            DialogResult = DialogResult.OK;
        }
    }
}
