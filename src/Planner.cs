/*
 * Turns an ink page into a checked, measured route. Build places each path through a Frame made
 * from the settings and validates it. It can then merge and reverse strokes with Improve, and on
 * an active machine it snaps points through ToMotor and Inverse. After that it validates again,
 * sums the lengths and seals the result. Validate walks the carriage from Start through every
 * point to Finish, and Box and Move report every excess through Check into the route's shared
 * Errors and FirstFault. Fit writes Scale and the offsets back into the settings, and Build reads
 * Scale for widths and errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

/// <summary>один отказ без двойного учёта близких точек</summary>
public sealed class Issue
{
    public string Message; public int Line; public Point At; public double Amount;
    public override string ToString()
    { return (Line > 0 ? "Строка " + Line + " · " : "") + Message + (Amount > 0 ? " на " + Amount.ToString("0.###") + " мм" : ""); }
}

/// <summary>одна готовая дорожка: рабочие штрихи, холостые ходы и расчёт пути</summary>
public sealed class Route
{
    /// <summary>
    /// Errors holds at most 32 entries, one per message, and Planner.Check fills it. FirstFault
    /// keeps the earliest excess, even after a later one with the same message replaces that entry.
    /// </summary>
    public Frame F; public List<Stroke> Ink = new List<Stroke>(); public List<Issue> Errors = new List<Issue>();
    public Issue FirstFault;
    /// <summary>
    /// Approach runs from Start to the first stroke, Travel sums the pen-up gaps between strokes,
    /// and Park runs to Finish. RawTravel and Pairs describe the gaps in input order, before any
    /// merge or reversal.
    /// </summary>
    public double Draw, Travel, Approach, Park, RawTravel; public int Initial, Pairs;
    public Point Start, Finish; public string Hash;
    public bool Valid { get { return Ink.Count > 0 && Errors.Count == 0; } }
    public double Total { get { return Draw + Travel + Approach + Park; } }

    /// <summary>SHA-256 по математически значимым полям; счётчики не входят, поэтому пересчёт не портит работу</summary>
    public string Seal()
    {
        using (var h = System.Security.Cryptography.SHA256.Create())
        using (var m = new System.IO.MemoryStream())
        using (var w = new System.IO.BinaryWriter(m))
        {
            w.Write("SIM_ABSOLUTE_MM_v1");
            w.Write(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32000000 }.Serialize(F.S));
            w.Write(Start.X); w.Write(Start.Y); w.Write(Finish.X); w.Write(Finish.Y);
            foreach (var s in Ink)
            {
                w.Write(s.Line); w.Write(s.Width); w.Write(s.P.Count);
                foreach (Point p in s.P) { w.Write(p.X); w.Write(p.Y); }
            }
            w.Flush();
            return BitConverter.ToString(h.ComputeHash(m.GetBuffer(), 0, (int)m.Length)).Replace("-", "");
        }
    }
}

public static class Planner
{
    public static double Len(Point a, Point b) { double x = a.X - b.X, y = a.Y - b.Y; return Math.Sqrt(x * x + y * y); }
    public static Point End(Stroke s) { return s.P[s.P.Count - 1]; }

    static void Check(Route q, string msg, int line, Point at, double n)
    {
        // Amounts up to 1e-8 count as no fault. A repeated message keeps one entry with the
        // largest amount and its line and point: 0.3 then 0.5 leave one entry of 0.5, and a later
        // 0.2 changes nothing.
        if (n <= 1e-8) return;
        if (q.FirstFault == null) q.FirstFault = new Issue { Message = msg, Line = line, At = at, Amount = n };
        foreach (var e in q.Errors) if (e.Message == msg)
        {
            if (e.Amount < n) { e.Amount = n; e.Line = line; e.At = at; }
            return;
        }
        if (q.Errors.Count < 32) q.Errors.Add(new Issue { Message = msg, Line = line, At = at, Amount = n });
    }
    static void Box(Route q, Rect r, Point b, double rad, int line, string label)
    {
        // Each edge is checked on its own, measuring how far the circle of radius rad crosses it:
        // Left 10, b.X 10.2 and rad 0.5 report 0.3 on the left.
        if (b.X - rad < r.Left) Check(q, label + " слева", line, b, r.Left - b.X + rad);
        if (b.X + rad > r.Right) Check(q, label + " справа", line, b, b.X + rad - r.Right);
        if (b.Y - rad < r.Top) Check(q, label + " сверху", line, b, r.Top - b.Y + rad);
        if (b.Y + rad > r.Bottom) Check(q, label + " снизу", line, b, b.Y + rad - r.Bottom);
    }
    static bool Slab(double p, double d, double a, double b, ref double t0, ref double t1)
    {
        // This is one axis of a parametric clip of p + t·d against [a, b]. It narrows [t0, t1] to
        // the part inside, and an empty range means a miss. With d zero the segment is parallel,
        // so it is wholly in or wholly out.
        if (d == 0) return p >= a && p <= b;
        double s = (a - p) / d, u = (b - p) / d;
        t0 = Math.Max(t0, Math.Min(s, u)); t1 = Math.Min(t1, Math.Max(s, u));
        return t1 >= t0;
    }
    static void Move(Route q, Point a, Point b, int line, bool down, double eps)
    {
        var f = q.F; var m = f.M;
        if (!m.Active) return;
        double limit = (m.Margin + m.Uncertainty) / m.K + eps;
        Box(q, f.Reach, a, limit, line, "Предел хода"); Box(q, f.Reach, b, limit, line, "Предел хода");
        if (!m.Clamp) return;
        Rect r = f.Clamp; r.Inflate(limit, limit);
        // Clipping the segment against the grown clamp on both axes leaves its inside part. The
        // fault is placed at the entry point and measured as that length, floored at 1e-6 so a
        // grazing touch still passes Check's threshold.
        double t0 = 0, t1 = 1;
        if (Slab(a.X, b.X - a.X, r.Left, r.Right, ref t0, ref t1) &&
            Slab(a.Y, b.Y - a.Y, r.Top, r.Bottom, ref t0, ref t1))
            Check(q, down ? "Зажим на штрихе" : "Зажим на переезде", line, a + (b - a) * t0, Math.Max(1e-6, (t1 - t0) * Len(a, b)));
    }
    static void Validate(Route q, List<Stroke> paths, System.Threading.CancellationToken cancel)
    {
        var f = q.F;
        if (paths.Count == 0) return;
        Point at = q.Start;
        foreach (var s in paths)
        {
            cancel.ThrowIfCancellationRequested();
            double error = s.Error;
            // Each point is widened by half the pen width, the stroke's Error and, on an active
            // machine, Uncertainty / K before the Paper and Safe tests.
            double toolMargin = s.Width * .5 + error + (f.M.Active ? f.M.Uncertainty / f.M.K : 0);
            bool first = true;
            foreach (Point p in s.P)
            {
                Box(q, f.Paper, p, toolMargin, s.Line, "Выход за бумагу");
                Box(q, f.Safe, p, toolMargin, s.Line, "Выход за поле");
                // производственная допускная трубка вступает в зону зажима уже после касания бумаги
                Move(q, at, p, s.Line, !first, first ? 0 : error);
                first = false;
                at = p;
            }
        }
        Move(q, at, q.Finish, 0, false, 0);
    }

    static List<Stroke> Improve(List<Stroke> input)
    {
        var merged = new List<Stroke>();
        Stroke prev = null;
        foreach (Stroke s in input)
        {
            // Merging appends the next stroke's points, minus the shared first one, into prev's
            // own list, so the input strokes are changed in place. The merged Error is the larger
            // of the two.
            if (prev != null && s.Join && prev.Join && (s.Line == prev.Line || s.Group.StartsWith("svg|")) &&
                s.Group == prev.Group && prev.Width == s.Width && End(prev) == s.P[0])
            {
                for (int i = 1; i < s.P.Count; i++) prev.P.Add(s.P[i]);
                prev.Error = Math.Max(prev.Error, s.Error);
                continue;
            }
            merged.Add(prev = s);
        }
        int n = merged.Count;
        if (n < 2) return merged;
        // Stroke order stays fixed, and dynamic programming picks only a direction per stroke.
        // cost[k] is the least pen-up distance so far with the current stroke forward (0) or
        // reversed (1). from[i, k] records whether stroke i−1 was reversed on that best path.
        // Because cost[1] starts infinite, the first stroke stays forward.
        int[,] from = new int[n, 2];
        var cost = new double[] { 0, double.PositiveInfinity };
        for (int i = 1; i < n; i++)
        {
            Stroke a = merged[i - 1], b = merged[i];
            // Reversal is offered only inside a run of three joinable strokes of one "svg|" group;
            // elsewhere next[1] stays infinite.
            bool reversible = i < n - 1 && b.Join && b.Group.StartsWith("svg|") && a.Group == b.Group && b.Group == merged[i + 1].Group && a.Join && merged[i + 1].Join;
            var next = new double[] { double.PositiveInfinity, double.PositiveInfinity };
            for (int old = 0; old <= (reversible ? 1 : 0); old++)
            {
                Point start = old == 0 ? b.P[0] : End(b);
                // равные выборы предпочитают сохранить исходный файл: оптимизация не переписывает документ без причины
                double keep = cost[0] + Len(End(a), start), flip = cost[1] + Len(a.P[0], start);
                if (flip < keep) { next[old] = flip; from[i, old] = 1; } else next[old] = keep;
            }
            cost = next;
        }
        int at = n - 1, state = 0;
        for (; at >= 0; at--)
        {
            if (state == 1) merged[at].P.Reverse();
            state = from[at, state];
        }
        return merged;
    }

    public static Route Build(InkPage pg, Settings s, System.Threading.CancellationToken cancel)
    {
        var f = new Frame(s); var m = s.Machine; var q = new Route { F = f };
        var raw = new List<Stroke>();
        foreach (Stroke source in pg.Paths)
        {
            cancel.ThrowIfCancellationRequested();
            if (source.P.Count < 2) continue;
            var st = new Stroke { Line = source.Line, Group = source.Group, Join = source.Join, Width = Math.Max(s.Pen, source.Width * s.Scale), Error = source.Error * s.Scale, P = new List<Point>(source.P.Count) };
            foreach (Point original in source.P)
            {
                Point p = f.Place(original);
                if (!(Math.Abs(p.X) < 1e6) || !(Math.Abs(p.Y) < 1e6)) throw new InvalidDataException("Некорректная координата.");
                st.P.Add(p);
            }
            // A stroke starting exactly at the previous end adds 0 to RawTravel and counts as one
            // pair.
            if (raw.Count > 0) { double gap = Len(End(raw[raw.Count - 1]), st.P[0]); q.RawTravel += gap; if (gap == 0) q.Pairs++; }
            raw.Add(st);
        }
        q.Initial = raw.Count;
        // начало и конец задают путь каретки: домашняя точка и парковка станка либо первый и последний штрих
        if (raw.Count > 0)
        {
            q.Start = m.Active ? f.Inverse(new Point(m.HomeX, m.HomeY)) : raw[0].P[0];
            q.Finish = m.Active ? f.Inverse(new Point(m.ParkX, m.ParkY)) : End(raw[raw.Count - 1]);
        }
        // The first pass checks the strokes as placed. Both passes report into the same Errors,
        // where Check keeps the larger amount per message.
        Validate(q, raw, cancel);
        q.Ink = s.Optimize ? Improve(raw) : raw;
        if (m.Active)
        {
            q.Start = f.Inverse(f.ToMotor(q.Start, true));
            q.Finish = f.Inverse(f.ToMotor(q.Finish, true));
            foreach (Stroke st in q.Ink)
            {
                bool pen = false;
                for (int i = 0; i < st.P.Count; i++)
                {
                    Point p = f.Inverse(f.ToMotor(st.P[i], true));
                    st.P[i] = p;
                    // A stroke whose rounded points all equal its first point has vanished, and it
                    // is reported with the amount m.Unit.
                    if (i > 0 && p != st.P[0]) pen = true;
                }
                if (!pen) Check(q, "Штрих исчез при округлении", st.Line, st.P[0], m.Unit);
            }
        }
        if (s.Optimize || m.Active) Validate(q, q.Ink, cancel);

        Point at = q.Start;
        for (int i = 0; i < q.Ink.Count; i++)
        {
            var pts = q.Ink[i].P;
            // Each stroke's first point repeats at, so the inner loop adds zero for it: Start
            // (0,0) and one stroke (3,4)→(3,10) give Approach 5 and Draw 6.
            if (i == 0) q.Approach = Len(at, pts[0]); else q.Travel += Len(at, pts[0]);
            at = pts[0];
            foreach (Point p in pts) { q.Draw += Len(at, p); at = p; }
        }
        q.Park = Len(at, q.Finish);
        q.Hash = q.Seal();
        return q;
    }

    public static void Fit(InkPage pg, Settings s, bool scale)
    {
        var f = new Frame(s); var drawable = f.Target;
        Rect box = Rect.Empty;
        double ink = 0;
        foreach (Stroke p in pg.Paths) { foreach (Point x in p.P) box.Union(x); ink = Math.Max(ink, p.Width * .5 + p.Error); }
        if (box.IsEmpty) throw new InvalidDataException("На странице нет штрихов.");
        double margin = (scale ? .012 : 0) + (f.M.Active ? (f.M.Uncertainty + f.M.Unit) / f.M.K : 0);
        if (scale)
        {
            double w = drawable.Width - 2 * margin, h = drawable.Height - 2 * margin;
            // Ink is counted on both sides of the box, and the pen width is taken off as well: w
            // 190, Pen 0.5 and a 95-wide box without ink give 189.5 / 95 ≈ 1.995.
            s.Scale = Math.Min(Math.Min(w / (box.Width + 2 * ink), h / (box.Height + 2 * ink)), Math.Min((w - s.Pen) / (box.Width + 2 * ink), (h - s.Pen) / (box.Height + 2 * ink)));
            if (s.Scale < .001 || s.Scale > 1000) throw new InvalidDataException("Проверьте размер полей и масштаб.");
        }
        margin += Math.Max(ink * s.Scale, s.Pen * .5 + pg.Paths.Max(p => p.Error) * s.Scale);
        double room = drawable.Width - box.Width * s.Scale, vroom = drawable.Height - box.Height * s.Scale;
        if (Math.Min(room, vroom) < 2 * margin - 1e-6) throw new InvalidDataException("Одного сдвига мало. Выберите «Вписать».");
        // страница в натуральную величину, уже лежащая внутри поля, остаётся на месте
        bool natural = !scale && Math.Abs(pg.W * s.Scale - drawable.Width) < 1e-8 && Math.Abs(pg.H * s.Scale - drawable.Height) < 1e-8;
        if (natural && box.X * s.Scale >= margin - 1e-8 && box.Y * s.Scale >= margin - 1e-8 &&
            box.Right * s.Scale + margin <= drawable.Width + 1e-8 && box.Bottom * s.Scale + margin <= drawable.Height + 1e-8)
        {
            s.OffsetX = drawable.Left; s.OffsetY = drawable.Top;
            return;
        }
        // Without fitting, the current offset is clamped between the lowest and highest values
        // that keep the box plus margin inside the area, so it moves only as far as needed.
        s.OffsetX = scale ? drawable.Left + room / 2 - box.Left * s.Scale : Math.Max(drawable.Left + margin - box.Left * s.Scale, Math.Min(s.OffsetX, drawable.Right - margin - box.Right * s.Scale));
        s.OffsetY = scale ? drawable.Top + vroom / 2 - box.Top * s.Scale : Math.Max(drawable.Top + margin - box.Top * s.Scale, Math.Min(s.OffsetY, drawable.Bottom - margin - box.Bottom * s.Scale));
    }
}
