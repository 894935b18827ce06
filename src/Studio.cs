/*
 * Joins the main window from Main.xaml to the program's jobs. At start it reads the notebook
 * profile and restores the draft, or opens the file named on the command line. Every change of the
 * text lays it out again in the background (Hand.Layout, or Svg.Parse for an image document),
 * lists the pages and builds the route of the shown page (Planner.Build) into a SheetView. Only
 * the newest layout and route are applied: an older run is cancelled and dropped silently.
 * Settings change only through a checked copy (Take), which is then saved as the profile. The
 * virtual bench stands in for the machine: a timer plays it, answering each packet in order.
 * Buttons show their handler's errors as a message box with the base message, as Tools does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.Windows.Shapes.Path;

public sealed class Studio
{
    readonly Window w;
    readonly TextBox editor;
    readonly Border line;
    readonly ProgressBar busy;
    readonly ListBox pageList, errors;
    readonly ScrollViewer viewport;
    readonly Path check;
    readonly TextBlock status, note;
    readonly Panel form, switches;
    readonly CheckBox trace;
    readonly Button play, benchStart, benchPause, benchResume, benchStop;
    readonly TextBlock benchState;
    readonly DispatcherTimer player = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
    readonly System.Diagnostics.Stopwatch played = new System.Diagnostics.Stopwatch();
    /// <summary>
    /// The simulated machine answers one packet every Tick milliseconds.
    /// </summary>
    const int Tick = 50;
    static readonly string[] Phases = { "Канал закрыт", "Нужна проверка", "Готов к пуску", "Идёт передача", "Пауза", "Остановка", "Остановлено", "Сбой", "Выполнено" };
    readonly VirtualWire wire;
    readonly SimTransfer transfer;
    readonly DispatcherTimer machine = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Tick) };
    readonly SheetView sheet = new SheetView();
    Document doc;
    List<InkPage> pages = new List<InkPage>();
    Route route;
    double zoom = 1;
    /// <summary>
    /// shown is the page selected before the current change; placing is set while a layout picks
    /// the page itself, so the caret stays where it is; quiet is set while the editor is filled.
    /// </summary>
    int shown = -1;
    bool placing, quiet;
    CancellationTokenSource layout, build, load;
    /// <summary>
    /// show puts doc.Options into the settings form; read parses the form into a copy.
    /// </summary>
    Action show = delegate { };
    Action<Settings> read = delegate { };
    readonly CancellationTokenSource closing = new CancellationTokenSource();

    public Studio(Window window, string[] args)
    {
        w = window;
        editor = (TextBox)w.FindName("editor"); line = (Border)w.FindName("line"); busy = (ProgressBar)w.FindName("busy");
        pageList = (ListBox)w.FindName("pages"); errors = (ListBox)w.FindName("errors"); viewport = (ScrollViewer)w.FindName("viewport");
        check = (Path)w.FindName("check"); status = (TextBlock)w.FindName("status"); note = (TextBlock)w.FindName("note");
        form = (Panel)w.FindName("form"); switches = (Panel)w.FindName("switches"); trace = (CheckBox)w.FindName("trace");
        viewport.Content = sheet;

        Settings profile = new Settings();
        if (File.Exists(Files.Notebook)) { profile = Files.Json().Deserialize<Settings>(Files.Read(Files.Notebook)); Files.Validate(profile); }
        string file = args.FirstOrDefault(a => !a.StartsWith("/"));
        if (file == null && File.Exists(Files.Draft))
            try { doc = Files.Load(Files.Draft, profile, false, closing.Token); } catch (Exception) { doc = null; }
        if (doc == null) doc = new Document { Options = profile };

        Motion.Quiet = args.Contains("/test") || args.Contains("/probe");
        Motion.Buttons(w); Motion.Watch(w, busy);
        // Under /test and /probe the window closes once it has rendered, so the exit code reports
        // the start.
        if (Motion.Quiet) w.ContentRendered += delegate { w.Close(); };
        w.Closed += delegate { closing.Cancel(); Draft(); };

        editor.GotFocus += delegate { Motion.Focus(line, true); };
        editor.LostFocus += delegate { Motion.Focus(line, false); };
        editor.TextChanged += delegate { if (quiet) return; Changed(); doc.Text = editor.Text; Relayout(); };
        pageList.SelectionChanged += delegate { Pick(); };
        errors.SelectionChanged += delegate
        {
            Issue issue = errors.SelectedItem as Issue;
            sheet.Highlight = issue == null ? -1 : issue.Line;
            // The highlight lies on the cached backdrop, which SizeTo drops.
            Resize();
        };
        viewport.SizeChanged += delegate { Resize(); };

        // The labels are the names that Files.Validate uses in its messages.
        Field("Отступ слева", s => s.Left, (s, v) => s.Left = v); Field("Отступ справа", s => s.Right, (s, v) => s.Right = v);
        Field("Отступ сверху", s => s.Top, (s, v) => s.Top = v); Field("Отступ снизу", s => s.Bottom, (s, v) => s.Bottom = v);
        Field("Отступ абзаца", s => s.Indent, (s, v) => s.Indent = v); Field("Первая строка", s => s.First, (s, v) => s.First = v);
        Field("Интервал", s => s.Step, (s, v) => s.Step = v); Field("Буквы", s => s.Size, (s, v) => s.Size = v);
        Field("След пера", s => s.Pen, (s, v) => s.Pen = v); Field("Наклон", s => s.Slant, (s, v) => s.Slant = v);
        Field("Промежуток", s => s.Tracking, (s, v) => s.Tracking = v); Field("Масштаб", s => s.Scale, (s, v) => s.Scale = v);
        Field("Сдвиг X", s => s.OffsetX, (s, v) => s.OffsetX = v); Field("Сдвиг Y", s => s.OffsetY, (s, v) => s.OffsetY = v);
        Field("Вариант почерка", s => s.Seed, (s, v) => { Files.Range(v, int.MinValue, int.MaxValue, "Вариант почерка"); s.Seed = (int)v; });
        Switch("Соединять буквы", s => s.Connect, (s, v) => s.Connect = v); Switch("Варианты букв", s => s.Variants, (s, v) => s.Variants = v);
        Switch("Короткий путь", s => s.Optimize, (s, v) => s.Optimize = v); Switch("Оборот листа", s => s.Verso, (s, v) => s.Verso = v);
        Switch("Линейка", s => s.GridLines, (s, v) => s.GridLines = v);
        On("apply", delegate { Settings copy = Files.Clone(doc.Options); read(copy); Files.Validate(copy); Take(copy, true); });

        On("open", delegate
        {
            OpenFileDialog f = new OpenFileDialog { Filter = "Документы|*.ros;*.txt;*.docx;*.pdf;*.svg;*.jpg;*.jpeg;*.png;*.bmp" };
            if (f.ShowDialog(w) == true) Open(f.FileName);
        });
        On("save", delegate
        {
            SaveFileDialog f = new SaveFileDialog { Filter = "Проект|*.ros", FileName = System.IO.Path.ChangeExtension(doc.Name, ".ros") };
            if (f.ShowDialog(w) != true) return;
            Files.Atomic(f.FileName, Files.Json().Serialize(doc)); Done("Проект сохранён");
        });
        On("export", delegate
        {
            // Export refuses a route that is invalid or changed since it was built.
            if (route == null) throw new InvalidOperationException("Проверьте маршрут заново.");
            string svg = Files.Export(route);
            SaveFileDialog f = new SaveFileDialog { Filter = "Рисунок|*.svg", FileName = System.IO.Path.ChangeExtension(doc.Name, ".svg") };
            if (f.ShowDialog(w) != true) return;
            Files.Atomic(f.FileName, svg); Done("SVG сохранён");
        });
        On("fit", delegate { Fit(true); });
        On("shift", delegate { Fit(false); });
        On("zoomIn", delegate { Zoom(1.25); });
        On("zoomOut", delegate { Zoom(1 / 1.25); });
        On("turn", delegate
        {
            Settings copy = Files.Clone(doc.Options); copy.Turn = (copy.Turn + 1) % 4;
            double before = sheet.Width;
            // The turned sheet starts a quarter turn back at its old width and eases into place.
            Take(copy, false, delegate { Motion.TurnSheet(sheet, viewport, -90, before / sheet.Height); });
        });
        View("grid", v => sheet.GridVisible = v); View("margins", v => sheet.Margins = v); View("position", v => sheet.Position = v);
        View("envelope", v => sheet.Envelope = v); View("marks", v => sheet.Marks = v); View("jumps", v => sheet.Jumps = v);
        play = On("play", delegate
        {
            if (player.IsEnabled) { Halt(); return; }
            if (route == null || route.Ink.Count == 0) return;
            played.Restart(); player.Start(); Caption("Остановить");
        });
        player.Tick += delegate
        {
            // About 40 mm of route a second, from 3 to 40 seconds for the page.
            sheet.Progress = Math.Min(1, played.Elapsed.TotalSeconds / Math.Max(3, Math.Min(40, route.Total / 40)));
            sheet.InvalidateVisual();
            if (sheet.Progress >= 1) Halt();
        };

        On("place", delegate
        {
            Settings copy = Files.Clone(doc.Options);
            if (!Tools.Place(w, copy)) return;
            wire.ProfileVersion = copy.Machine.Revision;
            Take(copy, true);
        });
        On("hand", delegate { Settings copy = Files.Clone(doc.Options); if (Tools.HandEdit(w, copy)) Take(copy, true); });
        On("report", delegate { Tools.Report(w, "Отчёт о странице", Report()); });
        On("device", delegate { Tools.Device(w, false).ShowDialog(); });

        wire = new VirtualWire(8, doc.Options.Machine.Revision) { SupportsAbort = true };
        transfer = new SimTransfer(wire, 5000);
        benchState = (TextBlock)w.FindName("benchState");
        benchStart = On("benchStart", delegate
        {
            // Each run starts on a fresh simulated fixture, so packets that a fault left queued do
            // not block the link.
            wire.ProfileVersion = doc.Options.Machine.Revision; wire.ResetFixture();
            bool ok = transfer.Link();
            if (ok) ok = transfer.Review(route, Ask("Перо стоит в исходной точке стенда?"), Ask("Лист лежит и привязан, как на схеме?")) && transfer.Start();
            Bench();
            if (!ok) throw new InvalidOperationException(transfer.Reason);
            machine.Start();
        });
        benchPause = On("benchPause", delegate { transfer.Pause(); Bench(); });
        benchResume = On("benchResume", delegate { transfer.Resume(Ask("Лист и перо на месте? Продолжить передачу?")); Bench(); });
        benchStop = On("benchStop", delegate { transfer.Stop(); Bench(); });
        machine.Tick += delegate
        {
            transfer.Advance(Tick);
            if (transfer.Phase == SimPhase.Stopping) transfer.Receive(wire.Epoch, 0, SimReply.StopConfirmed);
            else if (transfer.Accepted < transfer.Issued) transfer.Receive(wire.Epoch, transfer.Accepted + 1, SimReply.Accepted);
            else if (transfer.Executed < transfer.Accepted) transfer.Receive(wire.Epoch, transfer.Executed + 1, SimReply.Executed);
            Bench();
        };

        Show();
        Relayout();
        if (file != null) Open(file);
    }

    bool Ask(string question) { return MessageBox.Show(w, question, "Росчерк", MessageBoxButton.YesNo) == MessageBoxResult.Yes; }

    bool Active() { return transfer.Phase == SimPhase.Running || transfer.Phase == SimPhase.Paused || transfer.Phase == SimPhase.Stopping; }

    /// <summary>
    /// Any change of the document, page or settings voids a running transfer.
    /// </summary>
    void Changed() { if (Active()) { transfer.Invalidate(); Bench(); } }

    /// <summary>
    /// Shows the transfer's state; the machine's timer runs only while the transfer is active.
    /// </summary>
    void Bench()
    {
        bool active = Active();
        if (!active) machine.Stop();
        benchState.Text = Phases[(int)transfer.Phase] + " · выполнено " + transfer.Executed + " из " + transfer.Issued + (transfer.Reason == "" ? "" : " · " + transfer.Reason);
        benchStart.IsEnabled = !active; benchPause.IsEnabled = transfer.Phase == SimPhase.Running;
        benchResume.IsEnabled = transfer.Phase == SimPhase.Paused; benchStop.IsEnabled = benchPause.IsEnabled || benchResume.IsEnabled;
    }

    void View(string name, Action<bool> set)
    {
        CheckBox box = (CheckBox)w.FindName(name);
        set(box.IsChecked == true);
        // The backdrop is cached until SizeTo.
        box.Click += delegate { set(box.IsChecked == true); Resize(); };
    }

    void Zoom(double by)
    {
        double old = zoom;
        zoom = Math.Max(.25, Math.Min(8, zoom * by));
        Resize(); Motion.ScaleSheet(sheet, old / zoom);
    }

    void Caption(string text) { play.Content = text; Motion.Caption(play); }

    void Halt() { player.Stop(); sheet.Progress = 0; sheet.InvalidateVisual(); Caption("Воспроизвести"); }

    string Report()
    {
        InkPage page = Shown();
        if (route == null) throw new InvalidOperationException("Проверьте маршрут заново.");
        Func<double, string> mm = v => v.ToString("0.##") + " мм";
        List<string> t = new List<string>
        {
            "Страница " + (doc.Page + 1) + " из " + pages.Count + "   ·   строк " + page.Rows + "   ·   элементов " + page.Elements,
            "Штрихов " + route.Ink.Count + " (до объединения " + route.Initial + ", стыков " + route.Pairs + ")",
            "Письмо " + mm(route.Draw) + "   ·   переезды " + mm(route.Travel) + " (без оптимизации " + mm(route.RawTravel) + ")",
            "Подход " + mm(route.Approach) + "   ·   парковка " + mm(route.Park) + "   ·   всего " + mm(route.Total),
            "Точная длина рисунка " + mm(page.ExactLength) + "   ·   под последней строкой " + mm(page.Remaining),
            "Команды SVG: " + (page.Commands.Count == 0 ? "—" : string.Join(", ", page.Commands.Select(c => c.Key + " " + c.Value))),
            ""
        };
        t.AddRange(page.Warnings);
        t.Add(route.Valid ? "Маршрут проверен." : "Ошибки маршрута:");
        t.AddRange(route.Errors.Select(e => e.ToString()));
        if (route.FirstFault != null) t.Add("Первое нарушение: " + route.FirstFault);
        return string.Join(Environment.NewLine, t);
    }

    /// <summary>
    /// Adds a labelled box of the settings form; a comma is a decimal sign, as in Tools.Place.
    /// </summary>
    void Field(string label, Func<Settings, double> get, Action<Settings, double> set)
    {
        StackPanel box = new StackPanel { Margin = new Thickness(0, 2, 8, 3) };
        TextBox field = new TextBox();
        box.Children.Add(new TextBlock { Text = label, FontSize = 12 }); box.Children.Add(field); form.Children.Add(box);
        show += delegate { field.Text = get(doc.Options).ToString("0.#####"); };
        read += delegate(Settings s)
        {
            double v;
            if (!double.TryParse(field.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw new IOException("Введите число в каждое поле.");
            set(s, v);
        };
    }

    void Switch(string label, Func<Settings, bool> get, Action<Settings, bool> set)
    {
        CheckBox box = new CheckBox { Content = label, Margin = new Thickness(0, 2, 12, 2) };
        switches.Children.Add(box);
        show += delegate { box.IsChecked = get(doc.Options); };
        read += delegate(Settings s) { set(s, box.IsChecked == true); };
    }

    void Say(Exception ex) { MessageBox.Show(w, ex.GetBaseException().Message, "Росчерк"); }

    /// <summary>
    /// Joins a button to fn and shows fn's error over the window, so an input check can stop a
    /// handler by throwing.
    /// </summary>
    Button On(string name, Action fn)
    {
        Button b = (Button)w.FindName(name);
        b.Click += delegate { try { fn(); } catch (Exception ex) { Say(ex); } };
        return b;
    }

    /// <summary>
    /// Cancels the previous run held in slot and returns the token of a new one.
    /// </summary>
    CancellationToken Renew(ref CancellationTokenSource slot)
    {
        if (slot != null) slot.Cancel();
        slot = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        return slot.Token;
    }

    void Done(string text)
    {
        check.Visibility = Visibility.Visible; status.Text = text;
        Motion.Confirm(check, status);
    }

    InkPage Shown()
    {
        if (doc.Page < 0 || doc.Page >= pages.Count) throw new InvalidOperationException("Страница ещё не готова.");
        return pages[doc.Page];
    }

    /// <summary>
    /// Takes checked settings, saves them as the profile and lays out again, or only rebuilds the
    /// route when the change cannot move the letters.
    /// </summary>
    void Take(Settings s, bool again, Action then = null)
    {
        Changed();
        doc.Options = s; Title();
        if (again) Relayout(); else Rebuild(then);
        Files.Atomic(Files.Notebook, Files.Json().Serialize(s));
    }

    /// <summary>
    /// Fit scales the shown page into the field; without scale it only moves the drawing there.
    /// </summary>
    void Fit(bool scale)
    {
        Settings copy = Files.Clone(doc.Options);
        Planner.Fit(Shown(), copy, scale);
        Take(copy, false);
    }

    /// <summary>
    /// Loads a file off the UI thread; the loaded document replaces the current one.
    /// </summary>
    async void Open(string path)
    {
        CancellationToken token = Renew(ref load);
        Settings options = doc.Options; bool drawing = trace.IsChecked == true;
        Busy(true);
        try
        {
            Document d = await Task.Run(() => Files.Load(path, options, drawing, token));
            if (token.IsCancellationRequested) return;
            Changed(); doc = d; Hand.ClearCache(); Show(); Relayout();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!token.IsCancellationRequested) { Busy(false); Say(ex); } }
    }

    void Busy(bool on)
    {
        busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Motion.Loading(busy);
    }

    /// <summary>
    /// Puts the document into the editor, and its names and settings into the title and the form.
    /// </summary>
    void Show()
    {
        quiet = true; editor.Text = doc.Text; quiet = false;
        editor.IsReadOnly = doc.IsImage();
        Title();
    }

    void Title()
    {
        w.Title = doc.Name + "  ·  " + doc.Options.Profile + "  ·  Росчерк";
        show();
    }

    void Resize() { sheet.SizeTo(viewport.ActualWidth, viewport.ActualHeight, zoom); }

    void Draft()
    {
        try { Files.Atomic(Files.Draft, Files.Json().Serialize(doc)); }
        catch (Exception ex) { status.Text = "Черновик не сохранён. " + ex.GetBaseException().Message; }
    }

    /// <summary>
    /// Lays the document out again off the UI thread and shows the page that holds the caret.
    /// </summary>
    async void Relayout()
    {
        CancellationToken token = Renew(ref layout);
        Document d = doc; string text = d.Text; Settings options = d.Options;
        Busy(true);
        try
        {
            List<InkPage> result = d.IsImage()
                ? await Task.Run(() => d.Images.Select(image => Svg.Parse(image, token)).ToList())
                : await Task.Run(() => Hand.Layout(text, options, token));
            if (token.IsCancellationRequested) return;
            pages = result; shown = -1;
            int caret = editor.CaretIndex;
            int index = d.IsImage() ? Math.Min(Math.Max(0, d.Page), pages.Count - 1) : pages.FindIndex(p => caret >= p.Start && caret < p.End);
            if (index < 0) index = pages.Count - 1;
            // Clearing the selection first makes the new one a change even when the index stays.
            placing = true; pageList.SelectedIndex = -1;
            pageList.ItemsSource = pages.Select((p, i) => "Страница " + (i + 1)).ToList();
            pageList.SelectedIndex = index;
            placing = false;
            Draft();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!token.IsCancellationRequested) status.Text = ex.GetBaseException().Message; }
        finally { if (!token.IsCancellationRequested) Busy(false); }
    }

    /// <summary>
    /// A page chosen in the list becomes doc.Page and its route is built; a page chosen by the user
    /// also moves the caret to the page's start.
    /// </summary>
    void Pick()
    {
        int after = pageList.SelectedIndex;
        if (after < 0 || after >= pages.Count) return;
        Motion.PageIndicator(pageList, shown, after);
        if (!placing) Changed();
        shown = after; doc.Page = after;
        if (!placing && !doc.IsImage()) editor.CaretIndex = Math.Min(editor.Text.Length, pages[after].Start);
        Rebuild();
    }

    /// <summary>
    /// Builds the route of the shown page off the UI thread, then draws it, lists its errors and
    /// runs then, if given.
    /// </summary>
    async void Rebuild(Action then = null)
    {
        if (doc.Page < 0 || doc.Page >= pages.Count) return;
        CancellationToken token = Renew(ref build);
        InkPage page = pages[doc.Page]; Settings options = doc.Options;
        if (player.IsEnabled) Halt();
        try
        {
            Route q = await Task.Run(() => Planner.Build(page, options, token));
            if (token.IsCancellationRequested) return;
            route = q;
            sheet.Set(q); Resize();
            if (then != null) then();
            errors.ItemsSource = q.Errors;
            List<string> notes = new List<string>(page.Warnings);
            if (!doc.IsImage()) notes.Add("Под последней строкой " + page.Remaining.ToString("0.#") + " мм");
            if (!string.IsNullOrEmpty(doc.Note)) notes.Add(doc.Note);
            note.Text = string.Join("  ·  ", notes);
            if (q.Valid) Done("Маршрут проверен · " + q.Total.ToString("0") + " мм пути");
            else
            {
                check.Visibility = Visibility.Collapsed;
                status.Text = q.Ink.Count == 0 ? "На странице нет штрихов." : "Маршрут не проходит проверку: " + string.Join("; ", q.Errors.Select(e => e.Message));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (token.IsCancellationRequested) return;
            route = null; sheet.Set(null); errors.ItemsSource = null; check.Visibility = Visibility.Collapsed;
            status.Text = ex.GetBaseException().Message;
        }
    }
}
