/*
 * An animated splash panel that fills its parent until the main window is ready. A UI timer
 * advances the spinner angle and invalidates the panel. OnPaint redraws the whole frame each time:
 * the gradient background, a hexagon with a bolt, the spinning arc and two text lines. Close stops
 * the timer, detaches the panel and disposes it, and the Dispose override also releases the timer.
 */
using System.Drawing.Drawing2D;

namespace Bridge;

// Splash zaslon med hladnim startom glavnega okna: namesto praznega okna uporabnik vidi
// animiran nalagalnik.
internal sealed class SplashOverlay : Panel
{
    private float _angle;
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 }; // ~30 fps

    public SplashOverlay()
    {
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(15, 16, 23);
        _tick.Tick += OnTick;
        _tick.Start();
    }

    // Ustavi animacijo, odstrani splash iz starša in ga sprosti.
    public void Close()
    {
        // Returning early makes repeated Close calls harmless after the first one has disposed the
        // panel.
        if (IsDisposed) return;
        _tick.Stop();
        // The panel is removed from its parent before Dispose so the parent no longer lays it out
        // or paints it.
        Parent?.Controls.Remove(this);
        Dispose();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var rect = ClientRectangle;
        using (var bgBrush = new LinearGradientBrush(rect, Color.FromArgb(11, 12, 18), Color.FromArgb(21, 23, 34), 55f))
            g.FillRectangle(bgBrush, rect);

        float cx = rect.Width / 2f;
        // Moving the centre 18 px up keeps the icon, spinner and text below it roughly centred as
        // a group.
        float cy = rect.Height / 2f - 18;

        // Šestkotna ikona z barvnim prelivom.
        var c1 = Color.FromArgb(125, 155, 255);
        var c2 = Color.FromArgb(168, 119, 255);
        const float outerR = 34f;

        var hexOut = new PointF[6];
        for (int i = 0; i < 6; i++)
        {
            // Angles run 60° apart starting at -90°, so vertex 0 lies straight above the centre
            // and the hexagon points up.
            double a = Math.PI / 180.0 * (60 * i - 90);
            hexOut[i] = new PointF(cx + outerR * (float)Math.Cos(a), cy + outerR * (float)Math.Sin(a));
        }
        using (var outlineBrush = new LinearGradientBrush(new PointF(cx - outerR, cy - outerR), new PointF(cx + outerR, cy + outerR), c1, c2))
        using (var pen = new Pen(outlineBrush, 4f) { LineJoin = LineJoin.Round })
        {
            // This uses the same two colours at alpha 38, giving a faint fill under the opaque
            // gradient outline.
            using var fill = new LinearGradientBrush(new PointF(cx - outerR, cy - outerR), new PointF(cx + outerR, cy + outerR), Color.FromArgb(38, c1), Color.FromArgb(38, c2));
            g.FillPolygon(fill, hexOut);
            g.DrawPolygon(pen, hexOut);

            // Strela v sredini šestkotnika.
            const float scale = 17f / 16f;
            // The bolt points are offsets from the centre times scale. The largest vertical
            // offset, 21 × 17/16 ≈ 22.3 px, stays inside outerR of 34.
            var bolt = new[]
            {
                new PointF(cx + 2 * scale, cy - 21 * scale),
                new PointF(cx - 11 * scale, cy + 2 * scale),
                new PointF(cx - 1 * scale, cy + 2 * scale),
                new PointF(cx - 4 * scale, cy + 21 * scale),
                new PointF(cx + 11 * scale, cy - 4 * scale),
                new PointF(cx + 1 * scale, cy - 4 * scale),
            };
            // The bolt is filled with the outline's gradient brush so it shares the hexagon's
            // colours.
            g.FillPolygon(outlineBrush, bolt);
        }

        // Vrteči se 300-stopinjski lok.
        float loaderCx = rect.Width / 2f;
        // The spinner box starts 22 px below the hexagon's lowest vertex (cy + outerR).
        float loaderY = cy + outerR + 22f;
        using var loaderPen = new Pen(Color.FromArgb(125, 155, 255), 3) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The arc box is 26 × 26 px, centred by subtracting 13. A 300° sweep leaves a 60° gap, and
        // the gap moves as _angle changes.
        g.DrawArc(loaderPen, loaderCx - 13f, loaderY, 26f, 26f, _angle, 300f);

        using var font = new Font("Segoe UI Semibold", 15f);
        using var smallFont = new Font("Segoe UI", 8.5f);
        using var textBrush = new SolidBrush(Color.FromArgb(236, 238, 247));
        using var dimBrush = new SolidBrush(Color.FromArgb(154, 160, 183));
        using var format = new StringFormat { Alignment = StringAlignment.Center };
        // The spinner ends at 22 + 26 = 48 px below the hexagon, so the title at 62 px sits 14 px
        // under it.
        g.DrawString("gta-assistant", font, textBrush, cx, cy + outerR + 62, format);
        g.DrawString("Nalagam...", smallFont, dimBrush, cx, cy + outerR + 90, format);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // At 8° per 33 ms tick, one turn takes 45 ticks, about 1.5 s. The modulo keeps the angle
        // in the range 0 to 360.
        _angle = (_angle + 8f) % 360f;
        Invalidate();
    }
}
