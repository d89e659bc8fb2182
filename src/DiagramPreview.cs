/*
 * Shows a preview window near the mouse pointer that is kept out of the taskbar and shown without
 * activation, and draws it with a callback the caller supplies. Present stores the callback,
 * places and shows the window, and forces a repaint. OnPaint hands the callback the whole client
 * area, and Dismiss hides the window and drops the callback, so a later repaint draws only the
 * white background.
 */
namespace FindOrbGui {
internal sealed class DiagramPreview : System.Windows.Forms.Form {
	private System.Action<System.Drawing.Graphics, System.Drawing.RectangleF>? painter;
	private const int HitTransparent=-1;
	protected override bool ShowWithoutActivation=>true;
	protected override System.Windows.Forms.CreateParams CreateParams{get{System.Windows.Forms.CreateParams parameters=base.CreateParams; parameters.ExStyle|=0x80000A0; return parameters;}}
	internal DiagramPreview(){ FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedSingle; ShowInTaskbar=false; StartPosition=System.Windows.Forms.FormStartPosition.Manual; DoubleBuffered=true; BackColor=System.Drawing.Color.White; }
	internal void Present(System.Windows.Forms.Control owner,System.Action<System.Drawing.Graphics,System.Drawing.RectangleF> draw){
		painter=draw;
		System.Drawing.Rectangle working=System.Windows.Forms.Screen.FromControl(owner).WorkingArea;
		System.Drawing.Point cursor=System.Windows.Forms.Cursor.Position;
		System.Drawing.Size size=new(Math.Max(160,working.Width/2),Math.Max(120,working.Height/2));
		// The window is half the working area, at least 160×120, placed 20 pixels right of and
		// below the pointer, and clamped to stay inside the working area.
		Bounds=new(Math.Clamp(cursor.X+20,working.Left,working.Right-size.Width),Math.Clamp(cursor.Y+20,working.Top,working.Bottom-size.Height),size.Width,size.Height);
		if(!Visible)Show(owner.FindForm()); Invalidate();
	}
	protected override void OnPaint(System.Windows.Forms.PaintEventArgs e){ base.OnPaint(e); e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; painter?.Invoke(e.Graphics,new System.Drawing.RectangleF(0,0,ClientSize.Width,ClientSize.Height)); }
	/// <summary>
	/// The two intercepted messages are answered here and never reach the base handler.
	/// </summary>
	protected override void WndProc(ref System.Windows.Forms.Message m){ if(m.Msg==0x84){ m.Result=new System.IntPtr(HitTransparent); return; } if(m.Msg==0x21){ m.Result=new System.IntPtr(3); return; } base.WndProc(ref m); }
	internal void Dismiss(){ Hide(); painter=null; }
}
}
