/*
 * Replays a planned route as preview ink. The constructor walks the route once and splits it into
 * runs of one pen width. Each run is traced into a frozen geometry tagged with the distance where
 * it ends. Render draws whole every run that ends by the requested distance. It re-walks the run
 * holding that distance to trace the partial ink and find the pen. Past the last run, it
 * interpolates the parking travel.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// Replays a planned route as ink: what has been written up to a given
/// distance along the route, and where the pen is at that distance.
/// </summary>
internal sealed class InkPlayback
{
    /// <summary>
    /// Where the pen is, and whether it touches the page.
    /// </summary>
    internal struct Tip
    {
        internal Point At;      // the pen, in document space
        internal Point From;    // where the current stretch began
        internal bool Down;     // drawing rather than travelling

        internal Tip(Point a, Point b, bool down)
        {
            this.At = a;
            this.From = b;
            this.Down = down;
        }
    }

    /// <summary>A run of strokes drawn with one pen, as a geometry.</summary>
    sealed class Run
    {
        internal Cursor Start;
        internal double End;    // route distance at the end of the run
        internal double Width;
        internal StreamGeometry Geometry;
    }

    /// <summary>A position along the route.</summary>
    struct Cursor
    {
        internal Point At;
        internal int Path;
        /// <summary>
        /// Index in P of the point being headed for; 0 means the pen-up travel to the stroke's
        /// first point.
        /// </summary>
        internal int Vertex;
        internal double Distance;
    }

    Route route;
    List<Run> runs = new List<Run>();
    /// <summary>
    /// Cursor at the route's end, where the parking travel to Finish begins.
    /// </summary>
    Cursor last;

    internal InkPlayback(Route plan)
    {
        this.route = plan;

        Cursor cursor = new Cursor();
        cursor.At = plan.Start;
        // Walk also stops after 512 segments, so a long stretch of one width becomes several runs,
        // each continuing from the previous cursor.
        while (cursor.Path < route.Ink.Count)
        {
            Run run = new Run();
            run.Start = cursor;
            run.Width = plan.Ink[cursor.Path].Width;
            run.Geometry = new StreamGeometry();
            // The context must be closed before Freeze, because the geometry is only filled once
            // its context is closed.
            using (StreamGeometryContext context = run.Geometry.Open())
                Walk(ref cursor, run.Width, double.PositiveInfinity, context);
            run.End = cursor.Distance;
            run.Geometry.Freeze();
            runs.Add(run);
        }
        last = cursor;
    }

    /// <summary>
    /// Follows the strokes of one width from the cursor, up to the given
    /// distance, tracing the pen-down parts into the context if there is one.
    /// </summary>
    Tip Walk(ref Cursor cursor, double width,
        double until, StreamGeometryContext context)
    {
        bool lift = true;
        // Render re-walks a run from its start with the same cap, so it stops at the same segment
        // the stored run did.
        for (int loop = 0; loop < 512 && cursor.Path < route.Ink.Count; loop++)
        {
            Stroke stroke = route.Ink[cursor.Path];
            if (stroke.Width != width)
                break;                    // the run is over
            Point from = cursor.At;
            Point to = stroke.P[cursor.Vertex];
            bool smudge = cursor.Vertex != 0;
            double step = Planner.Len(from, to);
            // Zero-length steps never stop the walk. With Distance 10, step 4 and until 11, the
            // fraction is 0.25, so the pen stops a quarter of the way along. If until is already
            // behind Distance, the fraction clamps to 0 and the pen stays at from.
            bool stop = step > 0.0 && cursor.Distance + step > until;
            if (stop)
                to = from + (to - from) * Math.Max(0.0,
                    (until - cursor.Distance) / step);
            if (smudge && context != null)
            {
                // A new figure starts only after travel, so consecutive drawn segments of a stroke
                // join into one open polyline.
                if (lift)
                    context.BeginFigure(from, false, false);
                context.LineTo(to, true, false);
            }
            if (stop)
                return new Tip(to, from, smudge);
            lift = !smudge;
            cursor.At = to;
            cursor.Distance += step;
            if (++cursor.Vertex == stroke.P.Count)
            {
                cursor.Path += 1;
                cursor.Vertex = 0;
            }
        }
        return new Tip(cursor.At, cursor.At, false);
    }

    /// <summary>
    /// Draws what has been written up to the given distance and reports
    /// where the pen is. Drawing is optional so that one routine holds where
    /// the machine is at any distance, as well as showing it.
    /// </summary>
    internal Tip Render(double distance, DrawingContext dc,
        Brush ink, double unit)
    {
        Pen pen = null;
        foreach (Run run in runs)
        {
            if (dc != null)
            {
                // Strokes thinner than 0.91 unit are widened to that, and a new Pen is made only
                // when the width differs from the previous run's.
                double width = Math.Max(run.Width, 0.91 * unit);
                if (pen == null || width != pen.Thickness)
                    pen = new Pen(ink, width)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    };
            }
            // Runs are in route order, so every run ending at or before the distance is complete,
            // and the first one past it holds the pen.
            if (run.End <= distance)
            {
                if (dc != null)
                    dc.DrawGeometry(null, pen, run.Geometry);
            }
            else
            {
                // the run the pen is in, traced to the exact stop
                Cursor cursor = run.Start;
                if (dc == null)
                    return Walk(ref cursor, run.Width, distance, null);
                StreamGeometry geometry = new StreamGeometry();
                Tip at;
                using (StreamGeometryContext context = geometry.Open())
                    at = Walk(ref cursor, run.Width,
                        distance, context);
                dc.DrawGeometry(null, pen, geometry);
                return at;
            }
        }
        // the travel from the last stroke to the finish
        double fraction = route.Park > 0.0
            ? Math.Min(1.0, Math.Max(0.0, (distance - last.Distance)
                / route.Park)) : 1.0;
        return new Tip(
            last.At + (route.Finish - last.At) * fraction,
            last.At, false);
    }
}
