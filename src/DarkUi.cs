using System; using System.Drawing; using System.Windows.Forms;
internal class DarkRenderer : ToolStripProfessionalRenderer {
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) { using (SolidBrush b = new SolidBrush(e.Item.Selected ? Color.FromArgb(65,65,65) : Color.FromArgb(35,35,35))) e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size)); }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = Color.Gainsboro; base.OnRenderItemText(e); }
}
internal class DarkPrompt : DarkWindow {
    public static DialogResult Ask(IWin32Window owner,string message,bool question) {
        using (DarkPrompt d=new DarkPrompt()) {
            // The window can grow but never shrink below 520 by 230.
            d.Text="AudioREC"; d.Size=new Size(520,230); d.MinimumSize=d.Size;
            Label l=new Label{Text=message,Dock=DockStyle.Fill,Padding=new Padding(20),AutoEllipsis=true}; d.Controls.Add(l); l.BringToFront();
            FlowLayoutPanel p=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)}; d.Controls.Add(p); p.BringToFront();
            string[] names=question?new string[]{"Отмена","Не сохранять","Сохранить"}:new string[]{"OK"}; DialogResult[] results=question?new DialogResult[]{DialogResult.Cancel,DialogResult.No,DialogResult.Yes}:new DialogResult[]{DialogResult.OK};
            // The panel flows right to left, so the first button added sits rightmost.
            for(int i=0;i<names.Length;i++) {
                Button b=new DarkButton{Text=names[i],DialogResult=results[i],AutoSize=true,Height=34,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(48,48,48),ForeColor=Color.White}; p.Controls.Add(b);
                // Index 0 is the Esc button and the last is the Enter button; with only OK they
                // are the same button, so both keys return OK.
                if(i==0) d.CancelButton=b; if(i==names.Length-1) d.AcceptButton=b;
            }
            return d.ShowDialog(owner);
        }
    }
}
internal class DarkButton : Button {
    // The dark flat look is set by each caller; the focus frame would draw a light box on it.
    protected override bool ShowFocusCues { get { return false; } }
}
/// <summary>
/// The horizontal timeline bar shared by all tracks.
/// </summary>
internal class DarkTrackScroll : HScrollBar {
    public DarkTrackScroll() { BackColor = Color.FromArgb(32, 36, 43); }
}
/// <summary>
/// Holds the track cards. Child 0 is the viewport's own vertical scroll bar; the cards follow it in
/// child order, top to bottom.
/// </summary>
internal class TrackViewport : Panel {
    readonly VScrollBar bar = new VScrollBar();
    bool arranging;
    public TrackViewport() {
        Controls.Add(bar);
        bar.Scroll += delegate { ArrangeCards(); };
    }
    public void ArrangeCards() {
        // Moving the cards raises Layout again; the flag stops that from recursing.
        if (arranging) return;
        arranging = true;
        try {
            int total = 0;
            for (int i = 1; i < Controls.Count; i++) total += Controls[i].Height + Controls[i].Margin.Vertical;
            bar.SetBounds(ClientSize.Width - bar.Width, 0, bar.Width, ClientSize.Height);
            bar.Enabled = total > ClientSize.Height;
            bar.Maximum = Math.Max(0, total - 1); bar.LargeChange = Math.Max(1, ClientSize.Height);
            // The bar only reaches Maximum − LargeChange + 1, so the last card ends at the bottom.
            bar.Value = bar.Enabled ? Math.Min(bar.Value, total - ClientSize.Height) : 0;
            int y = -bar.Value, width = Math.Max(0, ClientSize.Width - bar.Width);
            for (int i = 1; i < Controls.Count; i++) {
                Control card = Controls[i];
                card.SetBounds(card.Margin.Left, y + card.Margin.Top, Math.Max(0, width - card.Margin.Horizontal), card.Height);
                y += card.Height + card.Margin.Vertical;
            }
        } finally { arranging = false; }
    }
    public void Reveal(Control card) {
        ArrangeCards();
        if (!bar.Enabled) return;
        int top = card.Top - card.Margin.Top, bottom = card.Bottom + card.Margin.Bottom;
        int value = top < 0 ? bar.Value + top : bottom > ClientSize.Height ? bar.Value + bottom - ClientSize.Height : bar.Value;
        bar.Value = Math.Max(0, Math.Min(bar.Maximum - bar.LargeChange + 1, value));
        ArrangeCards();
    }
}
