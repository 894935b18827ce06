/*
 * Builds the application's modal dialogs entirely in code: a read-only report viewer, an offline
 * device diagnostic window, the notebook placement and virtual bench form, and a handwriting glyph
 * editor. Every dialog is made with Modal and Body, and every button with Act, which catches any
 * exception from its handler and shows the base message, so input checks work by throwing. Place
 * and HandEdit change the passed Settings directly and return true only when the user confirms
 * with the main button. Device builds its window and returns it without showing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Side = System.Windows.Controls.Dock;

public static class Tools {
/// <summary>
/// Parses a colour string such as "#162C3C" through BrushConverter; a malformed string throws.
/// </summary>
static Brush Paint(string c) { return (Brush)new BrushConverter().ConvertFromString(c); }
/// <summary>
/// Creates the common dialog window; the size asked for is only a preferred size.
/// </summary>
static Window Modal(Window owner, string title, double w, double h) {
 // Width and height are capped to the work area minus 10 and 12 pixels, so 820 on a 800-wide work
 // area gives 790, while MinWidth 480 and MinHeight 368 still apply.
 Window d = new Window { Title = title + "  ·  Росчерк", FontFamily = new FontFamily("Segoe UI"), FontSize = 14, Foreground = Paint("#162C3C"), Width = Math.Min(w, SystemParameters.WorkArea.Width - 10), Height = Math.Min(h, SystemParameters.WorkArea.Height - 12), WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, Background = Brushes.White, UseLayoutRounding = true, MinWidth = 480, MinHeight = 368 };
 // Merging the owner's resources gives the dialog the same implicit styles as its owner; with no
 // owner it centres on the screen instead.
 if (owner != null) { d.Owner = owner; d.Resources.MergedDictionaries.Add(owner.Resources); }
 d.Loaded += delegate { Motion.Modal(d); };
 // Escape closes the dialog without setting DialogResult, so ShowDialog returns false and counts
 // as a cancel.
 d.PreviewKeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == Key.Escape) d.Close(); };
 return d; }
/// <summary>
/// Sizes of 16 and above are treated as headings and drawn semi-bold; smaller text stays normal
/// weight.
/// </summary>
static TextBlock Text(string text, double size = 14) { return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size, FontWeight = size >= 16 ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 4, 0, 6) }; }
/// <summary>
/// Adds a button to host; important buttons get the teal fill. Exceptions from fn are caught here
/// and shown over the button's window, so a handler can stop halfway simply by throwing.
/// </summary>
static Button Act(Panel host, string title, Action fn, bool important = false) { Button b = new Button { Content = title, MinHeight = 31, Margin = new Thickness(0, 4, 6, 3), Padding = new Thickness(10, 4, 10, 4) }; if (important) { b.Background = Paint("#00776B"); b.Foreground = Brushes.White; } b.Click += delegate { try { fn(); } catch (Exception ex) { MessageBox.Show(Window.GetWindow(b), ex.GetBaseException().Message, "Росчерк"); } }; host.Children.Add(b); return b; }
/// <summary>
/// Sets the dock side before adding; in a DockPanel the last child added fills whatever space is
/// left.
/// </summary>
static void Dock(DockPanel panel, UIElement child, Dock where = Side.Top) { DockPanel.SetDock(child, where); panel.Children.Add(child); }
/// <summary>
/// Replaces the window content with a padded DockPanel whose first child is the title at size 20,
/// so everything else docks below it.
/// </summary>
static DockPanel Body(Window d, string title) { DockPanel p = new DockPanel { Margin = new Thickness(20, 14, 16, 16) }; d.Content = p; Dock(p, Text(title, 20), Side.Top); return p; }
/// <summary>
/// Read-only, wrapping, borderless text box used for long report text; it scrolls vertically when
/// the text overflows.
/// </summary>
static TextBox Area(string text) { return new TextBox { IsReadOnly = true, Text = text, Background = Paint("#F4F8FA"), TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(13), BorderThickness = new Thickness(0), Margin = new Thickness(0, 8, 4, 6) }; }
public static void Report(Window owner, string title, string text) {
 // The button row is docked to the bottom before the text area is added, so the text area is the
 // last child and fills the rest of the window.
 Window d = Modal(owner, title, 616, 570); DockPanel p = Body(d, title); WrapPanel f = new WrapPanel(); Dock(p, f, Side.Bottom); Act(f, "Закрыть", d.Close, true); p.Children.Add(Area(text)); d.ShowDialog(); }
/// <summary>
/// When run is true the scan starts as soon as the window loads; the caller must show the returned
/// window itself.
/// </summary>
public static Window Device(Window owner, bool run) {
 Window d = Modal(owner, "Диагностика Хорус Neo", 790, 650); DockPanel body = Body(d, "Хорус Neo   ·   автономный режим"); Dock(body, Text("Передача отключена. Нужны подтверждённые протокол, ноль, оси, пределы хода и процедура остановки. Здесь можно прочитать список устройств Windows и профиль штатного ПО без открытия COM.", 14), Side.Top); WrapPanel buttons = new WrapPanel(); Dock(body, buttons, Side.Top); TextBox txt = Area("Сбор отчёта не требует перемещения каретки или запуска штатной программы."); body.Children.Add(txt);
 // json holds the last successfully collected report and is null whenever there is nothing to
 // save. save and scan are declared first because the lambdas below refer to them before they are
 // assigned.
 string json = null; Button save = null; Action<string> scan = null;
 scan = async delegate(string path) {
  // All buttons are disabled while a scan runs, so a second scan or a save cannot start in the
  // middle of one.
  buttons.IsEnabled = false; txt.Text = "Читаю сведения Windows и настройки программы…"; json = null;
  // Collection runs on a worker thread so the window keeps responding; path is null for the
  // default scan or a folder picked by the user.
  Task<string> work = Task.Run(() => Diagnostics.Collect(path));
  try {
   // Waits for whichever ends first, the work or a 16-second delay. On timeout only the wait
   // stops; the worker task is not cancelled and its result is never used.
   Task done = await Task.WhenAny(work, Task.Delay(16000));
   if (done != work) throw new IOException("Windows не ответила за 16 секунд. Можно закрыть окно и повторить позже.");
   // The task has already finished here, so this await returns at once, or rethrows an exception
   // from Collect into the catch below.
   json = await work;
   txt.Text = Diagnostics.Describe(json);
  } catch (Exception ex) { txt.Text = "Диагностика недоступна. " + ex.GetBaseException().Message; }
  finally { buttons.IsEnabled = true; save.IsEnabled = json != null; }
 };
 Act(buttons, "Собрать диагностику", delegate { scan(null); }, true);
 Act(buttons, "Папка ПО…", delegate {
  using (WinForms.FolderBrowserDialog f = new WinForms.FolderBrowserDialog { Description = "Выберите каталог штатной программы", ShowNewFolderButton = false })
   if (f.ShowDialog() == WinForms.DialogResult.OK) scan(f.SelectedPath);
 }, false);
 Act(buttons, "Импорт JSON", delegate {
  OpenFileDialog open = new OpenFileDialog { Filter = "Диагностика|*.json" };
  if (open.ShowDialog(d) != true) return;
  // Passes a 131072 limit to Files.Read for the imported file.
  string v = Files.Read(open.FileName, 131072);
  // An imported report is only displayed. json is cleared and saving is turned off, so only a
  // report collected in this session can be written.
  txt.Text = "Импортированный отчёт. Текущее подключение не проверялось.\r\n\r\n" + Diagnostics.Describe(v); json = null; save.IsEnabled = false;
 }, false);
 save = Act(buttons, "Сохранить JSON и TXT", delegate {
  // The default name carries the local time, for example Neo_20240131_142500.json.
  SaveFileDialog s = new SaveFileDialog { FileName = "Neo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json", Filter = "Диагностика|*.json" };
  // The text report goes next to the JSON file with the same name and a .txt extension.
  if (s.ShowDialog(d) != true) return; string t = System.IO.Path.ChangeExtension(s.FileName, ".txt");
  // Only the companion .txt file gets an explicit overwrite question here; answering No cancels
  // both writes.
  if (File.Exists(t) && MessageBox.Show(d, "Заменить существующий текстовый отчёт?", "Росчерк", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
  // The JSON is written first, then its readable description made from the same json string, so
  // the two files describe the same scan.
  Files.Atomic(s.FileName, json); Files.Atomic(t, Diagnostics.Describe(json)); txt.Text = "Отчёты сохранены рядом.\n\n" + Diagnostics.Describe(json);
 }, false); save.IsEnabled = false;
 // The button starts disabled and is enabled only by a scan that succeeded.
 if (run) d.Loaded += delegate { scan(null); };
 return d; }
public static bool Place(Window owner, Settings s) {
 // m is a reference to s.Machine, so every change through m goes straight into the Settings being
 // edited.
 Window d = Modal(owner, "Привязка тетради", 820, 735); Machine m = s.Machine; DockPanel p = Body(d, "Куда положить тетрадь"); WrapPanel b = new WrapPanel(); Dock(p, b, Side.Bottom); StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) }; p.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
 panel.Children.Add(Text("1   Измерьте лист и десять клеток", 16));
 panel.Children.Add(Text("Измерьте от первой до одиннадцатой линии. Разделите длину на 10 и введите шаг сетки в миллиметрах. Если разворот не помещается, работайте по одной странице.", 14));
 // Maps each numeric box to the setter that writes its parsed value back; read walks these pairs
 // in the order they were added.
 Dictionary<TextBox, Action<double>> fields = new Dictionary<TextBox, Action<double>>();
 // Adds a UniformGrid with n columns to the form and returns it as the host for the next fields.
 Func<int, Panel> stack = delegate(int n) { UniformGrid grid = new UniformGrid { Columns = n }; panel.Children.Add(grid); return grid; };
 Action<Panel, string, double, Action<double>> add = delegate(Panel host, string label, double value, Action<double> setter) {
  // Each box starts with its value in up to five decimals, for example 5.25 shows as "5.25" and 10
  // as "10".
  StackPanel box = new StackPanel { Margin = new Thickness(0, 2, 9, 3) }; box.Children.Add(Text(label, 12)); TextBox field = new TextBox { Text = value.ToString("0.#####") }; fields.Add(field, setter); box.Children.Add(field); host.Children.Add(box);
 };
 // The first three fields are sheet width, sheet height and grid step; the anchor lookup below
 // depends on this count.
 Panel sheet = stack(3); add(sheet, "Ширина листа", s.W, delegate(double v) { s.W = v; }); add(sheet, "Высота листа", s.H, delegate(double v) { s.H = v; }); add(sheet, "Шаг сетки", s.Grid, delegate(double v) { s.Grid = v; });
 panel.Children.Add(Text("2   Выберите опорные точки", 16));
 panel.Children.Add(Text("Вид сверху. Отсчёт на листе идёт от левого верхнего угла до поворота. Клик по листу задаёт опорную точку. Её положение на стенде задайте по X и Y. После перестановки листа повторите привязку.", 14));
 Canvas fig = new Canvas { Width = 336, Height = 208, Background = Paint("#ECF3F6"), ClipToBounds = true }; DockPanel sheetBox = new DockPanel(); sheetBox.Children.Add(fig); panel.Children.Add(sheetBox);
 TextBlock note = new TextBlock { Margin = new Thickness(18, 18, 8, 0), TextWrapping = TextWrapping.Wrap, FontSize = 14 }; sheetBox.Children.Add(note);
 Panel anchor = stack(4); add(anchor, "Лист X", m.AnchorX, delegate(double v) { m.AnchorX = v; }); add(anchor, "Лист Y", m.AnchorY, delegate(double v) { m.AnchorY = v; });
 // Picks the sheet anchor boxes by position among the fields added so far (three sheet fields,
 // then these two), so a click on the diagram can update them.
 TextBox ax = fields.Keys.ElementAt(3); TextBox ay = fields.Keys.ElementAt(4);
 add(anchor, "Стенд X", m.X, delegate(double v) { m.X = v; }); add(anchor, "Стенд Y", m.Y, delegate(double v) { m.Y = v; });
 // Scale and offsets of the last drawn diagram, shared by render and the click handler that
 // converts canvas pixels back to sheet millimetres.
 double k = 1, dx = 0, dy = 0;
 Action render = delegate {
  // Fits the paper into 284 by 181 pixels and centres it on the 336 by 208 canvas. For a 165 by
  // 205 paper, k = min(1.72, 0.883) = 0.883, dx = (336 - 145.7) / 2 ≈ 95.2 and dy = (208 - 181) /
  // 2 = 13.5.
  Frame f = new Frame(s); k = Math.Min(284 / f.Paper.Width, 181 / f.Paper.Height); dx = (336 - k * f.Paper.Width) * 0.5; dy = (208 - k * f.Paper.Height) * 0.5; fig.Children.Clear();
  Action<FrameworkElement, double, double> put = delegate(FrameworkElement item, double x, double y) { Canvas.SetLeft(item, x); Canvas.SetTop(item, y); fig.Children.Add(item); };
  Rectangle paper = new Rectangle { Width = f.Paper.Width * k, Height = f.Paper.Height * k, Stroke = Brushes.SlateGray, Fill = Brushes.White }; put(paper, dx, dy);
  Rectangle safe = new Rectangle { Width = f.Safe.Width * k, Height = f.Safe.Height * k, Stroke = Brushes.SkyBlue }; put(safe, dx + f.Safe.X * k, dy + f.Safe.Y * k);
  Action<Point, Brush> dot = delegate(Point pt, Brush brush) { put(new Ellipse { Width = 9, Height = 9, Fill = brush }, dx + pt.X * k - 4.5, dy + pt.Y * k - 4.5); };
  // Draws the pivot in orange and, in teal, the start of the first line, built from the target's
  // left edge plus Indent and from Top plus First, then passed through Rotate.
  dot(f.Pivot, Brushes.DarkOrange); dot(f.Rotate(new Point(f.Target.Left + s.Indent, s.Top + s.First)), Brushes.Teal);
  // The bench start point is brought back into sheet coordinates with Inverse so it can be drawn
  // on the same diagram.
  Point home = f.Inverse(new Point(m.HomeX, m.HomeY)); dot(home, Brushes.RoyalBlue);
  // Adds "(за листом)" when the start point falls outside the paper; the rotation is shown as Turn
  // times 90 degrees.
  note.Text = "Оранжевая точка — привязка\nЗелёная — начало первой строки\nСиняя — исходное перо" + (f.Paper.Contains(home) ? "" : " (за листом)") + "\n\nПоворот " + s.Turn * 90 + "°\nТолько виртуальная проверка. Ноль Neo неизвестен.";
 };
 fig.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e) {
  // Turns the click back into sheet millimetres with the same k, dx and dy; clicks outside the
  // paper are ignored.
  Point at = e.GetPosition(fig); double sheetX = (at.X - dx) / k, sheetY = (at.Y - dy) / k; if (!new Frame(s).Paper.Contains(new Point(sheetX, sheetY))) return;
  // Undoes the quarter turns so the anchor is stored in unrotated sheet coordinates. With Turn 2,
  // W 165 and H 205, a click at (10, 20) becomes (155, 185); a Turn outside 1 to 3 is used as is.
  Point workpiece = s.Turn == 1 ? new Point(sheetY, s.H - sheetX) : s.Turn == 2 ? new Point(s.W - sheetX, s.H - sheetY) : s.Turn == 3 ? new Point(s.W - sheetY, sheetX) : new Point(sheetX, sheetY);
  // Writes the rounded anchor into both the settings and its two boxes, then redraws at once.
  ax.Text = (m.AnchorX = Math.Round(workpiece.X, 1)).ToString(); ay.Text = (m.AnchorY = Math.Round(workpiece.Y, 1)).ToString(); render();
 };
 panel.Children.Add(Text("3   Проверьте зажимы и ход на виртуальном стенде", 16));
 panel.Children.Add(Text("Все размеры в мм. Числа ниже — пример стенда, не характеристики Neo. Запас задавайте по габариту всего узла. Зажим всегда считается препятствием. Высоты записываются для осмотра, они не дают разрешения пройти над зажимом.", 14));
 // Check boxes write their setter on every click, not when the form is read.
 Func<string, bool, Action<bool>, CheckBox> check = delegate(string label, bool val, Action<bool> setter) { CheckBox cb = new CheckBox { Content = label, IsChecked = val }; cb.Click += delegate { setter(cb.IsChecked == true); }; panel.Children.Add(cb); return cb; };
 check("Проверять виртуальный стенд и округлять маршрут", m.Active, delegate(bool v) { m.Active = v; });
 Panel stand = stack(4);
 add(stand, "Ход X", m.W, delegate(double v) { m.W = v; }); add(stand, "Ход Y", m.H, delegate(double v) { m.H = v; }); add(stand, "Запас узла", m.Margin, delegate(double v) { m.Margin = v; }); add(stand, "Погрешность", m.Uncertainty, delegate(double v) { m.Uncertainty = v; });
 Panel positions = stack(4);
 add(positions, "Старт X", m.HomeX, delegate(double v) { m.HomeX = v; }); add(positions, "Старт Y", m.HomeY, delegate(double v) { m.HomeY = v; }); add(positions, "Парковка X", m.ParkX, delegate(double v) { m.ParkX = v; }); add(positions, "Парковка Y", m.ParkY, delegate(double v) { m.ParkY = v; });
 Panel mechanics = stack(4);
 add(mechanics, "Смещение пера X", m.ToolX, delegate(double v) { m.ToolX = v; }); add(mechanics, "Смещение пера Y", m.ToolY, delegate(double v) { m.ToolY = v; }); add(mechanics, "Шаг механики", m.Unit, delegate(double v) { m.Unit = v; }); add(mechanics, "Коэффициент", m.K, delegate(double v) { m.K = v; });
 check("Поменять оси местами", m.Swap, delegate(bool v) { m.Swap = v; }); check("Обратный X", m.FlipX, delegate(bool v) { m.FlipX = v; }); check("Обратный Y", m.FlipY, delegate(bool v) { m.FlipY = v; });
 check("Запретная зона зажима на стенде", m.Clamp, delegate(bool v) { m.Clamp = v; });
 Panel clampZone = stack(4);
 add(clampZone, "Зажим X", m.BlockX, delegate(double v) { m.BlockX = v; }); add(clampZone, "Зажим Y", m.BlockY, delegate(double v) { m.BlockY = v; }); add(clampZone, "Ширина", m.BlockW, delegate(double v) { m.BlockW = v; }); add(clampZone, "Высота зоны", m.BlockH, delegate(double v) { m.BlockH = v; });
 Panel store = stack(4);
 add(store, "Толщина тетради", m.Book, delegate(double v) { m.Book = v; }); add(store, "Выступ корешка", m.Spine, delegate(double v) { m.Spine = v; }); add(store, "Подъём пера", m.Lift, delegate(double v) { m.Lift = v; }); add(store, "Высота зажима", m.ClipHeight, delegate(double v) { m.ClipHeight = v; });
 // Parses every box, applies it, validates the whole settings object and redraws; any failure
 // throws, and Act shows the message while the dialog stays open.
 Action read = delegate {
  double v;
  // A comma is accepted as the decimal sign, so "5,5" and "5.5" both give 5.5 under the invariant
  // culture. Boxes parsed before a bad one have already been written.
  foreach (KeyValuePair<TextBox, Action<double>> pair in fields) { if (!double.TryParse(pair.Key.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw new IOException("Введите число в каждое поле."); pair.Value(v); }
  // Besides Files.Validate, the anchor must lie within the sheet: Лист X in 0..W and Лист Y in
  // 0..H.
  Files.Validate(s); Files.Range(m.AnchorX, 0, s.W, "Лист X"); Files.Range(m.AnchorY, 0, s.H, "Лист Y"); render();
 };
 // Revision goes up only when a full read succeeds, and setting DialogResult closes the window
 // with a true result.
 Act(b, "Применить и проверить", delegate { read(); m.Revision++; d.DialogResult = true; }, true);
 // Re-reads and redraws without closing, so the diagram can be checked first.
 Act(b, "Обновить схему", read, false);
 Act(b, "Отмена", d.Close, false);
 render();
 return d.ShowDialog() == true; }
/// <summary>
/// Edits s.Custom, which maps each character to a list of hand-drawn glyph variants.
/// </summary>
public static bool HandEdit(Window owner, Settings s) {
 Window d = Modal(owner, "Свой почерк", 670, 615); DockPanel p = Body(d, "Редактор почерка"); Dock(p, Text("Введите один символ. Рисуйте мышью слева направо. Отпустите кнопку, чтобы поднять перо. Нижняя линия — базовая, верхняя задаёт высоту 3 мм. Шаг клетки 1 мм.", 14), Side.Top);
 // MaxLength 1 keeps the key to a single typed character.
 WrapPanel b = new WrapPanel(); Dock(p, b, Side.Top); TextBox ch = new TextBox { Text = "а", Width = 42, MaxLength = 1, Margin = new Thickness(0, 4, 8, 3) }; b.Children.Add(ch);
 Canvas canvas = new Canvas { Width = 510, Height = 300, Background = Paint("#F3F8FC"), ClipToBounds = true }; TextBlock tip = Text("", 13);
 // Bottom-docked panels stack upward in the order added: the Применить row at the very bottom, the
 // action row above it, then the tip line.
 WrapPanel act = new WrapPanel(), bottom = new WrapPanel(); Dock(p, bottom, Side.Bottom); Dock(p, act, Side.Bottom); Dock(p, tip, Side.Bottom);
 p.Children.Add(new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
 // variant is the index of the custom variant shown, or -1 for the built-in sample or an unsaved
 // drawing. dirty marks strokes not yet stored, and path is the stroke being drawn, null while the
 // pen is up.
 Glyph g = null; List<Point> path = null; int variant = -1; bool dirty = false;
 Action draw = delegate {
  // The grid is 30 pixels per unit; the orange vertical line at x = 60 is the glyph's zero X.
  canvas.Children.Clear(); for (int i = 0; i < 17; i++) canvas.Children.Add(new Line { X1 = i * 30, X2 = i * 30, Y1 = 0, Y2 = 300, Stroke = i == 2 ? Brushes.DarkOrange : Brushes.LightBlue });
  // The teal line at y = 210 is the baseline and the steel blue line at y = 120 lies three units
  // above it.
  for (int r = 0; r <= 10; r++) canvas.Children.Add(new Line { X1 = 0, X2 = 510, Y1 = r * 30, Y2 = r * 30, Stroke = r == 7 ? Brushes.Teal : r == 4 ? Brushes.SteelBlue : Brushes.LightBlue, StrokeThickness = r == 7 ? 2 : 1 });
  // Glyph points are drawn at 60 + 30 x and 210 + 30 y, so negative Y lies above the baseline.
  foreach (List<Point> one in g.Lines) { Polyline line = new Polyline { Stroke = Brushes.MidnightBlue, StrokeThickness = 3.5, StrokeLineJoin = PenLineJoin.Round }; foreach (Point pt in one) line.Points.Add(new Point(60 + pt.X * 30, 210 + pt.Y * 30)); canvas.Children.Add(line); }
  tip.Text = "Оранжевая линия — начало буквы.  " + (variant < 0 ? "Встроенный образец" : "Свой вариант " + (variant + 1));
 };
 // Shows the next stored variant of the character, or its built-in sample when there is none.
 Action load = delegate {
  dirty = false; List<Glyph> versions;
  // Cycles through the variants: from -1 the first call shows variant 0, and with three variants
  // the sequence is 0, 1, 2, 0. Editing works on the result of Files.Clone, not on the stored list
  // item.
  if (s.Custom.TryGetValue(ch.Text, out versions) && versions.Count > 0) { variant = (variant + 1) % versions.Count; g = Files.Clone(versions[variant]); } else { variant = -1; g = string.IsNullOrEmpty(ch.Text) ? new Glyph() : Hand.Sample(ch.Text); }
  draw();
 };
 // Typing a new character resets variant so loading starts from the first stored version.
 ch.TextChanged += delegate { variant = -1; load(); };
 // Converts a mouse point to glyph units, clamped to -2..15 in X and -7..3 in Y and rounded to
 // three decimals; the point (150, 150) becomes (3, -2).
 Func<MouseEventArgs, Point> pos = delegate(MouseEventArgs e) { Point point = e.GetPosition(canvas); return new Point(Math.Round(Math.Min(450, Math.Max(-60, point.X - 60)) / 30, 3), Math.Round(Math.Min(90, Math.Max(-210, point.Y - 210)) / 30, 3)); };
 // A press starts a new stroke that is already part of g, and capturing the mouse keeps the stroke
 // going outside the canvas.
 canvas.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e) { dirty = true; path = new List<Point> { pos(e) }; g.Lines.Add(path); canvas.CaptureMouse(); };
 // A new point is kept only when Planner.Len of the last point and the new one is above 0.066
 // units, about two pixels.
 canvas.MouseMove += delegate(object o, MouseEventArgs e) { if (path != null && e.LeftButton == MouseButtonState.Pressed) { Point next = pos(e); if (Planner.Len(path.Last(), next) > 0.066) { path.Add(next); draw(); } } };
 // A click without movement gets a second point 0.05 units to the right, so the stroke passes the
 // two-point check in record.
 canvas.MouseLeftButtonUp += delegate { if (path != null && path.Count == 1) path.Add(path[0] + new Vector(0.05, 0)); path = null; canvas.ReleaseMouseCapture(); draw(); };
 // Штатная буква removes every stored variant of the character and falls back to the built-in
 // sample.
 Act(b, "Вариант", load, false); Act(b, "Очистить", delegate { g = new Glyph(); variant = -1; dirty = false; draw(); }, false); Act(b, "Убрать штрих", delegate { if (g.Lines.Count > 0) g.Lines.RemoveAt(g.Lines.Count - 1); dirty = g.Lines.Any(); draw(); }, false); Act(b, "Штатная буква", delegate { s.Custom.Remove(ch.Text); variant = -1; load(); }, false);
 // Stores the current drawing as a new variant of the character.
 Action record = delegate {
  // Rejects an empty key, a glyph with no strokes or any stroke with fewer than two points.
  if (string.IsNullOrWhiteSpace(ch.Text) || g.Lines.Count == 0 || g.Lines.Any(z => z.Count < 2)) throw new IOException("Нарисуйте символ.");
  // The advance is the rightmost X plus 0.32, but at least 0.65: a rightmost X of 1.5 gives 1.82,
  // while 0.2 gives 0.65.
  g.Advance = Math.Max(0.65, g.Lines.SelectMany(z => z).Max(pt => pt.X) + 0.32);
  if (!s.Custom.ContainsKey(ch.Text)) s.Custom[ch.Text] = new List<Glyph>(); List<Glyph> versions = s.Custom[ch.Text];
  // Each character holds at most 32 variants; the tip text set after draw replaces the one draw
  // has just written.
  if (versions.Count >= 32) throw new IOException("До 32 вариантов."); versions.Add(Files.Clone(g)); variant = versions.Count - 1; dirty = false; draw(); tip.Text = "Сохранён вариант " + (variant + 1) + ". Нажмите «Применить», чтобы обновить страницу.";
 };
 Act(act, "Добавить вариант", record, true);
 Act(act, "Буква из SVG", delegate {
  OpenFileDialog fileDialog = new OpenFileDialog { Filter = "Штрихи SVG|*.svg" }; if (fileDialog.ShowDialog(d) != true) return;
  InkPage ink = Svg.Parse(Files.Read(fileDialog.FileName, 2000000));
  // Limits the file to 150 paths and 12000 points in all, after passing a 2000000 limit to
  // Files.Read.
  if (ink.Paths.Count > 150 || ink.Paths.Sum(z => z.P.Count) > 12000) throw new IOException("Откройте SVG одного символа.");
  Rect bounds = Rect.Empty; foreach (Stroke st in ink.Paths) foreach (Point pt in st.P) bounds.Union(pt);
  if (bounds.IsEmpty || Math.Max(bounds.Width, bounds.Height) < .01) throw new IOException("Проверьте размер символа.");
  // Scales to fit 13 units wide and 5 units high for capitals and digits, or 3 otherwise. A
  // lowercase 40 by 60 drawing gives min(0.325, 0.05) = 0.05, so it ends up 2 by 3 units; an empty
  // key counts as lowercase.
  double factor = Math.Min(13 / Math.Max(.01, bounds.Width), (char.IsUpper(ch.Text.FirstOrDefault()) || char.IsDigit(ch.Text.FirstOrDefault()) ? 5 : 3) / Math.Max(.01, bounds.Height));
  // Moves the bounding box's left edge to X zero and its bottom to the baseline, so the scaled
  // glyph runs from Y = -height up to 0.
  g = new Glyph(); variant = -1; foreach (Stroke st in ink.Paths) g.Lines.Add(st.P.Select(delegate(Point pt) { return new Point((pt.X - bounds.X) * factor, (pt.Y - bounds.Bottom) * factor); }).ToList()); dirty = true; draw(); tip.Text = "Проверьте символ. Низ рисунка совмещён с базовой линией.";
 }, false);
 // The file is deserialized into a copy and checked there, and s.Custom is replaced only when
 // Files.Validate passes, so a bad file leaves the current set unchanged.
 Act(act, "Импорт JSON", delegate { OpenFileDialog fileDialog = new OpenFileDialog { Filter = "Набор штрихов|*.json" }; if (fileDialog.ShowDialog(d) != true) return; Settings t = s.Copy(); t.Custom = Files.Json().Deserialize<Dictionary<string, List<Glyph>>>(Files.Read(fileDialog.FileName, 5000000)); Files.Validate(t); s.Custom = t.Custom; variant = -1; load(); }, false);
 // An unsaved drawing is recorded before export; if it cannot be recorded, record throws and
 // nothing is written.
 Act(act, "Экспорт JSON", delegate { if (dirty) record(); SaveFileDialog saveDialog = new SaveFileDialog { Filter = "Набор штрихов|*.json", FileName = "Мой почерк.json" }; if (saveDialog.ShowDialog(d) == true) Files.Atomic(saveDialog.FileName, Files.Json().Serialize(s.Custom)); }, false);
 // A pending drawing is stored first, then the settings are validated before the dialog closes
 // with a true result.
 Act(bottom, "Применить", delegate { if (dirty) record(); Files.Validate(s); d.DialogResult = true; }, true); Act(bottom, "Отмена", d.Close, false);
 // The first load runs before the window is shown, so g is never null when draw or the mouse
 // handlers use it.
 load(); return d.ShowDialog() == true; }
}
