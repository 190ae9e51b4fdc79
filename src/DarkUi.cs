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
