/*
 * Shows a modal file chooser with four uses, set by the extension string the static entry points
 * pass in: opening audio or projects, exporting audio in a chosen codec, picking a file to insert
 * or replace audio, and saving a project. The constructor builds the layout and a sidebar of
 * remembered folders, special folders and ready drives, then loads a first folder. LoadFolder
 * lists the folders and matching files of a path and records it in `folder`, which the up button,
 * new-folder action and AcceptFile all resolve against. AcceptFile turns the typed name into a
 * checked full path, sets SelectedPath and closes with OK. On close, the current folder is
 * remembered under the dialog's mode key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MyApp
{
    internal class DarkFiles : DarkWindow
    {
        TextBox pathBox = new TextBox();
        TextBox nameBox = new TextBox();
        ListBox list = new ListBox();
        Label location = new Label();
        Label count = new Label();
        /// <summary>
        /// Current directory, taken from DirectoryInfo.FullName; it is only assigned after a
        /// listing succeeds, so a failed LoadFolder leaves it at the last good folder.
        /// </summary>
        string folder;
        /// <summary>
        /// audioOnly is true for the insert and replace modes; it drops .arec projects from the
        /// listing and requires an importable audio file on accept.
        /// </summary>
        bool saving, audioOnly;
        /// <summary>
        /// Holds a real extension only when saving (a codec extension, or ".arec" for projects); in
        /// open modes it carries ".replace-audio", ".insert-audio" or ".wav" and only steers titles
        /// and texts.
        /// </summary>
        string saveExtension;
        /// <summary>
        /// Created only in export mode (saving with an extension other than .arec); AcceptFile
        /// treats null as "extension is fixed".
        /// </summary>
        ComboBox formats;
        public string SelectedPath;
        RecentFolders recent;
        /// <summary>
        /// Key ("open", "export" or "project") under which RecentFolders picks and stores the start
        /// folder; insert and replace share the "open" key.
        /// </summary>
        string folderMode;
        readonly ToolTip folderTips = new ToolTip();
        static string DesktopFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }

        public static string Choose(IWin32Window owner, bool save, string name)
        {
            // When saving, a name whose lowercased extension is in AudioCodec.Extensions keeps
            // that format, so "take.MP3" gives ".mp3" if listed; otherwise, and always when
            // opening, ".wav" is used.
            string extension = save && Array.IndexOf(AudioCodec.Extensions, Path.GetExtension(name ?? "").ToLowerInvariant()) >= 0
                ? Path.GetExtension(name).ToLowerInvariant() : ".wav";
            using (var dialog = new DarkFiles(save, name, extension))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// The pseudo-extension only selects the insert or replace texts; since saving is false,
        /// the listing filter never compares files against it.
        /// </summary>
        public static string ChooseInsertion(IWin32Window owner, bool replace)
        {
            using (var dialog = new DarkFiles(false, null, replace ? ".replace-audio" : ".insert-audio"))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// ".arec" puts the dialog in project mode: no format box, and the extension is appended on
        /// accept.
        /// </summary>
        public static string ChooseProject(IWin32Window owner, string name)
        {
            using (var dialog = new DarkFiles(true, name, ".arec"))
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        /// <summary>
        /// Public entry points use a fresh RecentFolders; the internal overload lets a caller
        /// supply the store.
        /// </summary>
        private DarkFiles(bool save, string name, string extension)
            : this(save, name, extension, new RecentFolders()) { }

        internal DarkFiles(bool save, string name, string extension, RecentFolders locations)
        {
            recent = locations;
            audioOnly = extension == ".replace-audio" || extension == ".insert-audio";
            folderMode = save ? (extension == ".arec" ? "project" : "export") : "open";
            saving = save; saveExtension = extension;
            Text = save ? (extension == ".arec" ? "Сохранить проект — AudioREC" : "Экспорт аудио — AudioREC")
                : (audioOnly ? (extension == ".replace-audio" ? "Заменить выделение из файла — AudioREC" : "Вставить аудиофайл — AudioREC") : "Открыть аудио или проект — AudioREC");
            Size = new Size(940, 650); MinimumSize = new Size(760, 540);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 3, BackColor = BackColor };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Export mode needs a taller bottom area because the format box sits in the first row
            // of the bottom table, next to the "Имя файла" label.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, save && extension != ".arec" ? 124 : 114));
            Controls.Add(root);
            root.BringToFront();
            var head = new Label { Text = save ? (extension == ".arec" ? "Сохранить проект" : "Экспортировать аудио")
                    : (audioOnly ? (extension == ".replace-audio" ? "Выберите новую фразу" : "Вставить аудиофайл") : "Открыть аудио или проект"),
                Font = new Font("Segoe UI", 19, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            root.Controls.Add(head, 0, 0); root.SetColumnSpan(head, 2);
            var shortcuts = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 10, 12, 0), BackColor = Color.FromArgb(25, 25, 25) };
            root.Controls.Add(shortcuts, 0, 1);
            // Stretches each sidebar button to the panel's inner width less 6 px, never below 80;
            // only buttons whose width differs are resized.
            shortcuts.Layout += delegate
            {
                int width = Math.Max(80, shortcuts.ClientSize.Width - shortcuts.Padding.Horizontal - 6);
                foreach (Control control in shortcuts.Controls) if (control is Button && control.Width != width) control.Width = width;
            };
            string[] remembered = recent.Items;
            if (remembered.Length > 0)
            {
                shortcuts.Controls.Add(new Label { Text = "ПОСЛЕДНИЕ ПАПКИ", AutoSize = true, ForeColor = Color.FromArgb(119, 191, 251), Margin = new Padding(12, 8, 0, 8) });
                foreach (string path in remembered)
                {
                    // A drive root such as "C:\" has no file name, so the whole path becomes the
                    // label.
                    string leaf = Path.GetFileName(path); if (String.IsNullOrEmpty(leaf)) leaf = path;
                    // Two-line label: folder name, then its drive root; the full path is shown as
                    // a tooltip below.
                    Button recentButton = Button(leaf + "\n" + Path.GetPathRoot(path), () => LoadFolder(path));
                    recentButton.Width = 156; recentButton.Height = 52; recentButton.AutoEllipsis = true;
                    recentButton.TextAlign = ContentAlignment.MiddleLeft; recentButton.Padding = new Padding(8, 0, 3, 0);
                    recentButton.BackColor = Color.FromArgb(31, 48, 62); recentButton.FlatAppearance.BorderColor = Color.FromArgb(52, 78, 99);
                    folderTips.SetToolTip(recentButton, path);
                    shortcuts.Controls.Add(recentButton);
                }
            }
            shortcuts.Controls.Add(new Label { Text = "БЫСТРЫЙ ДОСТУП", AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(12, 8, 0, 14) });
            Shortcut(shortcuts, "▣   Рабочий стол", DesktopFolder);
            Shortcut(shortcuts, "▤   Документы", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            Shortcut(shortcuts, "♪   Музыка", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            // Drives that are not ready are skipped, so no button points at a root that cannot be
            // listed.
            foreach (DriveInfo drive in DriveInfo.GetDrives()) if (drive.IsReady) Shortcut(shortcuts, "▰   Диск " + drive.Name, drive.RootDirectory.FullName);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(16, 0, 0, 0) };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(right, 1, 1);

            var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // GetParent returns null at a drive root, so the button does nothing there.
            Button up = Button("↑", () => { var p = Directory.GetParent(folder); if (p != null) LoadFolder(p.FullName); });
            up.Dock = DockStyle.Fill; pathRow.Controls.Add(up, 0, 0);
            Style(pathBox); pathBox.Dock = DockStyle.Fill; pathBox.Margin = new Padding(8, 6, 0, 0);
            pathRow.Controls.Add(pathBox, 1, 0); right.Controls.Add(pathRow, 0, 0);

            var locationRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148));
            location.Dock = DockStyle.Fill; location.TextAlign = ContentAlignment.MiddleLeft; location.ForeColor = Color.Silver;
            locationRow.Controls.Add(location, 0, 0);
            Button newFolderButton = Button("+ Новая папка", NewFolder);
            newFolderButton.Dock = DockStyle.Fill; newFolderButton.Margin = Padding.Empty;
            locationRow.Controls.Add(newFolderButton, 1, 0); right.Controls.Add(locationRow, 0, 1);

            list.Dock = DockStyle.Fill; list.BorderStyle = BorderStyle.None; list.BackColor = Color.FromArgb(34, 34, 34);
            list.ForeColor = Color.Gainsboro; list.IntegralHeight = false;
            list.DrawMode = DrawMode.OwnerDrawFixed; list.ItemHeight = 54; list.DrawItem += DrawEntry;
            right.Controls.Add(list, 0, 2);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Padding = new Padding(0, 12, 0, 0), Margin = Padding.Empty };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, save && extension != ".arec" ? 34 : 24));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            root.Controls.Add(bottom, 0, 2); root.SetColumnSpan(bottom, 2);
            bottom.Controls.Add(new Label { Text = "Имя файла", AutoSize = true, ForeColor = Color.Silver }, 0, 0);
            Style(nameBox); nameBox.Dock = DockStyle.Fill; nameBox.Margin = new Padding(0, 7, 16, 0); bottom.Controls.Add(nameBox, 0, 1);
            Button cancel = Button("Отмена", () => DialogResult = DialogResult.Cancel);
            cancel.Dock = DockStyle.Fill; bottom.Controls.Add(cancel, 1, 1); CancelButton = cancel;
            string saveText = save ? "Сохранить" : (audioOnly ? (extension == ".replace-audio" ? "Заменить" : "Вставить") : "Открыть");
            Button accept = Button(saveText, AcceptFile); accept.BackColor = Color.FromArgb(180, 48, 73); accept.FlatAppearance.BorderSize = 0;
            accept.Dock = DockStyle.Fill; bottom.Controls.Add(accept, 2, 1); AcceptButton = accept;
            count.Dock = DockStyle.Fill; count.ForeColor = Color.Gray; count.TextAlign = ContentAlignment.MiddleLeft;
            bottom.Controls.Add(count, 0, 2); bottom.SetColumnSpan(count, 3);
            // Double-clicking a folder opens it; double-clicking a file copies its name and runs
            // the same accept checks as the accept button.
            list.DoubleClick += delegate
            {
                Entry e = list.SelectedItem as Entry;
                if (e == null) return;
                if (e.Directory) { LoadFolder(e.Path); return; }
                nameBox.Text = Path.GetFileName(e.Path);
                AcceptFile();
            };
            // Only files fill the name box, so clicking a folder keeps whatever name was typed.
            list.SelectedIndexChanged += delegate
            {
                Entry e = list.SelectedItem as Entry; if (e != null && !e.Directory) nameBox.Text = Path.GetFileName(e.Path);
            };
            pathBox.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { LoadFolder(pathBox.Text); e.SuppressKeyPress = true; }
            };
            if (save && extension != ".arec")
            {
                formats = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(43, 43, 43), ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9f), Margin = Padding.Empty, DropDownWidth = 320 };
                formats.Items.AddRange(AudioCodec.Names);
                // AudioCodec.Names and AudioCodec.Extensions are used as parallel arrays: the same
                // index gives a format's display name and its extension.
                formats.SelectedIndex = Array.IndexOf(AudioCodec.Extensions, extension);
                bottom.Controls.Add(formats, 1, 0); bottom.SetColumnSpan(formats, 2);
                formats.SelectedIndexChanged += delegate
                {
                    // Switching format changes the target extension, rewrites the typed name to
                    // match ("mix.wav" becomes "mix" plus the new extension), and reloads the
                    // folder so only files of the new type are listed.
                    saveExtension = AudioCodec.Extensions[formats.SelectedIndex];
                    if (!String.IsNullOrWhiteSpace(nameBox.Text)) nameBox.Text = Path.ChangeExtension(nameBox.Text, saveExtension);
                    if (folder != null) LoadFolder(folder);
                };
            }
            // Only the file-name part of the given name is shown; its folder goes to RecentFolders
            // to help pick the start folder.
            nameBox.Text = String.IsNullOrEmpty(name) ? "" : Path.GetFileName(name);
            // The fallback start folder is the desktop when saving and the Documents folder when
            // opening.
            string first = recent.Initial(folderMode, name, save ? DesktopFolder : Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            LoadFolder(first);
            // Runs on every close, OK or cancel, so the last browsed folder is always stored for
            // this mode.
            FormClosed += delegate { recent.Remember(folderMode, folder); };
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip is a component, not a child control, so the form's control disposal does
            // not reach it.
            if (disposing) folderTips.Dispose();
            base.Dispose(disposing);
        }

        private void NewFolder()
        {
            // A null result means no folder was created; otherwise the dialog moves into the new
            // folder and focuses the name box for the file name.
            string created = DarkNewFolder.Create(this, folder);
            if (created == null) return;
            LoadFolder(created);
            nameBox.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            // Enter in the path box navigates instead of reaching AcceptButton; returning true
            // marks the key as handled here.
            if (key == Keys.Return && pathBox.Focused) { LoadFolder(pathBox.Text); return true; }
            // Ctrl+Shift+N creates a folder from anywhere in the dialog.
            if (key == (Keys.Control | Keys.Shift | Keys.N)) { NewFolder(); return true; }
            return base.ProcessCmdKey(ref msg, key);
        }

        private void Shortcut(FlowLayoutPanel panel, string text, string path)
        {
            Button b = Button(text, delegate() { LoadFolder(path); }); b.Width = 156; b.Height = 39;
            b.AutoSize = false; b.TextAlign = ContentAlignment.MiddleLeft;
            b.FlatAppearance.BorderSize = 0; b.BackColor = Color.FromArgb(25, 25, 25);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(48, 48, 48);
            panel.Controls.Add(b);
        }
        private void Style(TextBox b)
        {
            b.BackColor = Color.FromArgb(43, 43, 43); b.ForeColor = Color.White;
            b.BorderStyle = BorderStyle.FixedSingle; b.Font = new Font("Segoe UI", 11);
        }
        /// <summary>
        /// Builds a styled button whose Click runs the given action; every button in the dialog
        /// comes from here.
        /// </summary>
        private Button Button(string text, Action action)
        {
            Button b = new DarkButton { Text = text, Height = 34, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 45, 45), ForeColor = Color.White, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(65, 65, 65);
            b.Click += delegate { action(); };
            return b;
        }
        /// <summary>
        /// One list row. ToString returns the full path, and Detail is the grey second line drawn
        /// under the name.
        /// </summary>
        private class Entry { public string Path, Detail; public bool Directory; public override string ToString() { return Path; } }
        /// <summary>
        /// Owner-draws each 54 px row: background (tinted when selected), a 5×22 accent bar
        /// coloured by folder or file, the file name at the top and the detail line below, both cut
        /// with an ellipsis. An index below zero occurs when there is nothing to draw and is
        /// ignored.
        /// </summary>
        private void DrawEntry(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            Entry entry = (Entry)list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var back = new SolidBrush(selected ? Color.FromArgb(65, 49, 58) : list.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
            Rectangle bounds = e.Bounds;
            using (var accent = new SolidBrush(entry.Directory ? Color.FromArgb(222, 184, 105) : Color.FromArgb(124, 192, 207)))
                e.Graphics.FillRectangle(accent, bounds.X + 12, bounds.Y + 16, 5, 22);
            TextRenderer.DrawText(e.Graphics, Path.GetFileName(entry.Path), Font, new Rectangle(bounds.X + 30, bounds.Y + 6, bounds.Width - 42, 24),
                Color.Gainsboro, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(e.Graphics, entry.Detail, Font, new Rectangle(bounds.X + 30, bounds.Y + 29, bounds.Width - 42, 20),
                Color.FromArgb(145, 145, 145), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
        /// <summary>
        /// Reads the folder before the list is touched, so a bad path or denied access only shows
        /// the exception message and leaves the current listing and `folder` as they were.
        /// </summary>
        private void LoadFolder(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                var directories = directory.GetDirectories();
                // Saving lists only files with the exact save extension, ignoring case; opening
                // lists importable audio, plus .arec projects unless the mode is audio-only.
                var files = Array.FindAll(directory.GetFiles(), delegate(FileInfo f)
                {
                    return saving ? f.Extension.Equals(saveExtension, StringComparison.OrdinalIgnoreCase)
                        : AudioCodec.CanImport(f.FullName) || (!audioOnly && f.Extension.Equals(".arec", StringComparison.OrdinalIgnoreCase));
                });
                // Both arrays are sorted by name with culture-aware, case-insensitive order;
                // folders are added first, then files.
                Array.Sort(directories, delegate(DirectoryInfo a, DirectoryInfo b) { return String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
                Array.Sort(files, delegate(FileInfo a, FileInfo b) { return String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    foreach (var d in directories) list.Items.Add(new Entry { Path = d.FullName, Directory = true, Detail = "Папка" });
                    // Size is shown in MiB with one decimal: 3,145,728 bytes gives "3.0".
                    foreach (var f in files) list.Items.Add(new Entry {
                        Path = f.FullName, Detail = f.Extension.TrimStart('.').ToUpperInvariant() + " • " + (f.Length / 1048576.0).ToString("0.0") + " МБ • " + f.LastWriteTime.ToString("dd.MM.yyyy HH:mm") });
                }
                finally { list.EndUpdate(); }
                // The text box shows the normalized full path, so relative or mixed-case input
                // typed there is replaced.
                folder = directory.FullName; pathBox.Text = folder;
                location.Text = String.Equals(folder, DesktopFolder, StringComparison.OrdinalIgnoreCase) ? "Рабочий стол" : directory.Name;
                // Max(0, …) falls back to the first codec name if the extension is not in the
                // list; the count covers files only, not folders.
                count.Text = (saving ? (saveExtension == ".arec" ? "Проект AudioREC • звук и подвижный стык"
                    : AudioCodec.Names[Math.Max(0, Array.IndexOf(AudioCodec.Extensions, saveExtension))]) : (audioOnly ? "Файл с новой фразой" : "Аудиофайлы • проекты AudioREC")) + "     |     Файлов: " + files.Length;
            }
            catch (Exception x) { DarkPrompt.Ask(this, x.Message, false); }
        }
        private void AcceptFile()
        {
            try
            {
                if (String.IsNullOrWhiteSpace(nameBox.Text)) { nameBox.Focus(); return; }
                // Path.Combine returns the typed name alone when it is rooted, so a full path
                // typed in the name box overrides `folder`; GetFullPath resolves parts like "..".
                string path = Path.GetFullPath(Path.Combine(folder, nameBox.Text));
                // Typing a folder name (or accepting a listed folder) navigates into it instead of
                // choosing it.
                if (Directory.Exists(path)) { LoadFolder(path); return; }
                // When saving, project mode appends ".arec" unless the name already ends with it
                // ("demo" becomes "demo.arec").
                if (saving)
                {
                    if (formats != null)
                    {
                        // A typed extension that is a known codec switches the export format; any
                        // other extension is replaced, so "song.txt" with WAV chosen becomes
                        // "song.wav".
                        string extension = Path.GetExtension(path).ToLowerInvariant();
                        if (Array.IndexOf(AudioCodec.Extensions, extension) >= 0) saveExtension = extension;
                        path = Path.ChangeExtension(path, saveExtension);
                    }
                    else if (!path.EndsWith(saveExtension, StringComparison.OrdinalIgnoreCase)) path += saveExtension;
                    // Declining the overwrite prompt keeps the dialog open.
                    if (File.Exists(path) && DarkPrompt.Ask(this, "Файл уже существует. Заменить его?", true) != DialogResult.Yes) return;
                }
                else if (!File.Exists(path)) { DarkPrompt.Ask(this, "Файл не найден.", false); return; }
                // Checked after the existence test because a typed name can point at any existing
                // file, not just listed ones.
                if (audioOnly && !AudioCodec.CanImport(path)) { DarkPrompt.Ask(this, "Выберите аудиофайл с новой фразой.", false); return; }
                // Setting DialogResult closes the modal dialog, and the entry points then return
                // SelectedPath.
                SelectedPath = path; DialogResult = DialogResult.OK;
            }
            catch (Exception x) { DarkPrompt.Ask(this, x.Message, false); }
        }
    }
}
