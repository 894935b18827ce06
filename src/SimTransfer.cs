/*
 * Simulates a bounded command link: VirtualWire keeps a fixed-capacity FIFO of numbered packets
 * tagged with an epoch, and SimTransfer drives it through a phase machine under one lock. Link
 * opens a new epoch and moves to NeedsReview. Review snapshots the route, its hash and a
 * value-equal binding of its settings, then moves to Ready. Start freezes the whole plan into
 * packets, and Pump writes as many as the capacity allows. Receive counts acknowledgements
 * strictly in order, refills the queue and reaches Done, while Advance enforces the deadline; any
 * mismatch goes through Fail into Fault.
 */
using System;
using System.Collections.Generic;
using System.Windows;

/// <summary>
/// Transport-neutral simulation core.
/// One immutable plan instance produces one immutable sequence of packets.
/// Acknowledgements may cross boundaries, but only the owning active epoch can
/// mutate the simulator. Every doubt, mismatch, overflow, stale event, timeout,
/// reset, loss, or ambiguous stop becomes an explicit invalid/uncertain state.
/// </summary>
public enum SimPhase
{
    /// <summary>
    /// Initial phase; Review and Start refuse it, so Link must run first.
    /// </summary>
    Closed,
    /// <summary>
    /// Set by Link; Review accepts this phase, Ready and Done.
    /// </summary>
    NeedsReview,
    Ready,
    Running,
    /// <summary>
    /// Pump writes nothing while paused, but replies still count because Paused is active.
    /// </summary>
    Paused,
    /// <summary>
    /// Entered only when the wire supports abort; it ends in Stopped on StopConfirmed or in Fault
    /// when the deadline passes.
    /// </summary>
    Stopping,
    Stopped,
    /// <summary>
    /// Reached only through Fail; Review refuses it, so only Link leads out.
    /// </summary>
    Fault,
    /// <summary>
    /// Reached once every frozen packet has executed; Review from here reopens the wire under a
    /// fresh epoch.
    /// </summary>
    Done
}

public enum SimAction
{
    Approach,
    Lower,
    Trace,
    Raise,
    Transit,
    Park
}

public enum SimReply
{
    Accepted,
    Executed,
    Truncated,
    Error,
    Disconnected,
    Reset,
    StopConfirmed
}

public struct SimPacket
{
    /// <summary>
    /// Ties the packet to one open simulation; TryWrite refuses any other epoch.
    /// </summary>
    public readonly int Epoch;
    /// <summary>
    /// One-based position in the frozen plan; execution replies must match the queue head's number.
    /// </summary>
    public readonly int Number;
    public readonly SimAction Action;
    public readonly Point Target;

    public SimPacket(int epoch, int number, SimAction action, Point target)
    {
        Epoch = epoch;
        Number = number;
        Action = action;
        Target = target;
    }
}

public sealed class VirtualWire
{
    public const string Model = "Briledex.InMemory.1";
    public readonly int Capacity;
    /// <summary>
    /// Busy and Lost both block opening and writing, and make LinkMatches fail.
    /// </summary>
    public bool Busy;
    public bool Lost;
    /// <summary>
    /// Compared with the revision captured at Link, so any change faults an active transfer.
    /// </summary>
    public int ProfileVersion;
    /// <summary>
    /// Decides whether Stop waits in Stopping or goes straight to Stopped.
    /// </summary>
    public bool SupportsAbort;
    public int Epoch { get; private set; }
    public int StopRequests { get; private set; }
    public int Sent { get; private set; }
    /// <summary>
    /// High-water mark of Buffered, updated after each successful write.
    /// </summary>
    public int Maximum { get; private set; }
    public SimPacket Last { get; private set; }
    private readonly Queue<SimPacket> queued = new Queue<SimPacket>();
    public int Buffered { get { return queued.Count; } }
    public string Identity = Model;

    public VirtualWire(int capacity, int version)
    {
        Capacity = capacity;
        ProfileVersion = version;
    }

    /// <summary>
    /// Resets only explicitly simulated protocol state. The epoch strictly
    /// increases so packets and responses from an earlier fixture are inert
    /// even when callers later reuse compatible capacities and ordinals.
    /// </summary>
    public void ResetFixture()
    {
        Epoch++;
        queued.Clear();
        Lost = false;
        StopRequests = 0;
    }

    internal bool OpenSimulation()
    {
        // Opening requires an empty queue and a capacity from 1 to 32; success bumps Epoch so
        // packets and replies of the previous epoch no longer match.
        if (Busy || Lost || Identity != Model || Capacity <= 0 || Capacity > 32 ||
            ProfileVersion < 1 || Buffered > 0)
            return false;
        Epoch++;
        return true;
    }

    internal bool TryWrite(SimPacket packet)
    {
        // With capacity 4 and four packets queued, a fifth write returns false and Pump faults.
        if (Busy || Lost || Identity != Model || packet.Epoch != Epoch ||
            Buffered >= Capacity)
            return false;
        queued.Enqueue(packet);
        Last = packet;
        Sent++;
        Maximum = Math.Max(Maximum, Buffered);
        return true;
    }

    internal bool Executed(int number)
    {
        // Only the oldest queued packet can execute; a wrong number leaves the queue untouched and
        // returns false.
        if (Buffered == 0 || queued.Peek().Number != number) return false;
        queued.Dequeue();
        return true;
    }

    internal void RequestAbort()
    {
        if (SupportsAbort) StopRequests++;
    }

    internal void ConfirmAbort()
    {
        // Drops every queued packet, so Buffered is zero after a confirmed abort.
        queued.Clear();
    }
}

public sealed class SimTransfer
{
    private readonly VirtualWire wire;
    /// <summary>
    /// Milliseconds of simulated clock allowed without progress.
    /// </summary>
    private readonly int deadline;
    private Route route;
    /// <summary>
    /// Hash accepted at review; Current requires the route's hash to still equal it.
    /// </summary>
    private string reviewed;
    private object binding;
    /// <summary>
    /// Wire epoch captured at Link or reopen; replies on any other channel are ignored.
    /// </summary>
    private int epoch;
    private int revision;
    /// <summary>
    /// Sum of all Advance calls; lastProgress stores its value at start and at each counted reply.
    /// </summary>
    private long clock;
    private long lastProgress;
    /// <summary>
    /// Receive keeps Executed &lt;= Accepted &lt;= Issued &lt;= packet count.
    /// </summary>
    public int Accepted { get; private set; }
    public int Issued { get; private set; }
    public int Executed { get; private set; }
    public SimPhase Phase { get; private set; }
    public bool PositionTrusted { get; private set; }
    public bool OutcomeUnknown { get; private set; }
    public string Reason { get; private set; }
    private readonly object gate = new object();
    private readonly List<SimPacket> packets = new List<SimPacket>();

    public SimTransfer(VirtualWire simulator, int timeoutMs)
    {
        if (simulator == null || timeoutMs <= 0) throw new ArgumentException();
        wire = simulator;
        deadline = timeoutMs;
        Phase = SimPhase.Closed;
        Reason = "";
    }

    private bool Active
    {
        get
        {
            return Phase == SimPhase.Running || Phase == SimPhase.Paused ||
                   Phase == SimPhase.Stopping;
        }
    }

    private bool Fail(string text)
    {
        // Outcome is unknown when sent packets lack confirmed execution or remain queued; nothing
        // here clears the flag.
        if (Issued > Executed || wire.Buffered > 0) OutcomeUnknown = true;
        Reason = text;
        PositionTrusted = false;
        Phase = SimPhase.Fault;
        reviewed = null;
        // Dropping the plan, hash and packets means Start cannot run again until Link and Review.
        route = null;
        packets.Clear();
        return false;
    }

    public bool Link()
    {
        lock (gate)
        {
            // A running, paused or stopping transfer cannot relink; any other phase, Fault
            // included, can.
            if (Active) return false;
            if (!wire.OpenSimulation())
                return Fail("Не удалось открыть пустой канал имитатора с подтверждённой моделью.");
            Phase = SimPhase.NeedsReview;
            Reason = "";
            PositionTrusted = false;
            // These become the baseline that LinkMatches checks.
            epoch = wire.Epoch;
            revision = wire.ProfileVersion;
            route = null;
            reviewed = null;
            Issued = Accepted = Executed = 0;
            packets.Clear();
            return true;
        }
    }

    private bool LinkMatches()
    {
        return epoch == wire.Epoch && wire.Identity == VirtualWire.Model &&
               !wire.Busy && !wire.Lost && revision == wire.ProfileVersion;
    }

    private static object Binding(Route q)
    {
        // A null anywhere in the chain yields null, which makes Current fail.
        if (q == null || q.F == null || q.F.S == null || q.F.M == null) return null;
        Settings settings = q.F.S;
        Machine machine = q.F.M;
        // Anonymous types compare by value across all properties, so a fresh binding equals the
        // stored one only if none of these settings changed.
        return new
        {
            Page = new
            {
                W = settings.W,
                H = settings.H,
                Left = settings.Left,
                Right = settings.Right,
                Top = settings.Top,
                Bottom = settings.Bottom,
                Verso = settings.Verso,
                Pen = settings.Pen,
                Turn = settings.Turn,
                Scale = settings.Scale,
                OffsetX = settings.OffsetX,
                OffsetY = settings.OffsetY
            },
            Axes = new
            {
                W = machine.W,
                H = machine.H,
                FlipX = machine.FlipX,
                FlipY = machine.FlipY,
                Swap = machine.Swap,
                X = machine.X,
                Y = machine.Y,
                AnchorX = machine.AnchorX,
                AnchorY = machine.AnchorY,
                ToolX = machine.ToolX,
                ToolY = machine.ToolY,
                Unit = machine.Unit,
                K = machine.K
            },
            Limits = new
            {
                Margin = machine.Margin,
                Uncertainty = machine.Uncertainty,
                HomeX = machine.HomeX,
                HomeY = machine.HomeY,
                ParkX = machine.ParkX,
                ParkY = machine.ParkY,
                Clamp = machine.Clamp,
                BlockX = machine.BlockX,
                BlockY = machine.BlockY,
                BlockW = machine.BlockW,
                BlockH = machine.BlockH,
                Spine = machine.Spine,
                Book = machine.Book,
                Lift = machine.Lift,
                ClipHeight = machine.ClipHeight
            }
        };
    }

    private bool Current()
    {
        // Every precondition at once: same epoch and profile, valid route, unchanged binding,
        // active machine that the settings also reference, matching revision, and hash equal to
        // the reviewed one.
        return LinkMatches() && route != null && route.Valid &&
               binding != null && binding.Equals(Binding(route)) &&
               route.F.M.Active && route.F.M == route.F.S.Machine &&
               route.F.M.Revision == revision && route.Hash != null &&
               route.Hash == reviewed;
    }

    public bool Review(Route q, bool observedStart, bool sheetConfirmed)
    {
        lock (gate)
        {
            if (Active || Phase == SimPhase.Closed || Phase == SimPhase.Fault ||
                Phase == SimPhase.Stopped)
                return false;
            // Stored before checking, so Current compares the route against its own fresh
            // snapshot; a failed check then clears them through Fail.
            route = q;
            reviewed = q == null ? null : q.Hash;
            binding = Binding(q);
            // A null q fails at Current before Seal is reached; otherwise Seal must reproduce the
            // stored hash.
            if (!observedStart || !sheetConfirmed || !Current() ||
                wire.Buffered != 0 || reviewed != q.Seal())
                return Fail("Для старта нужен актуальный проверенный план, лист и исходное положение.");
            if (Phase == SimPhase.Done)
            {
                // Reopening bumps the epoch so replies from the finished run are ignored; it fails
                // if anything is still queued.
                if (!wire.OpenSimulation())
                    return Fail("Очередь имитатора не пуста.");
                epoch = wire.Epoch;
            }
            Phase = SimPhase.Ready;
            PositionTrusted = true;
            OutcomeUnknown = false;
            Reason = "";
            Issued = Accepted = Executed = 0;
            packets.Clear();
            return true;
        }
    }

    private bool Add(SimAction action, Point p)
    {
        Point machine = route.F.ToMotor(p, false);
        // The negated comparisons also reject NaN coordinates.
        if (!(machine.X >= 0d) || !(machine.Y >= 0d) || !(machine.X <= route.F.M.W) ||
            !(machine.Y <= route.F.M.H))
            return false;
        // A point more than 1e-7 from its snapped value is refused rather than rounded.
        if (Math.Abs(route.F.Snap(machine.X) - machine.X) > 1e-7 ||
            Math.Abs(route.F.Snap(machine.Y) - machine.Y) > 1e-7)
            return false;
        // Numbering is one-based, so the first packet is 1.
        packets.Add(new SimPacket(epoch, packets.Count + 1, action, machine));
        return true;
    }

    private bool Freeze()
    {
        packets.Clear();
        // Strokes of 3 and 2 points give Approach, Lower, Trace, Trace, Raise, then Transit,
        // Lower, Trace, Raise, then Park: 10 packets.
        foreach (Stroke stroke in route.Ink)
        {
            List<Point> points = stroke.P;
            // A stroke with fewer than two points, or any rejected point, aborts the freeze and
            // Start faults.
            if (points.Count < 2) return false;
            if (!Add(packets.Count == 0 ? SimAction.Approach : SimAction.Transit,
                points[0])) return false;
            if (!Add(SimAction.Lower, points[0])) return false;
            for (int index = 1; index < points.Count; index++)
                if (!Add(SimAction.Trace, points[index])) return false;
            if (!Add(SimAction.Raise, points[points.Count - 1])) return false;
        }
        return Add(SimAction.Park, route.Finish);
    }

    public bool Start()
    {
        lock (gate)
        {
            if (Phase != SimPhase.Ready) return false;
            // Current and Seal are checked both before and after freezing, so a plan altered while
            // packets are built never starts.
            if (!PositionTrusted || !Current() || reviewed != route.Seal() ||
                !Freeze() || !Current() || reviewed != route.Seal())
                return Fail("План изменён. Требуется повторная проверка.");
            Phase = SimPhase.Running;
            // The acknowledgement deadline counts from the start of the run.
            lastProgress = clock;
            return Pump();
        }
    }

    private bool Pump()
    {
        if (!Current()) return Fail("Сброшена привязка плана или потерян канал.");
        // With capacity 4, Issued 7 and Executed 3, nothing is written until another execution
        // arrives.
        while (Phase == SimPhase.Running && Issued < packets.Count &&
               Issued - Executed < wire.Capacity)
        {
            if (!wire.TryWrite(packets[Issued]))
                return Fail("Отказ имитатора. Повтора не будет.");
            Issued++;
        }
        return true;
    }

    public void Invalidate()
    {
        // Faults from any phase; the caller must Link and Review again.
        lock (gate) Fail("Порт, привязка или документ изменены.");
    }

    public void Advance(int elapsedMs)
    {
        if (elapsedMs < 0) throw new ArgumentOutOfRangeException();
        lock (gate)
        {
            // The clock advances even when inactive, but lastProgress is reset at start.
            clock += elapsedMs;
            if (!Active) return;
            if (!Current())
            {
                Fail("Состояние изменилось. Нужна проверка.");
                return;
            }
            // Times out only while commands are in flight or an abort is awaited; with deadline
            // 500 and lastProgress 1000, clock 1500 faults.
            if ((Issued > Executed || Phase == SimPhase.Stopping) &&
                clock - lastProgress >= deadline)
                Fail("Истёк срок подтверждения. Неопределённое движение не повторяется.");
        }
    }

    public void Receive(int channel, int number, SimReply reply)
    {
        lock (gate)
        {
            // Inactive phases and other channels drop replies silently.
            if (!Active || channel != epoch) return;
            if (!Current())
            {
                Fail("Потеря канала или изменение профиля.");
                return;
            }
            if (reply == SimReply.StopConfirmed && Phase == SimPhase.Stopping &&
                wire.SupportsAbort)
            {
                wire.ConfirmAbort();
                Phase = SimPhase.Stopped;
                PositionTrusted = false;
                OutcomeUnknown = false;
                Reason = "Имитатор подтвердил прерывание. Положение неизвестно.";
                return;
            }
            // Accepted must be the next issued number; Executed must be the next accepted one and
            // the queue head, which wire.Executed removes. Duplicates, gaps and all other replies
            // fault.
            bool accepted = reply == SimReply.Accepted && number == Accepted + 1 && number <= Issued;
            bool executed = reply == SimReply.Executed && number == Executed + 1 &&
                            number <= Accepted && wire.Executed(number);
            if (!accepted && !executed)
            {
                Fail("Обрыв, сброс, ошибка или неполный ответ имитатора.");
                return;
            }
            if (accepted) Accepted++;
            else Executed++;
            lastProgress = clock;
            // While stopping, replies still count and extend the deadline, but nothing new is
            // written and Done is not reached.
            if (Phase == SimPhase.Stopping) return;
            if (Executed == packets.Count)
            {
                Phase = SimPhase.Done;
                PositionTrusted = false;
            }
            else Pump();
        }
    }

    public void Pause()
    {
        // Only a running transfer pauses; calls in any other phase do nothing.
        lock (gate) if (Phase == SimPhase.Running) Phase = SimPhase.Paused;
    }

    public bool Resume(bool checkedState)
    {
        lock (gate)
        {
            // The caller's confirmation is required; without it Resume returns false and stays
            // paused.
            if (Phase != SimPhase.Paused || !checkedState) return false;
            if (!Current() || reviewed != route.Seal())
                return Fail("Повторная проверка не пройдена.");
            Phase = SimPhase.Running;
            // The timer restarts only with nothing in flight, so outstanding commands keep their
            // original deadline.
            if (Issued == Executed) lastProgress = clock;
            return Pump();
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            if (Phase != SimPhase.Running && Phase != SimPhase.Paused) return;
            PositionTrusted = false;
            // Unknown only while issued packets remain unexecuted.
            OutcomeUnknown = Issued > Executed;
            // Without abort support or a matching link, it goes straight to Stopped, and packets
            // already written stay queued on the wire.
            if (wire.SupportsAbort && LinkMatches())
            {
                Phase = SimPhase.Stopping;
                wire.RequestAbort();
                lastProgress = clock;
                Reason = "Передача прекращена. Ждём подтверждения прерывания.";
                return;
            }
            Phase = SimPhase.Stopped;
            Reason = "Передача прекращена. Команды могут оставаться в буфере.";
        }
    }
}
