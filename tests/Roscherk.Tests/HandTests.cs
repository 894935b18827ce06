/*
 * Checks handwriting layout: Hand.Layout turns text into pages of strokes inside the sheet's
 * margins, and Hand.Sample gives the strokes of a single character. The tests compare stroke
 * counts with and without joining, break pages at form feeds and when rows run out, warn about
 * missing glyphs, refuse bad margins, oversized text and a cancelled token, and let custom glyphs
 * override the built-in ones.
 */
using System.Linq;
using System.Threading;
using Xunit;

public class HandTests
{
    /// <summary>
    /// A Russian pangram with quotes, dashes, digits and punctuation covers letters and signs in
    /// one paragraph.
    /// </summary>
    const string Paragraph = "Съешь же ещё этих мягких французских булок, да выпей чаю! Ёлка «№ 7» — 100% (ответ: 42; «да»?)";

    /// <summary>
    /// Sums the strokes of each character sampled on its own, which is the count with no joining.
    /// </summary>
    static int Strokes(string word)
    {
        return word.Sum(c => Hand.Sample(c.ToString()).Lines.Count);
    }

    [Fact]
    public void LaysOutAParagraphWithJoinedWordsWithinTheWidth()
    {
        var s = new Settings();
        var pages = Hand.Layout(Paragraph, s, CancellationToken.None);
        var page = Assert.Single(pages);
        Assert.Empty(page.Warnings);
        Assert.True(page.Rows > 1, "the paragraph must wrap");
        Assert.Equal(0, page.Start);
        // Start and End index the input text, so a single page spans 0..Length.
        Assert.Equal(Paragraph.Length, page.End);
        foreach (var p in page.Paths.SelectMany(x => x.P))
        {
            Assert.InRange(p.X, s.Left, s.W - s.Right);
            Assert.InRange(p.Y, s.Top, s.H - s.Bottom);
        }
        // Row numbers run from 1 to Rows, with none skipped.
        Assert.Equal(Enumerable.Range(1, page.Rows), page.Paths.Select(x => x.Line).Distinct().OrderBy(x => x));
        Assert.True(page.Remaining > 0 && page.Remaining < s.H);

        // Each letter of a lowercase word continues the stroke of the one before it.
        int joined = Hand.Layout("мама", s, CancellationToken.None)[0].Paths.Count;
        // Joining the four letters into one chain removes three stroke starts, one for each pair
        // of neighbours.
        Assert.Equal(Strokes("мама") - 3, joined);
        s.Connect = false;
        Assert.Equal(Strokes("мама"), Hand.Layout("мама", s, CancellationToken.None)[0].Paths.Count);
    }

    [Fact]
    public void EveryBuiltInGlyphLaysOut()
    {
        const string all = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ 0123456789 .,:;!?-–—()«»\"'/№%+=*";
        var page = Hand.Layout(all, new Settings(), CancellationToken.None)[0];
        Assert.Empty(page.Warnings);
        foreach (char c in all.Where(c => c != ' ')) Assert.NotEmpty(Hand.Sample(c.ToString()).Lines);
    }

    [Fact]
    public void BreaksPagesAtFormFeedsAndWhenFull()
    {
        var s = new Settings();
        var pages = Hand.Layout("первая\f\r\nвторая", s, CancellationToken.None);
        Assert.Equal(2, pages.Count);
        Assert.Equal(0, pages[0].Start);
        // "первая" (6 characters), the form feed and CRLF take indexes 0..8, so page two starts at
        // 9, where page one ends.
        Assert.Equal(9, pages[1].Start);
        Assert.Equal(9, pages[0].End);

        // 190 mm less 5 + 5 margins and a 6 mm first line leave room for 18 rows 10 mm apart.
        pages = Hand.Layout(string.Join("\n", Enumerable.Repeat("строка.", 40)), s, CancellationToken.None);
        // 40 rows at 18 per page fill two pages and leave 4 rows for a third.
        Assert.Equal(new[] { 18, 18, 4 }, pages.Select(p => p.Rows));
        Assert.Equal(pages[0].End, pages[1].Start);
    }

    [Fact]
    public void WarnsOfAMissingGlyphAndRefusesBadInput()
    {
        var page = Hand.Layout("дом 漢 дом", new Settings(), CancellationToken.None)[0];
        // The warning quotes the character and its code point, and the surrounding words are still
        // laid out.
        Assert.Equal("Нет глифа «漢» (U+6F22).", Assert.Single(page.Warnings));

        // Left 100 + Right 40 = 140 exceeds the 135 mm default width.
        var s = new Settings { Left = 100, Right = 40 };
        Assert.Throws<System.IO.InvalidDataException>(() => Hand.Layout("а", s, CancellationToken.None));
        // 200 001 characters is one more than the accepted 200 000.
        Assert.Throws<System.IO.InvalidDataException>(() => Hand.Layout(new string('а', 200001), new Settings(), CancellationToken.None));
        var cancelled = new CancellationTokenSource(); cancelled.Cancel();
        Assert.Throws<System.OperationCanceledException>(() => Hand.Layout("а", new Settings(), cancelled.Token));
    }

    [Fact]
    public void CustomGlyphsReplaceTheBuiltInOnesAndNeverJoin()
    {
        var s = new Settings();
        var g = new Glyph { Advance = 2 };
        g.Lines.Add(new System.Collections.Generic.List<System.Windows.Point> { new System.Windows.Point(0, 0), new System.Windows.Point(1, -3) });
        s.Custom["а"] = new System.Collections.Generic.List<Glyph> { g };
        // The three custom glyphs stay three separate strokes, whereas built-in lowercase letters
        // would join.
        Assert.Equal(3, Hand.Layout("ааа", s, CancellationToken.None)[0].Paths.Count);
    }
}
