/*
 * Draws a Route at a chosen zoom and animates its playback. Set turns the route into frozen
 * geometries once, and SizeTo picks the visible world rectangle and zoom and sizes the element.
 * OnRender draws a cached paper backdrop, then either the finished ink or a ghost path with the
 * pen tip up to Progress, then the markers. SizeTo does nothing without a Plan, so Set must come
 * first. Flags read by Paper take effect only after Set or SizeTo clears the backdrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

public class SheetView : FrameworkElement
{
    static readonly Brush Ink = Color("#123680"), Teal = Color("#008276"), Orange = Color("#D16A21"),
        Red = Color("#C03636"), Ghost = Color("#A1B3CB"), Halo = Color("#4005B099"), Travel = Color("#CCDD854A");
    public Route Plan;
    public bool GridVisible = true, Margins = true, Position = true, Envelope = true, Marks = true, Jumps;
    public double Progress;
    public int Highlight;
    Rect world; double zoom;
    /// <summary>
    /// dark holds one geometry per distinct stroke width, paired with that width; light holds all
    /// strokes together, and jumps holds the pen-up moves.
    /// </summary>
    List<Tuple<Geometry, double>> dark;
    StreamGeometry light, jumps;
    DrawingGroup backdrop;
    InkPlayback playback;

    static Brush Color(string s) { Brush b = (Brush)new BrushConverter().ConvertFromString(s); b.Freeze(); return b; }
    static Pen Line(Brush b, double w, bool dash = false)
    {
        var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        if (dash) p.DashStyle = DashStyles.Dash;
        return p;
    }

    public void Set(Route p)
    {
        // Highlight −1 turns the overlay off, because Paper draws it only for values above 0.
        Plan = p; Progress = 0; Highlight = -1; playback = null; backdrop = null;
        // готовый маршрут хранится геометриями и не пересоздаёт тысячи объектов линии при каждом отрисовывании
        light = new StreamGeometry(); jumps = new StreamGeometry(); dark = new List<Tuple<Geometry, double>>();
        if (p == null) { InvalidateVisual(); return; }
        using (var c = light.Open())
        using (var j = jumps.Open())
        {
            Point g = p.Start;
            foreach (Stroke s in p.Ink)
            {
                // jumps gets one segment from the previous end (Start for the first stroke) to
                // each stroke's first point, and a last one to Finish.
                j.BeginFigure(g, false, false); j.LineTo(s.P[0], true, false);
                c.BeginFigure(s.P[0], false, false);
                for (int i = 1; i < s.P.Count; i++) c.LineTo(s.P[i], true, false);
                g = Planner.End(s);
            }
            j.BeginFigure(g, false, false); j.LineTo(p.Finish, true, false);
        }
        // Strokes are grouped by width so that each group is drawn with one pen of its own width.
        foreach (var by in from s in p.Ink group s by s.Width)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
                foreach (Stroke s in by) { c.BeginFigure(s.P[0], false, false); for (int i = 1; i < s.P.Count; i++) c.LineTo(s.P[i], true, false); }
            g.Freeze(); dark.Add(Tuple.Create<Geometry, double>(g, by.Key));
        }
        light.Freeze(); jumps.Freeze();
        InvalidateVisual();
    }

    public void SizeTo(double width, double height, double factor)
    {
        if (Plan == null) return;
        backdrop = null;
        world = Plan.F.Paper;
        if (Envelope && Plan.F.M.Active) { world.Union(Plan.F.Reach); world.Union(Plan.Start); world.Union(Plan.Finish); }
        if (Plan.Errors.Count > 0)
            foreach (Issue e in Plan.Errors)
                if (Math.Abs(e.At.X) < world.Width * 3 && Math.Abs(e.At.Y) < world.Height * 3) world.Union(e.At);
        // The world is fitted into the space left after 30 by 19 pixels of padding, never less
        // than 60 by 90, with a floor of 0.005 before factor. For example, a 210 by 297 world in
        // an 870 by 1207 area gives min(4, 4) = 4.
        zoom = Math.Max(.005, Math.Min(Math.Max(60, width - 30) / world.Width, Math.Max(90, height - 19) / world.Height)) * factor;
        // The extra 20 and 16 pixels leave room for the 10 and 7 pixel offsets in OnRender.
        Width = Math.Min(24000, world.Width * zoom + 20);
        Height = Math.Min(24000, world.Height * zoom + 16);
        InvalidateVisual();
    }

    void Paper(DrawingContext d, double u)
    {
        Route p = Plan; Frame f = p.F; Settings s = f.S; Rect r = f.Paper;
        // r becomes a shadow shifted by one and two screen pixels.
        r.Offset(u, 2 * u);
        d.DrawRectangle(Color("#CBD6DD"), null, r);
        d.DrawRectangle(Brushes.White, Line(Color("#C8D1DA"), u), f.Paper);
        if (GridVisible)
        {
            Pen g = Line(Color("#C6E0F5"), .68 * u), centre = Line(Color("#EF929C"), 1.1 * u);
            if (!s.GridLines && !s.Verso)
                for (double x = s.Left; x < s.W; x += s.Grid) d.DrawLine(g, f.Rotate(new Point(x, 0)), f.Rotate(new Point(x, s.H)));
            double edge = s.Verso ? s.Right : s.Left;
            // Without Verso, the loop above already drew from Left rightwards, so this one stops
            // at Left and fills only the lines before it on the same spacing. With Verso it spans
            // the whole width, aligned to Right.
            if (!s.GridLines)
                for (double x = edge % s.Grid; x < s.W; x += s.Grid) { if (!s.Verso && x >= edge - 1e-8) break; d.DrawLine(g, f.Rotate(new Point(x, 0)), f.Rotate(new Point(x, s.H))); }
            for (double y = s.Top % s.Grid; y < s.H; y += s.Grid) d.DrawLine(g, f.Rotate(new Point(0, y)), f.Rotate(new Point(s.W, y)));
            double sx = s.Verso ? s.Right : (s.W - s.Right); d.DrawLine(centre, f.Rotate(new Point(sx, 0)), f.Rotate(new Point(sx, s.H)));
        }
        if (Margins) d.DrawRectangle(null, Line(Color("#5BA69B"), .95 * u, true), f.Safe);
        if (Envelope && f.M.Active)
        {
            d.DrawRectangle(null, Line(Orange, 1.4 * u, true), f.Reach);
            if (!f.Clamp.IsEmpty) d.DrawRectangle(Color("#50EF6846"), Line(Red, 1.1 * u), f.Clamp);
            d.DrawEllipse(Brushes.White, Line(Orange, 1.6 * u), f.Pivot, 4 * u, 4 * u);
        }
        if (Jumps) d.DrawGeometry(null, Line(Color("#D18652"), .92 * u, true), jumps);
        if (Highlight > 0)
            foreach (Stroke stroke in p.Ink.Where(a => a.Line == Highlight))
            {
                Pen w = Line(Color("#66FBC642"), Math.Max(4 * u, 1.15));
                for (int i = 1; i < stroke.P.Count; i++) d.DrawLine(w, stroke.P[i - 1], stroke.P[i]);
            }
    }

    protected override void OnRender(DrawingContext d)
    {
        if (Plan == null || zoom == 0) return;
        // u is one screen pixel in world units, which keeps line widths constant on screen at any
        // zoom.
        Route p = Plan; double u = 1 / zoom;
        d.PushTransform(new MatrixTransform(zoom, 0, 0, zoom, 10 - world.Left * zoom, 7 - world.Top * zoom));
        // страница кэшируется как предыдущий холст позади готового маршрута, а прогресс не пересоздаёт её
        if (backdrop == null) { var b = new DrawingGroup(); using (var g = b.Open()) Paper(g, u); b.Freeze(); backdrop = b; }
        d.DrawDrawing(backdrop);
        if (Progress == 0 || Progress >= 1)
        {
            foreach (var pair in dark)
                d.DrawGeometry(null, Line(Ink, Math.Max(pair.Item2, .91 * u)), pair.Item1);
        }
        else
        {
            d.DrawGeometry(null, Line(Ghost, Math.Max(.9 * u, p.F.S.Pen)), light);
            // The playback is made lazily and dropped by Set, and it draws up to the distance
            // Total × Progress. The returned tip then decides between the pen-down and pen-up
            // markers.
            if (playback == null) playback = new InkPlayback(p);
            var tip = playback.Render(p.Total * Progress, d, Ink, u);
            if (tip.Down) { d.DrawEllipse(Halo, null, tip.At, 9 * u, 9 * u); d.DrawEllipse(Teal, Line(Brushes.White, 1.65 * u), tip.At, 4.7 * u, 4.7 * u); }
            else { d.DrawLine(Line(Travel, 1.25 * u, true), tip.From, tip.At); d.DrawEllipse(Brushes.White, Line(Orange, 1.8 * u), tip.At, 4.6 * u, 4.6 * u); }
        }
        // These markers sit on the first and last ink points, not on Start and Finish.
        if (Position && p.Ink.Count > 0 && (Progress == 0 || Progress >= 1))
        {
            Point a = p.Ink[0].P[0], b = Planner.End(p.Ink.Last());
            d.DrawEllipse(Teal, Line(Brushes.White, 1.3 * u), a, 4.2 * u, 4.2 * u);
            d.DrawEllipse(Brushes.White, Line(Orange, 1.7 * u), b, 3.8 * u, 3.8 * u);
        }
        if (Marks && p.FirstFault != null) d.DrawEllipse(Red, Line(Brushes.White, 1.3 * u), p.FirstFault.At, 4.6 * u, 4.6 * u);
        if (Marks) foreach (Issue e in p.Errors) { d.DrawEllipse(Color("#30FA443C"), Line(Red, 1.6 * u), e.At, 7 * u, 7 * u); d.DrawEllipse(Red, null, e.At, 2 * u, 2 * u); }
        d.Pop();
    }
}
