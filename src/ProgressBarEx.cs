/*
 * Draws the bar by hand. OnPaint fills the whole client area with the track colour, then fills a
 * strip from the left edge whose width is Width times Value. Setting Value invalidates the
 * control, so every change is repainted.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>Thin flat progress bar in the launcher's colours. Value runs from 0 to 1.</summary>
public class ProgressBarEx : Control
{
    static readonly Color Track = Color.FromArgb(20, 28, 36);
    static readonly Color Fill = Color.FromArgb(217, 177, 59);
    float _value;

    public ProgressBarEx()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public float Value
    {
        get { return _value; }
        set { _value = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (SolidBrush track = new SolidBrush(Track))
            e.Graphics.FillRectangle(track, ClientRectangle);
        using (SolidBrush fill = new SolidBrush(Fill))
            e.Graphics.FillRectangle(fill, 0, 0, Width * _value, Height);
    }
}
