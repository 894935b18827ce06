/*
 * Drives a SimTransfer over a VirtualWire the way the main window does, and checks the diagnostics
 * summary. The helpers build on each other: Sheet gives settings, Plan turns two strokes into a
 * Route, Linked opens the wire, and Running reviews and starts the transfer. Tick and Drive act as
 * the timer, answering the oldest outstanding packet on each tick. The Diagnostics tests serialize
 * a Report with JavaScriptSerializer and check the lines Describe prints, or the single message it
 * throws when it refuses the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using Xunit;

// The virtual bench driven the way the main window drives it, and the diagnostics summary.
public class BenchTests
{
    /// <summary>
    /// Deadline in milliseconds given to every SimTransfer. The tests show a fault at exactly
    /// Timeout after the last progress while packets are in flight, and no fault at Timeout - 1.
    /// </summary>
    const int Timeout = 500;

    /// <summary>
    /// Each test gets fresh settings, so changes to Size, Pen or Machine.Active stay local. Review
    /// is refused while Machine.Active is false.
    /// </summary>
    static Settings Sheet() { var s = new Settings(); s.Machine.Active = true; return s; }

    // Two hand-made strokes inside the margins: 3 + 2 points give 10 packets with Park.
    static Route Plan(Settings s)
    {
        // The page takes the sheet's size, so both strokes stay inside the margins the planner
        // checks.
        var page = new InkPage { W = s.W, H = s.H };
        page.Paths.Add(new Stroke { Line = 1, Width = s.Pen, P = new List<Point> { new Point(20, 20), new Point(30.004, 22), new Point(40, 20) } });
        page.Paths.Add(new Stroke { Line = 2, Width = s.Pen, P = new List<Point> { new Point(20, 40), new Point(50, 41.3) } });
        return Planner.Build(page, s, CancellationToken.None);
    }

    /// <summary>
    /// ProfileVersion is set to the machine revision before Link, so the route's machine matches
    /// the linked profile. A successful Link leaves the transfer in NeedsReview.
    /// </summary>
    static SimTransfer Linked(Settings s, int capacity, bool abort, out VirtualWire w)
    {
        w = new VirtualWire(capacity, s.Machine.Revision) { SupportsAbort = abort };
        var t = new SimTransfer(w, Timeout);
        w.ProfileVersion = s.Machine.Revision;
        Assert.True(t.Link());
        return t;
    }

    /// <summary>
    /// Review is given a confirmed start and a confirmed sheet. Start then writes packets until the
    /// wire's capacity is reached.
    /// </summary>
    static SimTransfer Running(Settings s, int capacity, bool abort, out VirtualWire w)
    {
        var t = Linked(s, capacity, abort, out w);
        Assert.True(t.Review(Plan(s), true, true));
        Assert.True(t.Start());
        Assert.Equal(SimPhase.Running, t.Phase);
        return t;
    }

    // One timer tick: advance the clock, then answer the oldest outstanding packet.
    static void Tick(SimTransfer t, VirtualWire w, int ms)
    {
        // The clock advances before the reply, so a deadline that falls due on this tick faults
        // first. While Stopping, the only answer is StopConfirmed with number 0. Otherwise every
        // issued packet is accepted, one per tick, before the next accepted one is executed.
        t.Advance(ms);
        if (t.Phase == SimPhase.Stopping) t.Receive(w.Epoch, 0, SimReply.StopConfirmed);
        else if (t.Accepted < t.Issued) t.Receive(w.Epoch, t.Accepted + 1, SimReply.Accepted);
        else if (t.Executed < t.Accepted) t.Receive(w.Epoch, t.Executed + 1, SimReply.Executed);
    }

    static void Drive(SimTransfer t, VirtualWire w, List<SimPacket> seen = null)
    {
        // The 200-tick cap ends the loop even if the transfer never leaves Running. 40 ms per tick
        // stays below Timeout, so a tick that brings progress never trips the deadline.
        for (int i = 0; i < 200 && t.Phase == SimPhase.Running; i++)
        {
            int sent = w.Sent;
            Tick(t, w, 40);
            // A packet is recorded only when this tick wrote exactly one new packet. w.Last is the
            // most recently written packet.
            if (seen != null && w.Sent == sent + 1) seen.Add(w.Last);
        }
    }

    [Fact]
    public void CheckedRouteRunsFromLinkToDone()
    {
        var s = Sheet(); var q = Plan(s); VirtualWire w;
        Assert.True(q.Valid);
        var t = Linked(s, 3, true, out w);
        Assert.Equal(SimPhase.NeedsReview, t.Phase);
        Assert.True(t.Review(q, true, true));
        Assert.Equal(SimPhase.Ready, t.Phase);
        Assert.True(t.PositionTrusted);
        Assert.True(t.Start());
        // With capacity 3, Start writes packets 1 to 3 and then waits for replies before writing
        // more.
        Assert.Equal(3, w.Buffered); // filled up to the capacity, no further
        var seen = new List<SimPacket>();
        Drive(t, w, seen);
        Assert.Equal(SimPhase.Done, t.Phase);
        Assert.Equal(10, t.Executed);
        Assert.Equal(10, w.Sent);
        Assert.Equal(0, w.Buffered);
        // The wire's high-water mark equals the capacity, so the buffer never overflowed during
        // the run.
        Assert.Equal(3, w.Maximum);
        Assert.False(t.OutcomeUnknown);
        // PositionTrusted is true after Review but false once the run ends, even when the run ends
        // in Done.
        Assert.False(t.PositionTrusted);
        // packets 4..10 were each written after a reply, in plan order
        Assert.Equal(new[] { 4, 5, 6, 7, 8, 9, 10 }, seen.Select(p => p.Number).ToArray());
        Assert.Equal(new[] { SimAction.Trace, SimAction.Raise, SimAction.Transit, SimAction.Lower, SimAction.Trace, SimAction.Raise, SimAction.Park },
                     seen.Select(p => p.Action).ToArray());
        // The final packet is Park, and it targets the machine's park position.
        Assert.Equal(new Point(s.Machine.ParkX, s.Machine.ParkY), w.Last.Target);
        // seen[4] is packet 8, the Trace to the second stroke's end. Both axes are shifted by 20:
        // 50 + 20 = 70 and 41.3 + 20 = 61.3.
        Assert.Equal(70, seen[4].Target.X, 9); // (50, 41.3) on the sheet, motor offset 20
        Assert.Equal(61.3, seen[4].Target.Y, 9);
    }

    [Fact]
    public void ReviewAndStartRefuseUnconfirmedStartAndChangedRoute()
    {
        var s = Sheet(); var q = Plan(s); VirtualWire w;
        // This wire is never linked, so Review and Start are refused and the phase stays Closed
        // instead of becoming Fault.
        var closed = new SimTransfer(new VirtualWire(4, 1), Timeout);
        Assert.False(closed.Review(q, true, true));
        Assert.False(closed.Start());
        Assert.Equal(SimPhase.Closed, closed.Phase);

        var t = Linked(s, 4, true, out w);
        Assert.False(t.Start()); // not reviewed
        Assert.Equal(SimPhase.NeedsReview, t.Phase);
        // Each attempt relinks first, because a refused Review leaves Fault. A review succeeds
        // exactly when the phase becomes Ready and Reason is empty.
        Func<Route, bool, bool, bool> review = (r, start, sheet) =>
        {
            Assert.True(t.Link());
            bool ok = t.Review(r, start, sheet);
            Assert.Equal(ok ? SimPhase.Ready : SimPhase.Fault, t.Phase);
            Assert.Equal(ok, t.Reason == "");
            return ok;
        };
        // Three refusals follow: an unconfirmed start, then an unconfirmed sheet, then a null
        // route.
        Assert.False(review(q, false, true));
        Assert.False(t.Review(q, true, true)); // Fault refuses Review until Link
        Assert.Equal(SimPhase.Fault, t.Phase);
        Assert.False(review(q, true, false));
        Assert.False(review(null, true, true));
        Assert.True(review(q, true, true));

        s.Size = 4; // outside the binding, but part of the seal
        Assert.False(review(q, true, true));
        // Putting Size back restores the seal, because a later review with the same route
        // succeeds.
        s.Size = 3;
        s.Machine.Active = false;
        Assert.False(review(q, true, true));
        s.Machine.Active = true;
        w.ProfileVersion = 2; // the linked profile no longer matches the route's machine
        Assert.False(review(q, true, true));
        w.ProfileVersion = 1;
        var wide = Sheet();
        wide.Machine.W = 60; // travel ends inside the sheet: the route carries errors
        var bad = Plan(wide);
        Assert.False(bad.Valid);
        Assert.False(review(bad, true, true));

        Assert.True(review(q, true, true));
        s.Pen = 0.3; // changed between Review and Start
        Assert.False(t.Start());
        Assert.Equal(SimPhase.Fault, t.Phase);
        // Start faults before writing anything, so no packet reached the wire.
        Assert.Equal(0, w.Sent);
    }

    [Fact]
    public void RepliesOutOfOrderOrOnChangedLinkFault()
    {
        // Each break runs on its own fresh Running transfer with capacity 4. The cases are: an
        // acceptance out of order, an execution before acceptance, a duplicate or overrunning
        // reply, a StopConfirmed with no Stop, a device error, a changed profile, a lost wire, a
        // deactivated machine, and a changed bound setting. The Settings object is passed in so a
        // break can change the settings the transfer is bound to.
        var breaks = new Action<SimTransfer, VirtualWire, Settings>[]
        {
            (t, w, m) => t.Receive(w.Epoch, 2, SimReply.Accepted),
            (t, w, m) => t.Receive(w.Epoch, 1, SimReply.Executed),
            (t, w, m) => { t.Receive(w.Epoch, 1, SimReply.Accepted); t.Receive(w.Epoch, 1, SimReply.Accepted); },
            (t, w, m) => { t.Receive(w.Epoch, 1, SimReply.Accepted); t.Receive(w.Epoch, 2, SimReply.Executed); },
            (t, w, m) => t.Receive(w.Epoch, 1, SimReply.StopConfirmed),
            (t, w, m) => t.Receive(w.Epoch, 1, SimReply.Error),
            (t, w, m) => { w.ProfileVersion++; t.Receive(w.Epoch, 1, SimReply.Accepted); },
            (t, w, m) => { w.Lost = true; t.Receive(w.Epoch, 1, SimReply.Accepted); },
            (t, w, m) => { w.Lost = true; t.Advance(0); },
            (t, w, m) => { m.Machine.Active = false; t.Receive(w.Epoch, 1, SimReply.Accepted); },
            (t, w, m) => { m.Pen = 0.3; t.Advance(0); }, // bound setting changed mid-run
        };
        VirtualWire wire;
        foreach (var fault in breaks)
        {
            var settings = Sheet();
            var t = Running(settings, 4, true, out wire);
            fault(t, wire, settings);
            Assert.Equal(SimPhase.Fault, t.Phase);
            Assert.True(t.OutcomeUnknown);
            Assert.False(t.PositionTrusted);
            Assert.NotEqual("", t.Reason);
            // After a fault, Start stays refused because the reviewed plan is gone.
            Assert.False(t.Start()); // the plan is dropped
        }

        // A reply on another epoch is ignored; a rerun after Done opens a fresh epoch.
        var s = Sheet();
        var run = Running(s, 4, true, out wire);
        // A reply stamped with a different epoch is dropped without a fault, and it is not
        // counted.
        run.Receive(wire.Epoch + 1, 1, SimReply.Accepted);
        Assert.Equal(SimPhase.Running, run.Phase);
        Assert.Equal(0, run.Accepted);
        Drive(run, wire);
        Assert.Equal(SimPhase.Done, run.Phase);
        int old = wire.Epoch;
        Assert.True(run.Review(Plan(s), true, true));
        // Review after Done advances the wire epoch by exactly one, so replies from the finished
        // run no longer match.
        Assert.Equal(old + 1, wire.Epoch);
        Assert.True(run.Start());
        run.Receive(old, 1, SimReply.Accepted);
        Assert.Equal(SimPhase.Running, run.Phase);
        Assert.Equal(0, run.Accepted);
        Drive(run, wire);
        Assert.Equal(SimPhase.Done, run.Phase);
    }

    [Fact]
    public void DeadlineFaultsOnlyWhileCommandsAreInFlight()
    {
        var s = Sheet(); VirtualWire w;
        // Capacity 1 keeps a single packet in flight, so the deadline depends on that one packet's
        // replies.
        var t = Running(s, 1, true, out w);
        t.Advance(Timeout - 1);
        t.Receive(w.Epoch, 1, SimReply.Accepted); // progress restarts the deadline
        t.Advance(Timeout - 1);
        Assert.Equal(SimPhase.Running, t.Phase);
        // 499 ms after the acceptance nothing happens. The next millisecond reaches Timeout with a
        // packet still unexecuted, and the transfer faults.
        t.Advance(1);
        Assert.Equal(SimPhase.Fault, t.Phase);
        Assert.True(t.OutcomeUnknown);
        // Negative time is rejected with an exception rather than moving the clock back.
        Assert.Throws<ArgumentOutOfRangeException>(() => t.Advance(-1));

        // Nothing in flight: paused after the only written packet executed.
        t = Running(s, 1, true, out w);
        t.Pause();
        t.Receive(w.Epoch, 1, SimReply.Accepted);
        t.Receive(w.Epoch, 1, SimReply.Executed);
        // Packet 1 has executed and Pause blocked packet 2, so nothing is in flight. Ten times the
        // deadline passes without a fault.
        t.Advance(Timeout * 10);
        Assert.Equal(SimPhase.Paused, t.Phase);
        // Resume writes packet 2 and starts a new deadline from that write.
        Assert.True(t.Resume(true)); // restarts the deadline for the next packet
        t.Advance(Timeout - 1);
        Assert.Equal(SimPhase.Running, t.Phase);

        // In flight while paused: Resume keeps the original deadline.
        t = Running(s, 1, true, out w);
        t.Pause();
        // Pause does not stop the deadline for packet 1, which is still unanswered. After Resume,
        // a single further millisecond reaches Timeout.
        t.Advance(Timeout - 1);
        Assert.True(t.Resume(true));
        t.Advance(1);
        Assert.Equal(SimPhase.Fault, t.Phase);
    }

    [Fact]
    public void PauseHoldsWritesAndResumeNeedsConfirmedUnchangedPlan()
    {
        var s = Sheet(); VirtualWire w;
        var t = Linked(s, 1, true, out w);
        Assert.True(t.Review(Plan(s), true, true));
        // Pause is ignored outside Running, so the phase stays Ready.
        t.Pause(); // only a running transfer pauses
        Assert.Equal(SimPhase.Ready, t.Phase);
        Assert.True(t.Start());
        t.Pause();
        Assert.Equal(SimPhase.Paused, t.Phase);
        t.Receive(w.Epoch, 1, SimReply.Accepted);
        t.Receive(w.Epoch, 1, SimReply.Executed);
        Assert.Equal(1, t.Executed); // replies count while paused
        Assert.Equal(1, w.Sent);     // but nothing new is written
        Assert.False(t.Link());      // no relink while active, even with the queue empty
        // An unconfirmed Resume is refused but leaves the transfer Paused. Unlike an unconfirmed
        // Review, it does not fault.
        Assert.False(t.Resume(false));
        Assert.Equal(SimPhase.Paused, t.Phase);
        Assert.True(t.Resume(true));
        Assert.Equal(SimPhase.Running, t.Phase);
        // Resume wrote packet 2 at once, because packet 1 had executed and the single slot was
        // free.
        Assert.Equal(2, w.Sent);
        Assert.False(t.Resume(true)); // not paused

        t.Pause();
        s.Size = 4; // plan no longer matches its seal
        // Resume checks the plan against its seal again, and it faults on a mismatch.
        Assert.False(t.Resume(true));
        Assert.Equal(SimPhase.Fault, t.Phase);
    }

    [Fact]
    public void StopEndsInStoppingOrStoppedAsTheWireAllows()
    {
        var s = Sheet(); VirtualWire w;
        // With abort support: Stopping until StopConfirmed, replies still count, nothing written.
        var t = Running(s, 4, true, out w);
        t.Stop();
        Assert.Equal(SimPhase.Stopping, t.Phase);
        Assert.True(t.OutcomeUnknown);
        Assert.False(t.PositionTrusted);
        // With abort support, Stop sends exactly one stop request to the wire.
        Assert.Equal(1, w.StopRequests);
        t.Receive(w.Epoch, 1, SimReply.Accepted);
        t.Receive(w.Epoch, 1, SimReply.Executed);
        Assert.Equal(1, t.Executed);
        // All four packets were written at Start, and none is added while Stopping.
        Assert.Equal(4, w.Sent);
        Tick(t, w, 10);
        Assert.Equal(SimPhase.Stopped, t.Phase);
        // After StopConfirmed the wire's buffer is empty and the outcome counts as known again.
        Assert.Equal(0, w.Buffered);
        Assert.False(t.OutcomeUnknown);
        Assert.True(t.Link()); // the queue is empty again
        Assert.Equal(SimPhase.NeedsReview, t.Phase);

        // Every packet executed while stopping: still no Done, and an unconfirmed abort faults
        // at the deadline with nothing in flight.
        t = Running(s, 16, true, out w);
        t.Stop();
        for (int n = 1; n <= 10; n++) t.Receive(w.Epoch, n, SimReply.Accepted);
        for (int n = 1; n <= 10; n++) t.Receive(w.Epoch, n, SimReply.Executed);
        Assert.Equal(SimPhase.Stopping, t.Phase);
        Assert.Equal(10, t.Executed);
        // StopConfirmed never arrived, so the deadline still runs even though every packet
        // executed. It faults at exactly Timeout.
        t.Advance(Timeout);
        Assert.Equal(SimPhase.Fault, t.Phase);
        Assert.True(t.OutcomeUnknown); // set by Stop, never cleared by Fail

        // Without abort support: straight to Stopped, packets stay queued, later replies ignored.
        t = Running(s, 4, false, out w);
        t.Stop();
        // Without abort support, no stop request is sent and the phase goes straight to Stopped.
        // The four written packets stay in the wire's buffer.
        Assert.Equal(SimPhase.Stopped, t.Phase);
        Assert.True(t.OutcomeUnknown);
        Assert.Equal(0, w.StopRequests);
        t.Receive(w.Epoch, 0, SimReply.StopConfirmed);
        Assert.Equal(SimPhase.Stopped, t.Phase);
        Assert.Equal(4, w.Buffered);
        Assert.False(t.Review(Plan(s), true, true));
        Assert.False(t.Link()); // cannot open over a non-empty queue
        // Link refuses to open over the packets still queued, and it moves the transfer to Fault.
        Assert.Equal(SimPhase.Fault, t.Phase);

        // Paused with nothing in flight: the outcome is known.
        t = Running(s, 1, false, out w);
        t.Pause();
        t.Receive(w.Epoch, 1, SimReply.Accepted);
        t.Receive(w.Epoch, 1, SimReply.Executed);
        t.Stop();
        Assert.Equal(SimPhase.Stopped, t.Phase);
        // Packet 1 executed before Stop and nothing else had been written, so nothing is left
        // uncertain.
        Assert.False(t.OutcomeUnknown);
        t.Stop(); // no effect once stopped
        Assert.Equal(SimPhase.Stopped, t.Phase);
    }

    /// <summary>
    /// Every scan flag is true and every setting holds a well-formed value, except AutoZero.
    /// Describe shows "maybe" as a dash. Each candidate is an identical copy of the same device.
    /// </summary>
    static Diagnostics.Report Report(int candidates)
    {
        var r = new Diagnostics.Report { DeviceScan = true, DriverScan = true, Suite = true, ConfigRead = true,
            Version = "3.2.10", Profile = "Grbl", Drive = "Stepper", Port = "COM5", Baud = "115200", Data = "8",
            Parity = "0", Stops = "1", DTR = "true", RTS = "false", Api = "false", AutoConnect = "true",
            AutoZero = "maybe", Origin = "LeftUp", ReverseX = "false", ReverseY = "true", Swap = "false", Up = "5", Down = "-2.5" };
        for (int i = 0; i < candidates; i++)
            r.Candidates.Add(new Diagnostics.Device { Port = "COM5", VID = "1A86", PID = "7523", Bus = "USB",
                Class = "Ports", Model = "CH340", Maker = "WCH", Version = "3.8.2023.2", State = "OK" });
        return r;
    }

    /// <summary>
    /// Describe receives JSON text, so these tests exercise its parsing as well as its formatting.
    /// </summary>
    static string Json(Diagnostics.Report r) { return new JavaScriptSerializer().Serialize(r); }

    static string[] Lines(Diagnostics.Report r)
    {
        // StringSplitOptions.None keeps empty lines, which is why the final check skips trailing
        // blanks.
        return Diagnostics.Describe(Json(r)).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
    }

    [Fact]
    public void DescribePrintsCandidatesAndSettingsWithDashesForBadValues()
    {
        var r = Report(2);
        var odd = r.Candidates[1];
        // Each field changed here is printed as a dash: port COM0, lowercase VID, unknown model,
        // state OKAY, unknown maker and version "3". The unchanged PID and Class still print.
        odd.Port = "COM0"; odd.VID = "1a86"; odd.Model = "CH999"; odd.State = "OKAY"; odd.Maker = "Acme"; odd.Version = "3";
        var lines = Lines(r);
        // Two candidates produce the notice that no device was chosen automatically.
        Assert.Contains("Несколько кандидатов. Устройство автоматически не выбрано.", lines);
        Assert.Contains("COM5   ·   USB CH340   ·   Ports / OK", lines);
        Assert.Contains("VID 1A86   PID 7523   ·   WCH   ·   драйвер 3.8.2023.2", lines);
        Assert.Contains("—   ·   USB —   ·   Ports / —", lines);
        Assert.Contains("VID —   PID 7523   ·   —   ·   драйвер —", lines);
        Assert.Contains("Профиль KDraw 3.2.10   ·   Grbl   ·   Stepper", lines);
        Assert.Contains("COM5   ·   115200 бод   ·   биты данных / чётность / стоп   8 / 0 / 1", lines);
        // The strings "true" and "false" are printed as "да" (yes) and "нет" (no).
        Assert.Contains("DTR да   ·   RTS нет   ·   служба API нет", lines);
        Assert.Contains("Автоподключение да   ·   автоматический ноль —", lines);
        Assert.Contains("Начало LeftUp   ·   инверсия X нет / Y да   ·   обмен осей нет", lines);
        Assert.Contains("zOff 5   ·   zOn -2.5", lines);
        // With every scan finished and the configuration read, none of the warning lines appears.
        Assert.DoesNotContain(lines, l => l.StartsWith("Версии драйверов") || l.StartsWith("Часть настроек") || l.StartsWith("KDraw не найден"));
        Assert.EndsWith("См. docs/device.md.", lines.Last(l => l != ""));
    }

    [Fact]
    public void DescribeNotesUnfinishedScansAndMissingSettings()
    {
        var r = Report(1);
        // Each unfinished scan adds its own notice. Origin Middle, Up 1234, port COM12345 and baud
        // 99 are each printed as a dash instead of their value.
        r.DriverScan = false; r.ConfigRead = false; r.Origin = "Middle"; r.Up = "1234"; r.Port = "COM12345"; r.Baud = "99";
        var lines = Lines(r);
        Assert.Contains("Версии драйверов прочитаны не полностью.", lines);
        Assert.Contains("Часть настроек недоступна или неизвестна.", lines);
        Assert.Contains("Начало —   ·   инверсия X нет / Y да   ·   обмен осей нет", lines);
        Assert.Contains("zOff —   ·   zOn -2.5", lines);
        Assert.Contains("—   ·   — бод   ·   биты данных / чётность / стоп   8 / 0 / 1", lines);
        Assert.DoesNotContain("Несколько кандидатов. Устройство автоматически не выбрано.", lines);

        r = Report(0);
        // With Suite false, the profile line is left out and a notice about a missing program
        // folder appears in its place. Truncated adds the notice that only the first 32 candidates
        // are shown.
        r.Suite = false; r.Truncated = true; r.DriverScan = false;
        lines = Lines(r);
        Assert.Contains("Подходящие последовательные устройства не найдены.", lines);
        Assert.Contains("Показаны первые 32 кандидата.", lines);
        Assert.Contains("KDraw не найден. Можно указать локальную папку с kdraw.jar.", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("Профиль KDraw") || l.StartsWith("Версии драйверов"));

        // When the device scan is unfinished, the notice about the PnP query replaces the "no
        // devices found" line.
        r.DeviceScan = false;
        lines = Lines(r);
        Assert.Contains("Windows не завершила опрос PnP. Проверьте службу WMI.", lines);
        Assert.DoesNotContain("Подходящие последовательные устройства не найдены.", lines);
    }

    [Fact]
    public void DescribeRefusesForeignOrOversizedReportsWithOneMessage()
    {
        string good = Json(Report(1));
        // Padding with spaces shows the size limit falls between 131072 and 131073 characters.
        // Thirty-two candidates are accepted and thirty-three are refused.
        Assert.NotNull(Diagnostics.Describe(good.PadRight(131072)));
        Assert.NotNull(Diagnostics.Describe(Json(Report(32))));
        // Each report is refused for a different reason: a different SchemaId, a string value
        // "__Type", or a null candidate entry.
        var other = Report(1); other.SchemaId = "Roscherk.PnP.2";
        var hinted = Report(1); hinted.Profile = "__Type";
        var nullEntry = Report(1); nullEntry.Candidates.Add(null);
        var refused = new[]
        {
            Json(other), Json(hinted), good.PadRight(131073), Json(Report(33)), Json(nullEntry),
            "", "   ", "[]", "{", good.Replace("\"Candidates\"", "\"Others\""), good.Replace("\"DeviceScan\"", "\"Scan\""),
        };
        // Every refused input throws InvalidDataException. Distinct confirms they all share one
        // message, whatever the cause.
        var messages = refused.Select(j => Assert.Throws<InvalidDataException>(() => Diagnostics.Describe(j)).Message).Distinct().ToList();
        Assert.Equal(new[] { "Выберите JSON диагностики «Росчерка» версии 1 до 128 КБ." }, messages);
    }
}
