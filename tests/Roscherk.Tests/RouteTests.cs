/*
 * Checks Planner.Build, which turns a page of strokes into a Route with measured distances, a
 * seal, and errors located by line. Line builds a stroke on a given text row, and Build wraps
 * strokes in a page the size of the sheet. The tests cover a laid-out handwriting page, strokes
 * past the paper or the field, snapping to the machine's unit, the clamp checks, and merging of
 * strokes that touch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Xunit;

public class RouteTests
{
    static Stroke Line(int line, params double[] xy)
    {
        // Every stroke shares group "pen" and has Join set, so only the line number and the points
        // differ between strokes.
        var s = new Stroke { Line = line, Group = "pen", Join = true };
        for (int i = 0; i < xy.Length; i += 2) s.P.Add(new Point(xy[i], xy[i + 1]));
        return s;
    }

    static Route Build(Settings s, params Stroke[] strokes)
    {
        return Planner.Build(new InkPage { W = s.W, H = s.H, Paths = strokes.ToList() }, s, CancellationToken.None);
    }

    [Fact]
    public void HandwrittenPageBecomesAValidMeasuredRoute()
    {
        var s = new Settings();
        var page = Hand.Layout("Привет, мир! Сегодня 12 мая.", s, CancellationToken.None)[0];
        var q = Planner.Build(page, s, CancellationToken.None);
        Assert.True(q.Valid, string.Join("; ", q.Errors));
        // Initial counts strokes before optimising, which is one per page path.
        Assert.Equal(page.Paths.Count, q.Initial);
        // With the machine inactive the route has no approach or park distance.
        Assert.True(q.Draw > 10 && q.Travel > 0 && q.Park == 0 && q.Approach == 0);
        // Total must equal the sum of its four parts to 9 decimal places.
        Assert.Equal(q.Draw + q.Travel + q.Approach + q.Park, q.Total, 9);
        // The stored Hash must equal a freshly computed Seal of the route.
        Assert.Equal(q.Seal(), q.Hash);
        // Without a machine the route starts at the first ink and ends at the last.
        Assert.Equal(q.Ink[0].P[0], q.Start);
        Assert.Equal(q.Ink.Last().P.Last(), q.Finish);
    }

    [Fact]
    public void StrokesPastThePaperOrTheFieldGiveTheirIssues()
    {
        var s = new Settings();
        // x 2 lies on the paper but left of the 5 mm margin; half the pen width widens the point.
        var q = Build(s, Line(3, 2, 50, 20, 50));
        var field = Assert.Single(q.Errors);
        Assert.Equal("Выход за поле слева", field.Message);
        Assert.Equal(3, field.Line);
        // With the 0.23 pen the overshoot is 5 − 2 + 0.115 = 3.115 mm.
        Assert.Equal(5 - 2 + s.Pen / 2, field.Amount, 9);
        Assert.False(q.Valid);

        // x 140 lies past the 135 mm paper and its field, and y 200 lies past the 190 mm paper.
        q = Build(s, Line(1, 20, 50, 140, 50), Line(2, 20, 60, 20, 200));
        var messages = q.Errors.Select(e => e.Message).ToList();
        Assert.Contains("Выход за бумагу справа", messages);
        Assert.Contains("Выход за поле справа", messages);
        Assert.Contains("Выход за бумагу снизу", messages);
        Assert.Equal(1, q.FirstFault.Line);
        // The error's text puts the row first, then the message, then the amount.
        Assert.StartsWith("Строка 2 · Выход за бумагу снизу на ", q.Errors.First(e => e.Message == "Выход за бумагу снизу").ToString());
    }

    [Fact]
    public void ActiveMachineSnapsToItsUnitAndReportsTheClamp()
    {
        var s = new Settings();
        // With a 0.5 mm unit, every motor coordinate, including the start and the finish, must be
        // a multiple of 0.5.
        s.Machine.Active = true; s.Machine.Unit = 0.5;
        var q = Build(s, Line(1, 10.13, 100.37, 30.71, 120.2));
        Assert.True(q.Valid, string.Join("; ", q.Errors));
        foreach (var p in q.Ink.SelectMany(x => x.P).Concat(new[] { q.Start, q.Finish }))
        {
            var m = q.F.ToMotor(p, false);
            // X / 0.5 must differ from its nearest integer by zero, to 6 places.
            Assert.Equal(0, m.X / 0.5 - System.Math.Round(m.X / 0.5), 6);
            Assert.Equal(0, m.Y / 0.5 - System.Math.Round(m.Y / 0.5), 6);
        }
        // The home point lies outside the sheet, so the route approaches and parks.
        Assert.True(q.Approach > 0 && q.Park > 0);

        // The block at motor (60..90, 40..45) is sheet (40..70, 20..25) with the anchor at the corner.
        s.Machine.Clamp = true;
        // y 22 falls in the block's band 20..25, and x 30..80 crosses its span 40..70.
        q = Build(s, Line(1, 30, 22, 80, 22));
        Assert.Contains(q.Errors, e => e.Message == "Зажим на штрихе" && e.Line == 1);
        // Both strokes avoid the block, but the move from (32, 10) to (80, 30) passes through it.
        q = Build(s, Line(1, 30, 10, 32, 10), Line(2, 80, 30, 82, 30));
        Assert.Contains(q.Errors, e => e.Message == "Зажим на переезде");
        // A stroke shorter than the unit vanishes when rounded.
        s.Machine.Clamp = false;
        // The 0.1 mm stroke is shorter than the 0.5 unit, so both of its ends round to the same
        // point.
        q = Build(s, Line(4, 10, 100, 10.1, 100));
        Assert.Contains(q.Errors, e => e.Message == "Штрих исчез при округлении" && e.Line == 4);
    }

    [Fact]
    public void OptimizeMergesTouchingStrokesOfOneLine()
    {
        var s = new Settings();
        var q = Build(s, Line(1, 10, 10, 20, 10), Line(1, 20, 10, 20, 20), Line(2, 20, 20, 30, 20));
        Assert.Equal(3, q.Initial);
        Assert.Equal(2, q.Pairs);
        Assert.Equal(2, q.Ink.Count);
        Assert.Equal(new[] { new Point(10, 10), new Point(20, 10), new Point(20, 20) }, q.Ink[0].P);
        // The line-2 stroke starts where the merged stroke ends, so the pen makes no travel move.
        Assert.Equal(0, q.Travel);

        s.Optimize = false;
        // With Optimize off, all three strokes stay separate.
        Assert.Equal(3, Build(s, Line(1, 10, 10, 20, 10), Line(1, 20, 10, 20, 20), Line(2, 20, 20, 30, 20)).Ink.Count);
    }
}
