/*
 * Lays out text as pen strokes on paper pages. Layout checks the settings and hands the text to a
 * Compositor. The Compositor splits the text into paragraphs, wraps each paragraph into rows of
 * placed letters, packs the rows into pages and renders each new page into strokes. Letter shapes,
 * wrapped paragraphs and finished pages go into a Memo keyed by a string of every setting. The
 * next Layout call with the same key reuses them, so only changed paragraphs are rewrapped and
 * pages with unchanged rows are not rendered again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

public static class Hand
{
    /// <summary>
    /// Memo of the last finished Layout. It is replaced only after a run completes without
    /// cancellation, and the next run ignores it unless its Id matches.
    /// </summary>
    static volatile Memo last;

    /// <summary>
    /// Returns a deep copy of the first stored variant, so the caller may change its points without
    /// touching the shared alphabet. A null or unknown letter gives an empty Glyph.
    /// </summary>
    public static Glyph Sample(string ch)
    {
        List<Glyph> source;
        if (ch == null || !HandAlphabet.Set.TryGetValue(ch, out source)) return new Glyph();
        var first = source[0];
        var copy = new Glyph { Advance = first.Advance };
        foreach (var line in first.Lines) copy.Lines.Add(new List<Point>(line));
        return copy;
    }

    /// <summary>
    /// Builds the cache identity from every setting that changes the output, including each custom
    /// glyph's points. Doubles use the round-trip format with invariant culture, so distinct values
    /// never print alike and the key does not depend on the thread's locale.
    /// </summary>
    static string Key(Settings s)
    {
        var k = new StringBuilder();
        double[] n = { s.W, s.H, s.Left, s.Right, s.Top, s.Bottom, s.First, s.Size, s.Indent, s.Tracking, s.Grid, s.Step, s.Slant, s.Pen };
        for (int i = 0; i < n.Length; i++) k.Append(n[i].ToString("R", CultureInfo.InvariantCulture)).Append('|');
        k.Append(s.Verso).Append(s.Connect).Append(s.Variants).Append(s.Seed);
        if (s.Custom != null)
            foreach (var pair in s.Custom)
            {
                k.Append('|').Append(pair.Key);
                foreach (var shape in pair.Value)
                {
                    k.Append(':').Append(shape.Advance.ToString("R", CultureInfo.InvariantCulture));
                    foreach (var line in shape.Lines)
                    {
                        k.Append('!');
                        foreach (var p in line) k.Append(p.X.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(p.Y.ToString("R", CultureInfo.InvariantCulture)).Append(';');
                    }
                }
            }
        return k.ToString();
    }

    /// <summary>
    /// Rejects overlong text and impossible geometry before any work. The checks are one negated
    /// conjunction, so a NaN setting also fails and throws. The memo is stored only after the final
    /// cancellation check, so a cancelled run keeps the previous cache.
    /// </summary>
    public static List<InkPage> Layout(string text, Settings s, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (text == null) text = "";
        if (text.Length > 200000) throw new InvalidDataException("Разделите текст на части до 200 000 символов.");
        if (!(s.W > s.Left + s.Right && s.H > s.Top + s.Bottom && s.Grid * s.Step > 0 && s.Size > 0 && s.Pen > 0)) throw new InvalidDataException("Проверьте размер листа, полей, букв и шаг строк.");
        var job = new Compositor(text, s, token, last);
        var pages = job.Build();
        token.ThrowIfCancellationRequested();
        last = job.Cache;
        return pages;
    }

    public static void ClearCache() { last = null; }

    /// <summary>
    /// A prepared letter with its origin on the baseline and y growing downward. Step is the
    /// advance, Count the total points and Box the ink bounds, which stay empty for a missing
    /// letter. Instances are cached and shared between rows, so their lines must not be modified.
    /// </summary>
    sealed class Letter
    {
        public char Code;
        public double Step;
        public bool CanEnter, CanExit;
        public string Missing;
        public int Count;
        public List<List<Point>> Lines = new List<List<Point>>();
        public Rect Box = Rect.Empty;
    }

    /// <summary>
    /// Link means the letter's first stroke continues the previous letter's stroke.
    /// </summary>
    sealed class Item { public Letter Letter; public double X; public bool Link; }

    /// <summary>
    /// Start and End index into the paragraph string. High is the greatest ink height above the
    /// baseline and Low the greatest depth below it; both stay 0 for a row without ink.
    /// </summary>
    sealed class Row
    {
        public int Start, End;
        public double High, Low;
        public bool Title;
        public readonly List<Item> Items = new List<Item>();
    }

    /// <summary>
    /// Offset is the paragraph's start in the whole source; Force ends the page after this row.
    /// </summary>
    sealed class Slice
    {
        public Row Row;
        public int Offset;
        public bool Force;
    }

    /// <summary>
    /// Keeps the exact Row objects of a page, so the next run can detect an unchanged page by
    /// reference.
    /// </summary>
    sealed class CachedPage
    {
        public InkPage Page;
        public List<Row> Rows = new List<Row>();
    }

    sealed class Memo
    {
        public string Id;
        public readonly Dictionary<string, List<Row>> Parts = new Dictionary<string, List<Row>>();
        public readonly Dictionary<int, Letter> Shapes = new Dictionary<int, Letter>();
        public readonly List<CachedPage> Pages = new List<CachedPage>();
    }

    sealed class Compositor
    {
        readonly Memo old;
        public readonly Memo Cache = new Memo();
        readonly string src;
        readonly Settings s;
        readonly CancellationToken token;
        /// <summary>
        /// factor is a third of Size and scales glyph units; step is the line pitch; pad keeps half
        /// the pen width plus a small gap inside the margins.
        /// </summary>
        readonly double factor, slope, width, left, first, step, bottom, pad;
        /// <summary>
        /// points is shared by wrapping (counting items) and rendering (counting points) for their
        /// limits; cachedPoints counts points of shapes built in this run.
        /// </summary>
        int points, cachedPoints;
        readonly List<Slice> rows = new List<Slice>();

        public Compositor(string text, Settings settings, CancellationToken ct, Memo prior)
        {
            src = text; s = settings; token = ct; Cache.Id = Hand.Key(s);
            // An older memo is reused only when every setting matched, because shapes and rows
            // depend on all of them.
            if (prior != null && prior.Id == Cache.Id) old = prior;
            factor = s.Size / 3.0; slope = Math.Tan(s.Slant * Math.PI / 180);
            step = s.Grid * s.Step; pad = s.Pen / 2 + 0.065;
            width = s.W - s.Left - s.Right - 2 * pad;
            // When Verso is set, the right margin is used on the left side.
            left = (s.Verso ? s.Right : s.Left) + pad;
            first = s.Top + s.First; bottom = s.H - s.Bottom - pad;
        }

        /// <summary>
        /// Scrambles the bits of an integer so nearby inputs give unrelated outputs, which lets
        /// variants be picked deterministically from the seed.
        /// </summary>
        static uint Mix(int v)
        {
            unchecked
            {
                uint x = (uint)v;
                x = (x ^ (x >> 16)) * 0x7feb352dU;
                x = (x ^ (x >> 15)) * 0x846ca68bU;
                return x ^ (x >> 16);
            }
        }

        /// <summary>
        /// On entry count is 1, or 2 for a surrogate pair. On return it holds the number of chars
        /// consumed, and it becomes 2 when a base letter and a combining mark are merged.
        /// </summary>
        Letter Shape(string source, int i, ref int count)
        {
            char ch = source[i];
            bool direct = count == 2;
            if (!direct && i + 1 < source.Length)
            {
                char mark = source[i + 1];
                // These letter and mark pairs are composed by normalization into one char, so they
                // find the same glyph as the precomposed letter.
                if ((mark == '\u0308' && (ch == 'е' || ch == 'Е' || ch == 'e' || ch == 'E')) ||
                    (mark == '\u0306' && (ch == 'и' || ch == 'И')))
                {
                    ch = source.Substring(i, 2).Normalize()[0]; count = 2;
                }
            }

            int code = direct ? char.ConvertToUtf32(source, i) : ch;
            // roll is 0 to 22, taken from the seed, the code point and the position in the
            // paragraph, so the same paragraph text always gets the same variants.
            int roll = s.Variants ? (int)(Mix(s.Seed + code * 23 + i * 997) % 23U) : 0;
            // roll stays below 32, so the id is unique per code and roll; for example, code 1072
            // with roll 5 gives 1072*32+5 = 34309.
            int id = code * 32 + roll;
            Letter cached;
            if (Cache.Shapes.TryGetValue(id, out cached)) return cached;
            // A shape from the previous run is copied into the new memo so it survives into the
            // next run too.
            if (old != null && old.Shapes.TryGetValue(id, out cached)) return Cache.Shapes[id] = cached;

            string key = direct ? source.Substring(i, count) : ch.ToString();
            List<Glyph> variants = null;
            bool custom = s.Custom != null && s.Custom.TryGetValue(key, out variants);
            var item = new Letter { Code = ch };
            // Custom glyphs take precedence over the built-in alphabet. A missing letter gets a
            // 3.6 factor advance and a warning text but no strokes, and it is cached like any
            // other.
            if (!custom && !HandAlphabet.Set.TryGetValue(key, out variants))
            {
                item.Step = factor * 3.6;
                item.Missing = "Нет глифа «" + key + "» (U+" + code.ToString("X4") + ").";
                return Cache.Shapes[id] = item;
            }

            var glyph = variants[roll % variants.Count];
            bool cyrillic = (ch >= 'а' && ch <= 'я') || ch == 'ё';
            bool jitter = s.Variants && char.IsLetter(ch) && !custom;
            // With jitter, each value shifts at most 11 steps either way. Vertical scale shifts by
            // up to 3.08%, horizontal by 3.52%, shear by 0.0286 and baseline by 0.099 factor. For
            // roll 0, vertical becomes (1 - 11*0.0028) = 0.9692 factor.
            double vertical = factor * (jitter ? 1 + ((roll * 13 % 23) - 11) * 0.0028 : 1);
            double horizontal = factor * (jitter ? 1 + ((roll * 7 % 23) - 11) * 0.0032 : 1);
            double shear = slope + (jitter ? (roll - 11) * 0.0026 : 0);
            double rise = jitter ? ((roll * 11 % 23) - 11) * 0.009 * factor : 0;
            foreach (var original in glyph.Lines)
            {
                var points = new List<Point>(original.Count);
                foreach (var p in original)
                {
                    // Shear moves a point by its height: with y downward, ink above the baseline
                    // moves right for a positive shear. Repeated points are dropped, and a stroke
                    // left with fewer than two points throws.
                    var scaled = new Point((p.X - p.Y * shear) * horizontal, p.Y * vertical + rise);
                    if (points.Count == 0 || points[points.Count - 1] != scaled) points.Add(scaled);
                    item.Box.Union(scaled);
                }
                if (points.Count < 2) throw new InvalidDataException("Пустой штрих у буквы «" + ch + "».");
                item.Count += points.Count;
                item.Lines.Add(points);
            }
            item.Step = glyph.Advance * horizontal;
            // Only built-in lowercase Cyrillic letters join, and only when Connect is set; б can
            // receive a join but never starts one.
            item.CanEnter = s.Connect && cyrillic && !custom;
            item.CanExit = item.CanEnter && ch != 'б';
            if ((cachedPoints += item.Count) > 1600000) throw new InvalidDataException("Слишком много точек почерка. Упростите варианты букв.");
            return Cache.Shapes[id] = item;
        }

        /// <summary>
        /// X is where the next origin goes and Right is the rightmost ink so far. Prev is the
        /// previous letter of the current word, null after whitespace or at row start. Has tells
        /// whether the row holds any letter.
        /// </summary>
        struct Pen
        {
            public double X, Right;
            public Letter Prev;
            public bool Has;
        }

        /// <summary>
        /// Positions g after the pen and advances the pen. Callers pass a copy, so the original pen
        /// stays valid if the letter must move to the next row.
        /// </summary>
        Item Place(ref Pen pen, Letter g)
        {
            bool link = pen.Prev != null && pen.Prev.CanExit && g.CanEnter;
            double x = pen.X;
            if (pen.Prev != null) x += s.Tracking;
            if (!g.Box.IsEmpty)
            {
                if (link)
                {
                    if (pen.Prev.Code == 'о' || pen.Prev.Code == 'ю') x += 0.33 * factor;
                    var prevPath = pen.Prev.Lines[0];
                    var prevEnd = prevPath[prevPath.Count - 1];
                    var nextStart = g.Lines[0][0];
                    // gap runs from the previous letter's exit point to g's entry point, and the
                    // previous origin is pen.X minus its Step. Overlaps beyond -0.24 factor are
                    // pushed back to that limit, and gaps over 2.2 factor drop the join.
                    double gap = x - (pen.X - pen.Prev.Step) + nextStart.X - prevEnd.X;
                    if (gap < -0.24 * factor) x += -0.24 * factor - gap;
                    if (gap > 2.2 * factor) link = false;
                }
                if (!link)
                {
                    // Unjoined letters keep an ink gap of 0.41 factor, reduced by negative
                    // tracking but never below 0.12 factor, and no gap after whitespace. For
                    // example, factor 1 and tracking -0.5 give max(0.12, -0.09) = 0.12.
                    double tracking = pen.Prev == null ? 0 : Math.Max(0.12 * factor, 0.41 * factor + Math.Min(0, s.Tracking));
                    x = Math.Max(x, pen.Right + tracking - g.Box.Left);
                }
                // No ink may start left of the row origin.
                x = Math.Max(x, -g.Box.Left);
                pen.Right = Math.Max(pen.Right, x + g.Box.Right);
            }
            else pen.Right = Math.Max(pen.Right, x + g.Step);
            pen.X = x + g.Step; pen.Prev = g; pen.Has = true;
            return new Item { Letter = g, X = x, Link = link };
        }

        /// <summary>
        /// Grows the row's ascent and descent from the letter's ink box; letters without ink change
        /// neither.
        /// </summary>
        void Add(Row row, Item item)
        {
            row.Items.Add(item);
            if (!item.Letter.Box.IsEmpty)
            {
                row.Low = Math.Max(row.Low, item.Letter.Box.Bottom);
                row.High = Math.Max(row.High, -item.Letter.Box.Top);
            }
        }

        /// <summary>
        /// Breaks one paragraph into rows within the usable width, and only the first row starts at
        /// Indent. Results are cached by paragraph text, so the returned rows are shared and later
        /// compared by reference when pages are reused.
        /// </summary>
        List<Row> Wrap(string t)
        {
            List<Row> cached;
            if (Cache.Parts.TryGetValue(t, out cached)) return cached;
            if (old != null && old.Parts.TryGetValue(t, out cached)) return Cache.Parts[t] = cached;

            List<Row> rows = new List<Row>();
            var row = new Row();
            var pen = new Pen { X = s.Indent, Right = s.Indent };
            int i = 0;
            while (i < t.Length)
            {
                token.ThrowIfCancellationRequested();
                if (char.IsWhiteSpace(t[i]))
                {
                    // Whitespace moves past the furthest ink by 11 factor for a tab or 2.7 factor
                    // otherwise, and clears Prev so no join crosses it.
                    pen.X = Math.Max(pen.Right, pen.X) + (t[i] == '\t' ? 11 : 2.7) * factor;
                    pen.Prev = null;
                    i++;
                    continue;
                }
                // Snapshot taken before the word, so an overflowing word can be taken out whole.
                int start = i, mark = row.Items.Count;
                double low = row.Low, high = row.High;
                while (i < t.Length && !char.IsWhiteSpace(t[i]))
                {
                    if ((i & 127) == 0) token.ThrowIfCancellationRequested();
                    int size = char.IsSurrogatePair(t, i) ? 2 : 1;
                    var g = Shape(t, i, ref size);
                    var candidate = pen;
                    var item = Place(ref candidate, g);
                    // A letter that passes the width starts a new row, unless the row is still
                    // empty, which guarantees progress. If earlier words share the row, the whole
                    // word is removed and restarted from start; a word that begins the row is
                    // split at this letter instead.
                    if (candidate.Right > width + 1e-8 && pen.Has)
                    {
                        if (mark > 0)
                        {
                            row.Items.RemoveRange(mark, row.Items.Count - mark);
                            row.Low = low; row.High = high; i = start;
                        }
                        row.End = i;
                        rows.Add(row);
                        row = new Row { Start = i };
                        // Later rows start at x 0 without the indent, and leaving the inner loop
                        // lets the outer loop resume at i.
                        pen = new Pen();
                        break;
                    }
                    Add(row, item);
                    pen = candidate;
                    i += size;
                }
            }
            row.End = t.Length; rows.Add(row);

            string clean = t.Trim();
            // A paragraph of at most two rows and under 80 trimmed chars is a title when it starts
            // with #, is unchanged by upper-casing, or does not end in sentence punctuation.
            if (rows.Count <= 2 && clean.Length > 0 && clean.Length < 80 && (clean.StartsWith("#") || clean == clean.ToUpperInvariant() || ".!?;,…".IndexOf(clean[clean.Length - 1]) < 0))
                foreach (var item in rows) item.Title = true;
            Cache.Parts[t] = rows;
            return rows;
        }

        /// <summary>
        /// Splits the source at CR, LF, CRLF, form feed and the Unicode line and paragraph
        /// separators. A form feed forces a page break after its paragraph and swallows one newline
        /// directly after it.
        /// </summary>
        void Paragraphs()
        {
            int i = 0;
            while (i < src.Length)
            {
                token.ThrowIfCancellationRequested();
                int begin = i;
                while (i < src.Length && "\r\n\f\u2028\u2029".IndexOf(src[i]) < 0) i++;
                string part = src.Substring(begin, i - begin);
                bool page = i < src.Length && src[i] == '\f';
                if (i < src.Length)
                {
                    if (src[i] == '\r' && i + 1 < src.Length && src[i + 1] == '\n') i++;
                    i++;
                    if (page && i < src.Length && (src[i] == '\r' || src[i] == '\n')) { if (src[i] == '\r' && i + 1 < src.Length && src[i + 1] == '\n') i++; i++; }
                }
                // An empty paragraph ended by a form feed adds no row and only forces a break
                // after the previous row. If that row is already forced, it falls through and adds
                // an empty row instead.
                if (page && part.Length == 0 && rows.Count > 0 && !rows[rows.Count - 1].Force) { rows[rows.Count - 1].Force = true; continue; }
                foreach (var r in Wrap(part))
                {
                    if ((points += r.Items.Count) > 200000) throw new InvalidDataException("Слишком длинный текст.");
                    rows.Add(new Slice { Row = r, Offset = begin });
                }
                // Wrap always returns at least one row, so the last slice exists here.
                rows[rows.Count - 1].Force = page;
            }
            // Text ending in a forced break gets a trailing empty row, so the final page exists.
            if (rows.Count > 0 && rows[rows.Count - 1].Force)
                rows.Add(new Slice { Row = Wrap("")[0], Offset = src.Length });
        }

        /// <summary>
        /// Gives the baseline y of a page row; Fits keeps that row's descent above bottom.
        /// </summary>
        double Baseline(int line) { return first + step * line; }

        bool Fits(int index, int line) { return Baseline(line) + rows[index].Row.Low <= bottom + 1e-8; }

        /// <summary>
        /// Packs slices into pages greedily: a page's first row is always taken, and later rows
        /// only while their descent fits.
        /// </summary>
        public List<InkPage> Build()
        {
            Paragraphs();
            var pages = new List<InkPage>();
            if (rows.Count == 0)
            {
                pages.Add(new InkPage { W = s.W, H = s.H, Remaining = s.H - s.Top - s.Bottom });
                return pages;
            }

            for (int i = 0; i < rows.Count;)
            {
                token.ThrowIfCancellationRequested();
                int begin = i;
                while (i < rows.Count)
                {
                    int line = i - begin;
                    if (line > 0 && !Fits(i, line)) break;
                    var slice = rows[i];
                    // Keeps a title with its text. The first text row after the title's paragraph
                    // and up to a few empty rows is checked. If it would not fit on this page but
                    // would fit at the same distance on a fresh page, the page ends before the
                    // title.
                    if (line > 0 && slice.Row.Title && slice.Row.Start == 0 && !slice.Force)
                    {
                        int blank = i + 1;
                        while (blank < rows.Count && rows[blank].Offset == slice.Offset) blank++;
                        int next = blank;
                        while (next < rows.Count && !rows[next - 1].Force && rows[next].Row.Items.Count == 0 && next - i < 4) next++;
                        if (next < rows.Count && !rows[next - 1].Force && rows[next].Row.Items.Count > 0 && !Fits(next, line + next - i) && Fits(next, next - i)) break;
                    }
                    i++;
                    if (slice.Force) break;
                }
                // Caps the output at 2000 pages.
                if (pages.Count >= 2000) throw new InvalidDataException("Больше 2000 страниц. Проверьте поля и шаг строк.");

                var packed = new CachedPage();
                for (int j = begin; j < i; j++) packed.Rows.Add(rows[j].Row);
                // The page covers source chars from start up to the next page's start, or to the
                // end of the text.
                int start = rows[begin].Offset + rows[begin].Row.Start;
                int end = i < rows.Count ? rows[i].Offset + rows[i].Row.Start : src.Length;
                // A page is reused when the old page at the same index holds exactly the same Row
                // objects. If only its character range moved, a new page shares the old paths and
                // warnings with an updated Start and End.
                if (old != null && pages.Count < old.Pages.Count)
                {
                    var reuse = old.Pages[pages.Count];
                    bool same = packed.Rows.Count == reuse.Rows.Count;
                    for (int j = 0; same && j < packed.Rows.Count; j++) same = packed.Rows[j] == reuse.Rows[j];
                    if (same)
                    {
                        var page = reuse.Page;
                        packed.Page = start == page.Start && end == page.End ? page : new InkPage { W = page.W, H = page.H, Paths = page.Paths, Rows = page.Rows, Remaining = page.Remaining, Warnings = page.Warnings, Start = start, End = end };
                    }
                }
                if (packed.Page == null)
                {
                    var page = new InkPage { W = s.W, H = s.H, Start = start, End = end, Rows = i - begin };
                    bool crowded = false;
                    for (int j = begin; j < i; j++)
                    {
                        Render(rows[j].Row, j - begin, page);
                        // Rows are crowded when the previous descent plus this ascent plus the pen
                        // width exceed the line pitch.
                        if (j > begin && rows[j - 1].Row.Low + rows[j].Row.High + s.Pen > step) crowded = true;
                    }
                    if (crowded) page.Warnings.Add("Возможно наложение соседних строк. Проверьте шаг строк.");
                    // Remaining is the space from the last ink down to the bottom margin. For
                    // example, H 297, Bottom 20, last baseline 250, Low 3 and Pen 0.5 give
                    // 297-20-250-3-0.25 = 23.75.
                    page.Remaining = s.H - s.Bottom - Baseline(page.Rows - 1) - rows[i - 1].Row.Low - s.Pen / 2;
                    packed.Page = page;
                }
                pages.Add(packed.Page); Cache.Pages.Add(packed);
            }
            return pages;
        }

        void Render(Row row, int ln, InkPage page)
        {
            token.ThrowIfCancellationRequested();
            double y = Baseline(ln);
            // Stroke of the previous letter's first line when that letter can exit, so a joined
            // letter can continue it.
            Stroke openStroke = null;
            foreach (var item in row.Items)
            {
                var g = item.Letter;
                // Missing letters add up to 32 distinct warnings per page and break any join.
                if (g.Missing != null) { if (page.Warnings.Count < 32 && !page.Warnings.Contains(g.Missing)) page.Warnings.Add(g.Missing); openStroke = null; continue; }
                if ((points += g.Count) > 5000000) throw new InvalidDataException("Слишком много точек. Разделите текст на части.");
                double x = item.X + left;
                for (int li = 0; li < g.Lines.Count; li++)
                {
                    var line = g.Lines[li];
                    Stroke path;
                    if (li == 0 && item.Link && openStroke != null)
                    {
                        path = openStroke;
                        var begin = path.P[path.P.Count - 1];
                        var target = new Point(line[0].X + x, line[0].Y + y);
                        var travel = target - begin;
                        // Longer moves get two points at 39% and 75% of the horizontal distance,
                        // raised by a dip of at most 0.13, forming a connecting curve. For a
                        // travel of (2, 0.5), the length is about 2.06 and the dip 0.13, giving
                        // offsets (0.78, 0) and (1.5, 0.288).
                        if (travel.Length > 0.35)
                        {
                            double dip = Math.Min(0.13, travel.Length * 0.10);
                            path.P.Add(new Point(begin.X + travel.X * 0.39, begin.Y + travel.Y * 0.26 - dip));
                            path.P.Add(new Point(begin.X + travel.X * 0.75, begin.Y + travel.Y * 0.68 - dip * 0.4));
                        }
                    }
                    else
                    {
                        // Line is the one-based row number on the page.
                        path = new Stroke { Line = ln + 1, Width = s.Pen, Group = "hand", Join = false, P = new List<Point>(line.Count) };
                        page.Paths.Add(path);
                    }
                    foreach (var p in line)
                    {
                        var q = new Point(x + p.X, y + p.Y);
                        if (path.P.Count == 0 || q != path.P[path.P.Count - 1]) path.P.Add(q);
                    }
                    // Only the first line stays open, matching Place, which measures joins from
                    // the end of the previous letter's first line.
                    if (li == 0) openStroke = g.CanExit ? path : null;
                }
            }
        }
    }
}
