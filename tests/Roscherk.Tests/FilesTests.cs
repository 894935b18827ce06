/*
 * Exercises file loading, project saving, settings validation, SVG import and export, and page
 * fitting by writing small fixtures into a temporary directory and passing them through Files, Svg
 * and Planner. xUnit creates a new instance for each test, so each test gets its own directory
 * from the constructor, and Dispose deletes that directory recursively. Helpers build inputs in
 * memory: raw bytes or BOM-free UTF-8 text, a DOCX zip holding only word/document.xml, a
 * hand-assembled one-page PDF with a byte-exact cross-reference table, and SVG bodies wrapped in a
 * root element. Coordinates are compared with a tolerance, and refusals are checked by a substring
 * of the exception message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Xunit;

public class FilesTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name is unique per instance and
    /// reruns never find old fixtures.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "roscherk-" + Guid.NewGuid().ToString("N"));
    public FilesTests() { Directory.CreateDirectory(dir); }
    /// <summary>
    /// The recursive flag also removes subfolders, such as "sub", which the project round-trip test
    /// creates.
    /// </summary>
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Returns the full path under the test directory, which is the form the load methods take.
    /// </summary>
    string Put(string name, byte[] data) { var path = Path.Combine(dir, name); File.WriteAllBytes(path, data); return path; }
    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the text's bytes; a
    /// test that needs a BOM prepends it through the byte overload.
    /// </summary>
    string Put(string name, string text) { return Put(name, new UTF8Encoding(false).GetBytes(text)); }
    /// <summary>
    /// A null documentXml leaves the archive with no entries, which is how the refusal test gets a
    /// DOCX that has no document part.
    /// </summary>
    string Docx(string name, string documentXml)
    {
        var path = Path.Combine(dir, name);
        // Disposing the archive writes the zip's central directory, so the file is complete before
        // the path is returned and loaded.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            if (documentXml != null)
                using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), new UTF8Encoding(false))) w.Write(documentXml);
        return path;
    }
    /// <summary>
    /// Uses default settings and a token that never cancels; trace chooses between reading a PDF's
    /// text layer and tracing its lines.
    /// </summary>
    Document Load(string path, bool trace = false) { return Files.Load(path, new Settings(), trace, CancellationToken.None); }

    /// <summary>One page 200 x 100 pt: Helvetica text at the top, a horizontal and a vertical 2 pt line.</summary>
    static byte[] Pdf14()
    {
        // Puts the text at (20, 70), then draws with width 2 a line from (20, 20) to (180, 20) and
        // one from (190, 10) to (190, 60), all in PDF points with y growing upwards.
        const string content = "BT /F1 12 Tf 20 70 Td (Hello PDF) Tj ET\n2 w 20 20 m 180 20 l S\n190 10 m 190 60 l S\n";
        // Objects are numbered from 1 in array order, so 2 0 R, 3 0 R, 4 0 R and 5 0 R refer to
        // the page tree, the page, the content stream and the font.
        var objects = new[] {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "endstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var sb = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
        // Each offset is recorded before its object is appended, so it points at "n 0 obj";
        // character counts equal byte counts because all the text is ASCII.
        for (int i = 0; i < objects.Length; i++) { offsets.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        // startxref must give the position of the "xref" keyword, so that position is taken before
        // the section is written.
        int xref = sb.Length;
        // The table covers objects 0..5: entry 0 is the free-list head with generation 65535, so
        // the count is objects.Length + 1 = 6.
        sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        // Each in-use entry is a 10-digit offset, a 5-digit generation and "n" plus a space and
        // newline, which keeps every entry at the fixed 20 bytes.
        foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
        // /Size must equal the number of table entries, and /Root names object 1, the catalog.
        sb.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>
    /// The default size maps a 100 x 100 viewBox onto 100 mm, so one user unit equals one
    /// millimetre.
    /// </summary>
    static InkPage Svg1(string body, string size = "width='100mm' height='100mm' viewBox='0 0 100 100'")
    { return Svg.Parse("<svg xmlns='http://www.w3.org/2000/svg' " + size + ">" + body + "</svg>"); }
    /// <summary>
    /// Passes when the two values differ by at most eps, and the failure message shows both of
    /// them.
    /// </summary>
    static void Near(double expected, double actual, double eps = 1e-9) { Assert.True(Math.Abs(expected - actual) <= eps, "ожидалось " + expected + ", получено " + actual); }
    static void At(Point p, double x, double y) { Near(x, p.X); Near(y, p.Y); }
    /// <summary>
    /// Count is read before Add, so each stroke's Line is its 1-based position in the argument
    /// list.
    /// </summary>
    static InkPage Page(params Point[][] strokes)
    { var pg = new InkPage(); foreach (var s in strokes) pg.Paths.Add(new Stroke { P = s.ToList(), Line = pg.Paths.Count + 1 }); return pg; }
    /// <summary>
    /// Pairs a flat x, y list into points, so P(0, 0, 1, 1) gives (0, 0) and (1, 1); an odd
    /// trailing value is dropped by the integer division.
    /// </summary>
    static Point[] P(params double[] xy) { return Enumerable.Range(0, xy.Length / 2).Select(i => new Point(xy[2 * i], xy[2 * i + 1])).ToArray(); }

    [Fact]
    public void LoadsUtf8TextWithoutBom()
    {
        // The file begins with the UTF-8 BOM EF BB BF, and the expected text lacks it, so the
        // loader must strip it.
        var path = Put("note.txt", new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("Строка\nвторая")).ToArray());
        var options = new Settings();
        var d = Files.Load(path, options, false, CancellationToken.None);
        Assert.Equal("Строка\nвторая", d.Text);
        Assert.Equal("note.txt", d.Name);
        // Same checks that the loaded document keeps the very Settings instance passed in.
        Assert.Same(options, d.Options);
        Assert.False(d.IsImage());
    }

    [Fact]
    public void LoadsDocxParagraphsTabsBreaksAndTableRows()
    {
        var path = Docx("a.docx", "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body>" +
            "<w:p><w:pPr><w:tabs><w:tab w:val='left' w:pos='2880'/></w:tabs></w:pPr><w:r><w:t>Привет</w:t></w:r><w:r><w:tab/><w:t>мир</w:t></w:r></w:p>" +
            "<w:p><w:r><w:t>до</w:t><w:br/><w:t>после</w:t><w:br w:type='page'/></w:r></w:p>" +
            "<w:tbl><w:tblPr/><w:tr><w:tc><w:p><w:r><w:t>A</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>B</w:t></w:r></w:p></w:tc></w:tr>" +
            "<w:tr><w:tc><w:p><w:r><w:t>C</w:t></w:r></w:p></w:tc><w:tc><w:p/></w:tc></w:tr></w:tbl>" +
            "<w:p><w:r><w:t>конец</w:t></w:r></w:p><w:p/><w:sectPr/></w:body></w:document>");
        var d = Load(path);
        var nl = Environment.NewLine;
        // The tab becomes four spaces, a plain w:br becomes CRLF, a page break becomes a form
        // feed, and cells join with "  |  ", so the empty cell leaves the separator with nothing
        // after it. Paragraphs and table rows join with Environment.NewLine, and the text ends
        // with "конец", so the final empty paragraph leaves no trailing newline.
        Assert.Equal("Привет    мир" + nl + "до\r\nпосле\f" + nl + "A  |  B" + nl + "C  |  " + nl + "конец", d.Text);
        Assert.StartsWith("DOCX", d.Note);
        using (var stop = new CancellationTokenSource())
        {
            // The token is cancelled before the call, so Load must throw straight away; ThrowsAny
            // also accepts derived exception types.
            stop.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => Files.Load(path, new Settings(), false, stop.Token));
        }
    }

    [Fact]
    public void LoadsPdfTextLayer()
    {
        // Without tracing only the Tj string is read; the two drawn lines don't appear in Text.
        var d = Load(Put("a.pdf", Pdf14()));
        Assert.Equal("Hello PDF", d.Text);
        Assert.StartsWith("PDF", d.Note);
        Assert.False(d.IsImage());
    }

    [Fact]
    public void TracesPdfLinesInMillimetres()
    {
        // With tracing the page becomes one SVG image and Text is empty, so the text layer is not
        // read at all.
        var d = Load(Put("a.pdf", Pdf14()), trace: true);
        Assert.Equal("", d.Text);
        Assert.Single(d.Images);
        Assert.StartsWith("Трассировка", d.Note);
        var pg = Svg.Parse(d.Images[0]);
        // One PDF point is 25.4/72 ≈ 0.3528 mm, so the 200 x 100 pt page should become about 70.56
        // x 35.28 mm.
        double mm = 25.4 / 72;
        Near(200 * mm, pg.W, 1e-4); Near(100 * mm, pg.H, 1e-4);
        // the horizontal line y = 20 pt (80 pt from the top), x 20..180 pt; the vertical one x = 190 pt, y 10..60 pt
        Assert.Contains(pg.Paths, s => s.P.All(p => Math.Abs(p.Y - 80 * mm) < .3) && s.P.Min(p => p.X) < 22 * mm && s.P.Max(p => p.X) > 178 * mm);
        // Because PDF y grows upwards, the vertical line's y 10..60 pt becomes 90..40 pt from the
        // top; the bounds 42 and 88 pt leave 2 pt of slack at each end, and every point must lie
        // within 0.3 mm of x = 190 pt.
        Assert.Contains(pg.Paths, s => s.P.All(p => Math.Abs(p.X - 190 * mm) < .3) && s.P.Min(p => p.Y) < 42 * mm && s.P.Max(p => p.Y) > 88 * mm);
    }

    [Fact]
    public void LoadsSvgAsImage()
    {
        const string svg = "<svg xmlns='http://www.w3.org/2000/svg' width='10mm' height='10mm'><line x1='0' y1='0' x2='5' y2='5' stroke='black'/></svg>";
        var d = Load(Put("pic.svg", svg));
        // The SVG text is kept verbatim as the sole image and is not turned into text.
        Assert.Equal(new[] { svg }, d.Images);
        Assert.Equal("", d.Text);
        Assert.True(d.IsImage());
    }

    [Fact]
    public void RosRoundTripKeepsDocumentAndCustomGlyphs()
    {
        // Values that differ from the defaults, spread over the document, the settings and the
        // nested machine profile, make the round trip prove more than the defaults would.
        var doc = new Document { Text = "Текст\nпроекта", Name = "Проект", Note = "заметка", Page = 2 };
        doc.Images.Add("<svg/>");
        doc.Options.W = 210; doc.Options.Slant = -7.5; doc.Options.Verso = true; doc.Options.Machine.HomeX = 3.125;
        // Two glyphs for one key, with fractional and negative coordinates, check that custom
        // glyph lists and their point values survive serialisation.
        doc.Options.Custom["ж"] = new List<Glyph> { new Glyph { Advance = 4.1, Lines = { P(0, 0, 1.25, -2.5, 3.1, 0.1).ToList() } }, new Glyph { Lines = { P(0, 0, 1, 1).ToList() } } };
        var path = Path.Combine(dir, "sub", "p.ros");
        // Writing other content first and then replacing it checks that Atomic creates the missing
        // "sub" folder and overwrites a file that already exists.
        Files.Atomic(path, "старое");
        Files.Atomic(path, Files.Json().Serialize(doc));
        // Only the target may remain in the folder, so any temporary file used while replacing
        // must be gone afterwards.
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        var back = Load(path);
        // Comparing the two serialised forms checks every serialised field at once; the glyph
        // checks below then confirm individual values.
        Assert.Equal(Files.Json().Serialize(doc), Files.Json().Serialize(back));
        var glyphs = back.Options.Custom["ж"];
        Assert.Equal(2, glyphs.Count);
        Near(4.1, glyphs[0].Advance);
        At(glyphs[0].Lines[0][1], 1.25, -2.5);
        Assert.Equal("Проект", back.Name);
    }

    [Fact]
    public void LoadRefusesUnknownForeignAndOversizedInput()
    {
        // A width of 10 lies below the range that Validate accepts (it refuses even 19.9), so this
        // otherwise well-formed project must be refused with the width message.
        var bad = new Document(); bad.Options.W = 10;
        // Each file maps to a substring of its InvalidDataException message. The cases are an
        // unsupported extension, an unknown Format, Format roscherk/2 (refused even though
        // roscherk/1 appears in Note), a null Images list, an out-of-range width, 200 001
        // characters of text, 2 000 001 bytes, a DOCX with no document part, and bytes that aren't
        // a PDF.
        var cases = new Dictionary<string, string> {
            { Put("a.doc", "x"), "Поддерживаются" },
            { Put("b.ros", "{\"Format\":\"other/1\"}"), "Неизвестный формат проекта" },
            { Put("c.ros", "{\"Format\":\"roscherk/2\",\"Note\":\"roscherk/1\"}"), "Проверьте проект" },
            { Put("d.ros", "{\"Format\":\"roscherk/1\",\"Images\":null}"), "Проверьте проект" },
            { Put("e.ros", Files.Json().Serialize(bad)), "Ширина" },
            { Put("f.txt", new string('я', 200001)), "200 000" },
            { Put("g.txt", new string('a', 2000001)), "Слишком большой файл" },
            { Docx("h.docx", null), "DOCX" },
            { Put("i.pdf", "not a pdf"), "Не удалось открыть PDF" },
        };
        foreach (var c in cases)
            Assert.Contains(c.Value, Assert.Throws<InvalidDataException>(() => Load(c.Key)).Message);
        // Exactly 200 000 characters is accepted, so the text limit is inclusive; at two UTF-8
        // bytes each, 'я' makes a 400 000-byte file, well under the size that g.txt exceeds.
        Assert.Equal(200000, Load(Put("ok.txt", new string('я', 200000))).Text.Length);
        // 0xC3 starts a two-byte UTF-8 sequence, but 0x28 is not a continuation byte, so strict
        // decoding throws instead of inserting a replacement character.
        Assert.Throws<DecoderFallbackException>(() => Load(Put("bad.txt", new byte[] { 0x41, 0xC3, 0x28 })));
    }

    [Fact]
    public void ValidateEnforcesRangesMarginsMachineAndGlyphRules()
    {
        Files.Validate(new Settings());
        var ok = new Settings { Left = 60, Right = 73 }; Files.Validate(ok); // 133 < 135 - 1
        // Builds a one-glyph list with n two-point strokes, so n strokes add 2n points to the
        // total.
        Func<int, List<Glyph>> lines = n => new List<Glyph> { new Glyph { Lines = Enumerable.Range(0, n).Select(i => P(0, 0, 1, 1).ToList()).ToList() } };
        var s0 = new Settings(); s0.Custom["a"] = lines(25000); Files.Validate(s0); // exactly 50 000 points
        var cases = new List<Tuple<Action<Settings>, string>>();
        // Each case changes fresh default settings and names a substring of the message expected
        // from Validate.
        Action<Action<Settings>, string> add = (a, m) => cases.Add(Tuple.Create(a, m));
        add(s => s.Machine = null, "Неверный профиль"); add(s => s.Custom = null, "Неверный профиль"); add(s => s.Profile = null, "Неверный профиль");
        add(s => s.W = 19.9, "Ширина"); add(s => s.W = 1501, "Ширина"); add(s => s.H = double.NaN, "Высота"); add(s => s.Indent = -1, "Отступ");
        add(s => s.Grid = .5, "Сетка"); add(s => s.First = 151, "Первая строка"); add(s => s.Size = 21, "Буквы"); add(s => s.Pen = .02, "След пера");
        add(s => s.Scale = 0, "Масштаб"); add(s => s.Turn = 4, "Поворот"); add(s => s.Slant = -36, "Наклон"); add(s => s.Tracking = 16, "Промежуток");
        add(s => s.OffsetY = 1e6, "Сдвиг Y");
        // Left 60 + Right 74 = 134 is one more than the 133 that is accepted above on the 135 mm
        // default width.
        add(s => { s.Left = 60; s.Right = 74; }, "Уменьшите отступы");
        // Top 100 + Bottom 84 = 184 on the 190 mm default height is refused.
        add(s => { s.Top = 100; s.Bottom = 84; }, "Уменьшите отступы");
        add(s => s.Indent = 120, "Уменьшите отступы");
        add(s => s.Machine.HomeX = 10001, "Параметр стенда"); add(s => s.Machine.Lift = -1, "Запас или высота");
        add(s => s.Machine.BlockH = 0, "Габариты"); add(s => s.Machine.Unit = 0, "Шаг"); add(s => s.Machine.K = 0, "Коэффициент");
        // A key of two characters and an empty glyph list are both refused.
        add(s => s.Custom["ab"] = lines(1), "Повреждён набор букв"); add(s => s.Custom["a"] = new List<Glyph>(), "Повреждён набор букв");
        // A list of 33 variants for one character is refused.
        add(s => s.Custom["a"] = Enumerable.Range(0, 33).SelectMany(i => lines(1)).ToList(), "Повреждён набор букв");
        add(s => s.Custom["a"] = new List<Glyph> { new Glyph() }, "Нет штрихов");
        add(s => s.Custom["a"] = new List<Glyph> { new Glyph { Advance = .2, Lines = { P(0, 0, 1, 1).ToList() } } }, "Шаг символа");
        add(s => s.Custom["a"] = new List<Glyph> { new Glyph { Lines = { P(0, 0).ToList() } } }, "Проверьте число точек");
        // 25 000 two-point strokes make 50 000 points, which passes alone; one more stroke under
        // another key makes 50 002 and fails, so the limit counts points across all keys.
        add(s => { s.Custom["a"] = lines(25000); s.Custom["b"] = lines(1); }, "Проверьте число точек");
        // Glyph points at X 31 or Y −26 lie outside the accepted coordinate ranges.
        add(s => s.Custom["a"] = new List<Glyph> { new Glyph { Lines = { P(0, 0, 31, 0).ToList() } } }, "X — ");
        add(s => s.Custom["a"] = new List<Glyph> { new Glyph { Lines = { P(0, 0, 0, -26).ToList() } } }, "Y — ");
        foreach (var c in cases)
        {
            // Each case gets new Settings, so one case's change can't carry into another.
            var s = new Settings(); c.Item1(s);
            Assert.Contains(c.Item2, Assert.Throws<InvalidDataException>(() => Files.Validate(s)).Message);
        }
    }

    [Fact]
    public void ExportWritesMillimetreSvgWithOnePathPerStroke()
    {
        // ru-RU uses a comma as its decimal separator, so the expected "40.5" and "0.23" show that
        // Export writes a period whatever the culture; the finally block restores the old culture.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            // With default settings the exported coordinates equal the input points, and each of
            // the two strokes becomes its own path.
            var q = Planner.Build(Page(P(20, 20, 40.5, 20, 40.5, 30), P(50, 50, 60, 60)), new Settings(), CancellationToken.None);
            Assert.True(q.Valid);
            var svg = XDocument.Parse(Files.Export(q)).Root;
            // The size comes from the default 135 x 190 mm sheet, and the viewBox uses the same
            // numbers, so one unit is one millimetre.
            Assert.Equal("135mm", (string)svg.Attribute("width"));
            Assert.Equal("190mm", (string)svg.Attribute("height"));
            Assert.Equal("0 0 135 190", (string)svg.Attribute("viewBox"));
            var paths = svg.Elements().ToList();
            Assert.Equal(new[] { "M20 20 L40.5 20 L40.5 30", "M50 50 L60 60" }, paths.Select(p => (string)p.Attribute("d")));
            // Every path carries the default pen width, 0.23 mm.
            Assert.All(paths, p => Assert.Equal("0.23", (string)p.Attribute("stroke-width")));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void ExportRefusesStaleOrFaultyRoute()
    {
        var s = new Settings();
        // The route is built first, and then its Settings object is changed, so the route no
        // longer matches the settings it was built with.
        var changed = Planner.Build(Page(P(20, 20, 40, 20)), s, CancellationToken.None);
        Assert.True(changed.Valid);
        s.Pen = .5;
        var moved = Planner.Build(Page(P(20, 20, 40, 20)), new Settings(), CancellationToken.None);
        // Changing an ink point after Build makes the route differ from what Build produced.
        moved.Ink[0].P[1] = new Point(40, 21);
        // x = 1 lies left of the 5 mm margin, so Build still returns a route, but marks it
        // invalid.
        var outside = Planner.Build(Page(P(1, 20, 40, 20)), new Settings(), CancellationToken.None);
        Assert.False(outside.Valid);
        foreach (var q in new[] { changed, moved, outside })
            Assert.Contains("Проверьте маршрут заново", Assert.Throws<InvalidOperationException>(() => Files.Export(q)).Message);
    }

    [Fact]
    public void FitScalesDrawingToFillSafeAreaCentred()
    {
        // The first stroke spans a 50 x 20 box at the origin; the second lies inside that box and
        // doesn't change the fit.
        var pg = Page(P(0, 0, 50, 20), P(10, 5, 30, 15));
        var s = new Settings();
        Planner.Fit(pg, s, true);
        // Target is 120 x 180 from (5, 5); the width limits: (120 - 2·0.012 - pen) / (50 + pen)
        Near((120 - .024 - .23) / 50.23, s.Scale);
        // 50 · Scale ≈ 119.2 mm fills all but under 1 mm of the 120 mm target width.
        Assert.True(120 - 50 * s.Scale < 1);
        // The box centre (25, 10) must land on the target centre, (5 + 60, 5 + 90) = (65, 95).
        Near(65, s.OffsetX + 25 * s.Scale); Near(95, s.OffsetY + 10 * s.Scale);
        // Once fitted, the drawing, including its pen width, passes Build's paper and field
        // checks.
        Assert.True(Planner.Build(pg, s, CancellationToken.None).Valid);
    }

    [Fact]
    public void FitWithoutScalingKeepsNaturalPageShiftsOnlyAsNeededAndRefusesOversize()
    {
        var natural = Page(P(10, 10, 100, 150)); natural.W = 120; natural.H = 180;
        var s = new Settings { OffsetX = 33, OffsetY = -7 };
        // The page already matches the 120 x 180 target, so the scale stays 1, and the given
        // offsets 33 and −7 are replaced by the field corner (5, 5).
        Planner.Fit(natural, s, false);
        Assert.Equal(1, s.Scale);
        Assert.Equal(5, s.OffsetX); Assert.Equal(5, s.OffsetY);
        // another page size: the offset is clamped just inside the field (margin = half the pen)
        s = new Settings { OffsetX = 200, OffsetY = 0 };
        Planner.Fit(Page(P(0, 0, 50, 20)), s, false);
        // Offset 200 would push the 50 mm box past the target's right edge, 5 + 120 = 125, so X
        // becomes 125 − 0.115 − 50 = 74.885; Y 0 is raised to 5.115. Here 0.115 is half the 0.23
        // pen.
        Near(125 - .115 - 50, s.OffsetX); Near(5 + .115, s.OffsetY);
        // A drawing 130 mm wide can't fit the 120 mm target without scaling, so Fit refuses it.
        Assert.Contains("Вписать", Assert.Throws<InvalidDataException>(() => Planner.Fit(Page(P(0, 0, 130, 20)), new Settings(), false)).Message);
        // An empty page has no extent to fit and is refused.
        Assert.Contains("нет штрихов", Assert.Throws<InvalidDataException>(() => Planner.Fit(new InkPage(), new Settings(), false)).Message);
    }

    [Fact]
    public void SvgUnitsAndViewBoxGiveMillimetres()
    {
        // A 200 x 100 viewBox on a 100 x 50 mm box scales both axes by 0.5, so (200, 100) becomes
        // (100, 50) and stroke-width 2 becomes 1 mm.
        var pg = Svg1("<path d='M0 0 L200 100' stroke='black' stroke-width='2'/>", "width='100mm' height='50mm' viewBox='0 0 200 100'");
        Near(100, pg.W); Near(50, pg.H);
        At(pg.Paths[0].P[0], 0, 0); At(pg.Paths[0].P[1], 100, 50);
        Near(1, pg.Paths[0].Width);
        // Without a viewBox the user unit is the CSS pixel, 1/96 inch, so x2 = 96 gives 25.4 mm;
        // 2cm is 20 mm and 72pt is 25.4 mm.
        pg = Svg1("<line x1='0' y1='0' x2='96' y2='0' stroke='black'/>", "width='2cm' height='72pt'");
        Near(20, pg.W); Near(25.4, pg.H); At(pg.Paths[0].P[1], 25.4, 0);
        // A 100 x 100 viewBox in a 200 x 100 mm box scales uniformly by the smaller factor, 1, and
        // is centred horizontally, so x shifts by (200 − 100) / 2 = 50.
        pg = Svg1("<line x1='0' y1='0' x2='100' y2='100' stroke='black'/>", "width='200mm' height='100mm' viewBox='0 0 100 100'");
        At(pg.Paths[0].P[0], 50, 0); At(pg.Paths[0].P[1], 150, 100);
        // Only the width is given, so the height follows from the viewBox aspect, 100 · 100 / 200
        // = 50 mm, and a warning records it.
        pg = Svg1("<line x1='0' y1='0' x2='1' y2='0' stroke='black'/>", "width='100mm' viewBox='0 0 200 100'");
        Near(50, pg.H);
        Assert.Contains(pg.Warnings, w => w.Contains("Размер задан не полностью"));
        // A percentage has no absolute length, so it is refused.
        Assert.Contains("единица", Assert.Throws<InvalidDataException>(() => Svg1("<line x2='1' stroke='black'/>", "width='50%' height='10mm'")).Message);
    }

    [Fact]
    public void SvgTransformsComposeLeftToRight()
    {
        var pg = Svg1("<g transform='translate(10,20)'><line x1='0' y1='0' x2='5' y2='0' stroke='black' transform='scale(2)'/></g>" +
            "<line x1='1' y1='1' x2='2' y2='2' stroke='black' transform='scale(2,3)'/>" +
            "<line x1='20' y1='10' x2='30' y2='10' stroke='black' transform='rotate(90 10 10)'/>" +
            "<line x1='0' y1='0' x2='1' y2='0' stroke='black' transform='matrix(0 1 -1 0 50 60) translate(1 0)'/>");
        var p = pg.Paths;
        // translate(10,20) on the group and scale(2) on the line map (5, 0) to (10, 0) and then to
        // (20, 20).
        At(p[0].P[0], 10, 20); At(p[0].P[1], 20, 20);
        // scale(2,3) maps (1, 1) to (2, 3), and the path's reported width is 3.
        At(p[1].P[0], 2, 3); At(p[1].P[1], 4, 6); Near(3, p[1].Width);
        // rotate(90 10 10) turns (20, 10) about (10, 10) to (10, 20), and (30, 10) to (10, 30).
        At(p[2].P[0], 10, 20); At(p[2].P[1], 10, 30);
        // In a transform list the rightmost function applies first: translate(1 0) moves (0, 0) to
        // (1, 0), then the matrix maps (x, y) to (50 − y, x + 60), giving (50, 61).
        At(p[3].P[0], 50, 61); At(p[3].P[1], 50, 62);
        // An unknown transform function is refused.
        Assert.Contains("transform", Assert.Throws<InvalidDataException>(() => Svg1("<line x2='1' stroke='black' transform='perspective(2)'/>")).Message);
    }

    [Fact]
    public void SvgCurvesAndArcsStayWithinToleranceAndMeasureExactly()
    {
        // tol is the flattening tolerance in millimetres, measured after transforms, and each path
        // reports it as Error.
        const double tol = .0015;
        // a circle of r 10 under scale(2): radius 20 mm, the tolerance holds after the transform
        var c = Svg1("<g transform='scale(2)'><circle cx='25' cy='25' r='10' stroke='black'/></g>");
        var pts = c.Paths.Single().P;
        Assert.All(pts, p => Near(20, (p - new Point(50, 50)).Length));
        // Every vertex lies on the circle, and the radius minus the distance to each chord's
        // midpoint, the sagitta, stays within tol.
        for (int i = 1; i < pts.Count; i++) Assert.True(20 - ((Vector)(pts[i - 1] + (pts[i] - pts[i - 1]) / 2) - new Vector(50, 50)).Length <= tol + 1e-12);
        // The flattened circle ends on its first point, so it closes.
        At(pts.Last(), pts[0].X, pts[0].Y);
        // ExactLength is measured on the curve itself, 2π · 20 = 40π, not on the polyline.
        Near(40 * Math.PI, c.ExactLength, 1e-6);
        Assert.Equal(tol, c.Paths[0].Error);
        // semicircles by arc: the second radius is too small and grows to span the chord
        var a = Svg1("<path d='M10 50 A20 20 0 0 1 50 50 M10 80 a1 1 0 0 1 40 0' stroke='black'/>");
        Assert.Equal(2, a.Paths.Count);
        for (int k = 0; k < 2; k++)
        {
            var centre = new Point(30, 50 + 30 * k);
            // With sweep flag 1 the arc from left to right passes through y values at or above the
            // centre's height on screen, so it is the upper half in y-down coordinates.
            Assert.All(a.Paths[k].P, p => { Near(20, (p - centre).Length); Assert.True(p.Y <= centre.Y + 1e-9); });
            At(a.Paths[k].P.Last(), 50, centre.Y);
        }
        // Two semicircles of radius 20 add up to 2 · 20π = 40π.
        Near(40 * Math.PI, a.ExactLength, 1e-6);
        // a quadratic: the parabola y = 2x - x²/50, flattened through its cubic form
        var q = Svg1("<path d='M0 0 Q50 100 100 0' stroke='black'/>");
        // Control points (0, 0), (50, 100) and (100, 0) give B(t) = (100t, 200t(1 − t)), which
        // with x = 100t becomes y = 2x − x²/50.
        Func<double, double> f = x => 2 * x - x * x / 50;
        pts = q.Paths.Single().P;
        Assert.All(pts, p => Near(f(p.X), p.Y, 1e-9));
        for (int i = 1; i < pts.Count; i++)
        {
            Point u = pts[i - 1], v = pts[i]; double xm = (u.X + v.X) / 2; Vector d = v - u;
            // The curve's point at each chord's x midpoint lies within tol of that chord.
            Assert.True(Math.Abs(Vector.CrossProduct(d, new Point(xm, f(xm)) - u)) / d.Length <= tol + 1e-12);
        }
        // The closed-form arc length of y = 2x − x²/50 over 0..100 is 25(2√5 + ln(2 + √5)) ≈
        // 147.89.
        Near(25 * (2 * Math.Sqrt(5) + Math.Log(2 + Math.Sqrt(5))), q.ExactLength, 1e-6);
    }

    [Fact]
    public void SvgRefusesScriptsTextImagesAndReferences()
    {
        // Each fragment maps to a substring of its refusal message: scripts, style sheets, images
        // and foreign objects, text, href in either namespace, event attributes, url() in an
        // attribute or a style, javascript: values, and processing instructions.
        var cases = new Dictionary<string, string> {
            { "<script>alert(1)</script>", "Удалите скрипты" },
            { "<style>path{}</style>", "CSS" },
            { "<image width='1' height='1'/>", "изображения" },
            { "<foreignObject/>", "изображения" },
            { "<text x='1' y='1'>hi</text>", "обнаружен текст" },
            { "<use href='#a'/>", "ссылки запрещены" },
            { "<defs><path xmlns:x='http://www.w3.org/1999/xlink' x:href='http://e/a.svg' d='M0 0'/></defs>", "ссылки запрещены" },
            { "<path onclick='x()' d='M0 0 L1 1' stroke='black'/>", "ссылки запрещены" },
            { "<path d='M0 0 L1 1' stroke='url(#g)'/>", "внешние ресурсы" },
            { "<path d='M0 0 L1 1' style='stroke: url(http://e/x)'/>", "внешние ресурсы" },
            { "<path d='M0 0 L1 1' stroke='black' data-x='javascript:x()'/>", "внешние ресурсы" },
            { "<?xml-stylesheet href='a.css'?><path d='M0 0 L1 1' stroke='black'/>", "инструкции" },
        };
        foreach (var c in cases)
            Assert.Contains(c.Value, Assert.Throws<InvalidDataException>(() => Svg1(c.Key)).Message);
        // A document that declares a DTD with an entity is refused.
        Assert.Contains("DTD", Assert.Throws<InvalidDataException>(() => Svg.Parse("<!DOCTYPE svg [<!ENTITY e 'x'>]><svg xmlns='http://www.w3.org/2000/svg'/>")).Message);
    }
}
