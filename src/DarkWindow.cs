/*
 * Builds a borderless dark form with its own title bar, and other forms derive from it. The title
 * bar holds a logo, a caption and three buttons. Left-dragging the bar moves the window and
 * right-clicking it opens a restore, minimize, maximize and close menu, which Alt+Space also
 * opens. The window procedure limits maximizing to the monitor's working area and turns a 6-pixel
 * border into resize handles.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal class DarkWindow : Form
{
	/// <summary>
	/// Field order must match the Win32 MINMAXINFO layout, because WndProc reads and writes it in
	/// place through LParam.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct MinMax
	{
		public Point reserved;

		public Point maxSize;

		public Point maxPosition;

		public Point minTrack;

		public Point maxTrack;
	}

	[DllImport("user32.dll")]
	private static extern bool ReleaseCapture();

	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

	protected readonly Panel titleBar;

	private PictureBox logo;

	private Label caption;

	private ContextMenuStrip systemMenu;

	public DarkWindow()
	{
		titleBar = new Panel();
		logo = new PictureBox();
		caption = new Label();
		systemMenu = new ContextMenuStrip();
		// A borderless form gets no frame repaint, so it repaints fully on resize and is
		// double-buffered to avoid flicker.
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		FormBorderStyle = FormBorderStyle.None;
		BackColor = Color.FromArgb(29, 29, 29);
		ForeColor = Color.FromArgb(235, 235, 235);
		Font = new Font("Segoe UI", 10f);
		// The 1-pixel padding keeps docked children off the outer edge, leaving a thin frame of
		// BackColor.
		Padding = new Padding(1);
		StartPosition = FormStartPosition.CenterScreen;
		titleBar.Height = 42;
		titleBar.Dock = DockStyle.Top;
		titleBar.BackColor = Color.FromArgb(24, 24, 24);
		caption.Dock = DockStyle.Fill;
		caption.Padding = new Padding(4, 10, 0, 0);
		caption.ForeColor = this.ForeColor;
		titleBar.Controls.Add(caption);
		this.Controls.Add(titleBar);
		using (Stream stream = typeof(DarkWindow).Assembly.GetManifestResourceStream("AudioREC.Logo.png"))
		{
			if (stream != null)
			{
				using (Image image = Image.FromStream(stream))
				{
					logo.Image = new Bitmap(image);
				}
			}
		}
		using (Stream stream = typeof(DarkWindow).Assembly.GetManifestResourceStream("AudioREC.Icon.ico"))
		{
			if (stream != null)
			{
				using (Icon icon = new Icon(stream))
				{
					this.Icon = (Icon)icon.Clone();
				}
			}
		}
		logo.Dock = DockStyle.Left;
		logo.Width = 44;
		logo.Padding = new Padding(10, 7, 6, 7);
		logo.SizeMode = PictureBoxSizeMode.Zoom;
		logo.BackColor = titleBar.BackColor;
		titleBar.Controls.Add(logo);
		// The caption is docked Fill, so the logo is sent to the back to dock first and the
		// caption fills what remains.
		logo.SendToBack();
		TitleButton("−", delegate
		{
			this.WindowState = FormWindowState.Minimized;
		});
		TitleButton("□", ToggleMax);
		TitleButton("×", delegate
		{
			this.Close();
		});
		systemMenu.Renderer = new DarkRenderer();
		systemMenu.BackColor = Color.FromArgb(35, 35, 35);
		systemMenu.ForeColor = this.ForeColor;
		systemMenu.ShowImageMargin = false;
		systemMenu.Items.Add("Восстановить", null, delegate
		{
			this.WindowState = FormWindowState.Normal;
		});
		systemMenu.Items.Add("Свернуть", null, delegate
		{
			this.WindowState = FormWindowState.Minimized;
		});
		systemMenu.Items.Add("Развернуть", null, delegate
		{
			this.WindowState = FormWindowState.Maximized;
		});
		systemMenu.Items.Add(new ToolStripSeparator());
		systemMenu.Items.Add("Закрыть    Alt+F4", null, delegate
		{
			this.Close();
		});
		// A left press releases mouse capture and posts a non-client button-down on the caption
		// area (WM_NCLBUTTONDOWN with HTCAPTION), so Windows runs its own move loop as if the real
		// caption were dragged.
		MouseEventHandler titleMouseDown = delegate(object s, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				systemMenu.Show(Cursor.Position);
			}
			else if (e.Button == MouseButtons.Left)
			{
				ReleaseCapture();
				SendMessage(this.Handle, 161, (IntPtr)2, IntPtr.Zero);
			}
		};
		logo.MouseDown += titleMouseDown;
		logo.DoubleClick += delegate
		{
			ToggleMax();
		};
		titleBar.MouseDown += titleMouseDown;
		caption.MouseDown += titleMouseDown;
		caption.DoubleClick += delegate
		{
			ToggleMax();
		};
		// Keeps the painted caption in step with Form.Text, since the native caption is hidden.
		this.TextChanged += delegate
		{
			caption.Text = this.Text;
		};
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		// Posted so a second layout and repaint run after the first show, once child controls
		// created by derived forms exist; the check covers a form closed before the posted call
		// runs.
		this.BeginInvoke(new Action(delegate
		{
			if (!this.IsDisposed)
			{
				this.PerformLayout();
				this.Invalidate(true);
			}
		}));
	}

	protected override void OnResizeEnd(EventArgs e)
	{
		base.OnResizeEnd(e);
		this.Invalidate(true);
	}

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);
		this.Invalidate(true);
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		// Docked controls at the back of the z-order dock first, so this claims the top strip
		// before a derived form's Fill controls.
		titleBar.SendToBack();
		this.PerformLayout();
	}

	private void TitleButton(string text, Action action)
	{
		Button button = new DarkButton
		{
			Text = text,
			Dock = DockStyle.Right,
			Width = 45,
			FlatStyle = FlatStyle.Flat,
			BackColor = titleBar.BackColor,
			ForeColor = this.ForeColor,
			TabStop = false
		};
		button.FlatAppearance.BorderSize = 0;
		button.FlatAppearance.MouseOverBackColor = ((text == "×") ? Color.FromArgb(175, 45, 60) : Color.FromArgb(55, 55, 55));
		button.Click += delegate
		{
			action();
		};
		titleBar.Controls.Add(button);
	}

	private void ToggleMax()
	{
		this.WindowState = (this.WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized;
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys key)
	{
		if (key == (Keys.Alt | Keys.Space))
		{
			// Opens the menu just below the 42-pixel title bar, inside the 1-pixel padding.
			systemMenu.Show(this.PointToScreen(new Point(1, 42)));
			return true;
		}
		return base.ProcessCmdKey(ref msg, key);
	}

	protected override void WndProc(ref Message m)
	{
		// WM_GETMINMAXINFO: the maximized position is relative to the monitor origin. Example:
		// bounds at (1920,0) and working area (1920,0,1920,1040) give position (0,0) and size
		// 1920x1040, which leaves the taskbar uncovered.
		if (m.Msg == 36)
		{
			base.WndProc(ref m);
			MinMax minMax = (MinMax)Marshal.PtrToStructure(m.LParam, typeof(MinMax));
			Rectangle workingArea = Screen.FromHandle(this.Handle).WorkingArea;
			Rectangle bounds = Screen.FromHandle(this.Handle).Bounds;
			minMax.maxPosition = new Point(workingArea.X - bounds.X, workingArea.Y - bounds.Y);
			minMax.maxSize = new Point(workingArea.Width, workingArea.Height);
			minMax.minTrack = new Point(this.MinimumSize.Width, this.MinimumSize.Height);
			Marshal.StructureToPtr(minMax, m.LParam, false);
		}
		else
		{
			base.WndProc(ref m);
			// WM_NCHITTEST: the handles apply only in the Normal state. The base result is kept
			// when the point is not within 6 pixels of an edge.
			if (m.Msg == 132 && this.WindowState == FormWindowState.Normal)
			{
				// LParam packs screen X in the low 16 bits and Y in the high 16. The short casts
				// keep the sign for monitors left of or above the primary one.
				Point point = this.PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
				bool left = point.X < 6;
				bool right = point.X >= this.Width - 6;
				bool top = point.Y < 6;
				bool bottom = point.Y >= this.Height - 6;
				// These map to the Win32 HTLEFT..HTBOTTOMRIGHT codes, and corners win over edges.
				// Example: Width 800 and point (795,3) gives top and right, so the result is 14
				// (top-right).
				int hitTest = (top ? (left ? 13 : (right ? 14 : 12)) : (bottom ? (left ? 16 : (right ? 17 : 15)) : (left ? 10 : (right ? 11 : 0))));
				if (hitTest != 0)
				{
					m.Result = (IntPtr)hitTest;
				}
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			systemMenu.Dispose();
			if (logo.Image != null)
			{
				logo.Image.Dispose();
			}
			if (this.Icon != null)
			{
				this.Icon.Dispose();
			}
		}
		base.Dispose(disposing);
	}
}
