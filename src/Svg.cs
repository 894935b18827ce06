/*
 * Parses an SVG string with a restricted XmlReader and walks its elements once, using a stack of
 * inherited Style copies to track transforms and presentation attributes. Each visible shape
 * becomes one or more Stroke point lists on an InkPage. Unit normalises lengths to CSS pixels, and
 * the root svg prepends a pixel-to-millimetre scale, so every stored point and width ends up in
 * millimetres. Paths, rects, ellipses, lines and polygons all go through Begin, Segment, Cubic and
 * Arc. These apply the current transform, flatten curves within Tolerance and add to the page's
 * exact length. Any unsupported construct aborts the import with InvalidDataException rather than
 * being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Xml;

/// <summary>SVG-подмножество как статический линейный рисунок.</summary>
public static class Svg {
  /// <summary>
  /// Millimetres per CSS pixel. Unit divides millimetre lengths by it to get pixels, and ReadSize
  /// and the non-scaling width multiply pixels by it.
  /// </summary>
  const double Px = 0.26458333333333334;
  /// <summary>
  /// Largest distance a cubic's inner control points may lie from its chord before Flatten stops
  /// halving. It is measured after the transform, so it is in millimetres. It is also stored as
  /// Stroke.Error on any stroke that received a curve or an arc.
  /// </summary>
  const double Tolerance = 0.0015;
  const string Namespace = "http://www.w3.org/2000/svg";
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  /// <summary>
  /// Presentation attributes read directly off each element, in this order. Any other property name
  /// can reach Style.Set only through the inline style attribute, where an unknown name throws.
  /// </summary>
  static readonly string[] Properties = new string[] { "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin", "opacity", "stroke-opacity", "visibility", "display", "vector-effect", "stroke-dasharray", "clip-path", "mask", "filter", "marker", "marker-start", "marker-mid", "marker-end" };
  /// <summary>
  /// Abscissas paired with Weights for Integrate. Each node is sampled on both sides of the
  /// interval midpoint, so four entries give eight samples.
  /// </summary>
  static readonly double[] Nodes = new double[] { .1834346424956498, .525532409916329, .7966664774136267, .9602898564975363 };
  static readonly double[] Weights = new double[] { .362683783378362, .3137066458778873, .2223810344533745, .1012285362903763 };

  public static InkPage Parse(string xml) { return Parse(xml, CancellationToken.None); }
  /// <summary>
  /// Blank input and strings over 16,777,216 characters are refused before any XML work. A leading
  /// byte-order mark is removed before the reader sees the text.
  /// </summary>
  public static InkPage Parse(string xml, CancellationToken cancel) {
    if (string.IsNullOrWhiteSpace(xml)) throw Bad("пустой файл.");
    if (xml.Length > 16777216) throw Bad("файл больше 16 млн символов.");
    if (xml[0] == '\uFEFF') xml = xml.Substring(1);
    // With DTD processing prohibited and no resolver, any DOCTYPE raises XmlException instead of
    // being expanded or fetched. The character cap matches the string cap above.
    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CheckCharacters = true, IgnoreComments = true, IgnoreWhitespace = true, MaxCharactersInDocument = 16777216 };
    // Only XmlException is translated here. Importer errors are already InvalidDataException and
    // pass through unchanged, as does the OperationCanceledException thrown on cancellation.
    try { using (var text = new StringReader(xml)) using (var rd = XmlReader.Create(text, settings)) return new Importer(cancel).Read(rd); }
    catch (XmlException e) { throw Bad("ошибка XML в строке " + e.LineNumber + ". Проверьте разметку и удалите DTD."); }
  }
  static InvalidDataException Bad(string msg) { return new InvalidDataException("SVG — " + msg); }
  static void Check(bool ok, string error) { if (!ok) throw Bad(error); }
  /// <summary>
  /// Every transformed point passes through here, both from Apply and from AddPoint. A coordinate
  /// beyond ±1e6 on either axis therefore aborts the whole import.
  /// </summary>
  static Point Valid(Point p) { Check(Math.Abs(p.X) <= 1e6 && Math.Abs(p.Y) <= 1e6, "недопустимая координата."); return p; }
  /// <summary>
  /// Returns a length in CSS pixels. Blank text yields the fallback, and a bare number counts as
  /// pixels. Anything left after the unit word fails, so "50%" is rejected because '%' is not a
  /// letter and stops Word short of the end. Example: "10mm" gives 10 / 0.2645833 ≈ 37.8 px, and
  /// "1in" gives 96 px.
  /// </summary>
  static double Unit(string text, double fallback) {
    if (string.IsNullOrWhiteSpace(text)) return fallback;
    var s = new Scanner(text);
    double value = s.Number();
    string unit = s.Word().ToLowerInvariant();
    Check(s.End, "неподдерживаемая единица. Задайте размер в мм или px.");
    switch (unit) { case "": case "px": return value; case "mm": return value / Px; case "cm": return value * 10 / Px; case "q": return value * .25 / Px; case "in": return value * 96; case "pt": return value * 96 / 72; case "pc": return value * 16; default: throw Bad("единица измерения не поддерживается."); }
  }
  /// <summary>
  /// Builds the viewBox-to-viewport mapping: move by the negative viewBox origin, scale, then shift
  /// by the alignment share of the leftover space. Meet uses the smaller axis scale so the whole
  /// viewBox fits, and slice uses the larger one. Example: w=200, h=100 and viewBox 0 0 100 100
  /// with xMidYMid meet give s=1 and an x shift of (200−100)·0.5 = 50.
  /// </summary>
  static Affine Viewport(string ratio, double w, double h, double x, double y, double vw, double vh) {
    Check(vw > 0 && vh > 0 && w > 0 && h > 0, "ширина и высота должны быть положительными.");
    double sx = w / vw, sy = h / vh;
    // Splitting with a null separator array splits on any whitespace. An optional leading defer is
    // skipped, and at most one fit keyword may follow the alignment.
    string[] p = (string.IsNullOrWhiteSpace(ratio) ? "xMidYMid meet" : ratio).Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    int i = p[0] == "defer" ? 1 : 0; Check(i < p.Length && p.Length <= i + 2, "ошибка preserveAspectRatio.");
    string align = p[i], fit = i + 1 < p.Length ? p[i + 1] : "meet"; Check(fit == "meet" || fit == "slice", "ошибка preserveAspectRatio.");
    if (align == "none") return Affine.Scale(sx, sy) * Affine.Move(-x, -y);
    // The alignment must have the shape xMinYMax: eight characters with x at index 0 and Y at
    // index 4. Its two three-letter parts then go to Alignment.
    Check(align.Length == 8 && align[0] == 'x' && align[4] == 'Y', "проверьте выравнивание viewBox.");
    double s = fit == "meet" ? Math.Min(sx, sy) : Math.Max(sx, sy);
    return Affine.Move((w - s * vw) * Alignment(align.Substring(1, 3)), (h - s * vh) * Alignment(align.Substring(5, 3))) * Affine.Scale(s, s) * Affine.Move(-x, -y);
  }
  static double Alignment(string s) { if (s == "Min") return 0; if (s == "Mid") return .5; if (s == "Max") return 1; throw Bad("ошибка выравнивания viewBox."); }

  /// <summary>
  /// 2D affine matrix in the column layout of SVG matrix(a b c d e f), mapping a point to (A·x +
  /// C·y + X, B·x + D·y + Y). The product a*b applies b first and a second. So result *= t puts t
  /// on the inner side, which composes a transform list left to right.
  /// </summary>
  struct Affine {
    public double A, B, C, D, X, Y;
    public Affine(double a, double b, double c, double d, double x, double y) { A = a; B = b; C = c; D = d; X = x; Y = y; }
    public static Affine Move(double x, double y) { return new Affine(1, 0, 0, 1, x, y); }
    public static Affine Scale(double x, double y) { return new Affine(x, 0, 0, y, 0, 0); }
    public static Affine Rotate(double a) { double c = Math.Cos(a), s = Math.Sin(a); return new Affine(c, s, -s, c, 0, 0); }
    public static Affine operator *(Affine a, Affine b) { return new Affine(a.A * b.A + a.C * b.B, a.B * b.A + a.D * b.B, a.A * b.C + a.C * b.D, a.B * b.C + a.D * b.D, a.A * b.X + a.C * b.Y + a.X, a.B * b.X + a.D * b.Y + a.Y); }
    public Point Apply(Point p) { return Svg.Valid(new Point(p.X * A + p.Y * C + X, p.X * B + p.Y * D + Y)); }
    /// <summary>
    /// Transforms a direction and ignores translation. Arc uses it to carry the ellipse's rotated
    /// semi-axes into page space.
    /// </summary>
    public Vector Axis(double x, double y) { return new Vector(A * x + C * y, B * x + D * y); }
    /// <summary>
    /// Largest factor by which the linear part lengthens any direction, so a non-uniform scale
    /// contributes its larger axis to stroke widths. Example: Scale(2,3) gives e = 4−9 = −5 and f =
    /// 0, so √(0.5·(13+5)) = 3.
    /// </summary>
    public double Stretch { get { double e = A * A + B * B - C * C - D * D, f = 2 * (A * C + B * D); return Math.Sqrt(.5 * (A * A + B * B + C * C + D * D + Math.Sqrt(e * e + f * f))); } }
    /// <summary>
    /// Reads a transform list left to right, multiplying each entry onto the right of the running
    /// result. Each entry is a letter-only name followed by parenthesised numbers, separated by
    /// spaces or commas. Argument counts other than the listed forms throw, and at most 128 entries
    /// with 6 arguments each are accepted.
    /// </summary>
    public static Affine Parse(string data) {
      Affine result = Move(0, 0); if (string.IsNullOrWhiteSpace(data)) return result;
      var s = new Scanner(data); int count = 0;
      while (!s.End) {
        Svg.Check(++count <= 128, "слишком много преобразований.");
        string name = s.Word(); s.Require('(');
        // The loop ends only on ')'. A missing closing bracket therefore reaches Number, which
        // fails on the next non-numeric character or at the end of the text.
        var a = new List<double>(); while (s.Peek != ')') { Svg.Check(a.Count < 6, "лишний аргумент transform."); a.Add(s.Number()); } s.Require(')');
        int n = a.Count;
        if (name == "matrix" && n == 6) result *= new Affine(a[0], a[1], a[2], a[3], a[4], a[5]);
        else if (name == "translate" && (n == 1 || n == 2)) result *= Move(a[0], n == 1 ? 0 : a[1]);
        else if (name == "scale" && (n == 1 || n == 2)) result *= Scale(a[0], n == 1 ? a[0] : a[1]);
        else if (name == "rotate" && (n == 1 || n == 3)) { double x = n == 1 ? 0 : a[1], y = n == 1 ? 0 : a[2]; result = result * Move(x, y) * Rotate(a[0] * Math.PI / 180) * Move(-x, -y); }
        else if (name == "skewX" && n == 1) result *= new Affine(1, 0, Math.Tan(a[0] * Math.PI / 180), 1, 0, 0);
        else if (name == "skewY" && n == 1) result *= new Affine(1, Math.Tan(a[0] * Math.PI / 180), 0, 1, 0, 0);
        else throw Bad("неподдерживаемая запись transform.");
      }
      return result;
    }
  }

  /// <summary>
  /// Forward-only tokenizer for attribute text, in which whitespace and commas are interchangeable
  /// separators skipped before every token. Peek returns '\0' at the end of the text, and End and
  /// Next rely on that.
  /// </summary>
  sealed class Scanner {
    readonly string s; int pos;
    public Scanner(string text) { s = text ?? ""; }
    void Skip() { while (pos < s.Length && (char.IsWhiteSpace(s[pos]) || s[pos] == ',')) pos++; }
    public char Peek { get { Skip(); return pos < s.Length ? s[pos] : '\0'; } }
    public bool End { get { return Peek == '\0'; } }
    public char Next() { char c = Peek; if (c == 0) throw Bad("неожиданный конец записи."); pos++; return c; }
    public void Require(char c) { Svg.Check(Next() == c, "проверьте скобки в transform."); }
    /// <summary>
    /// Consumes exactly one character, so compact arc flags such as "11" parse as two flags without
    /// a separator.
    /// </summary>
    public bool Flag() { char c = Next(); Svg.Check(c == '0' || c == '1', "флаг дуги A должен быть 0 или 1."); return c == '1'; }
    /// <summary>
    /// Returns an empty string when the next character is not a letter. The caller's following
    /// check then fails.
    /// </summary>
    public string Word() { Skip(); int start = pos; while (pos < s.Length && char.IsLetter(s[pos])) pos++; return s.Substring(start, pos - start); }
    void Sign() { if (pos < s.Length && (s[pos] == '+' || s[pos] == '-')) pos++; }
    int Digits() { int start = pos; while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9') pos++; return pos - start; }
    /// <summary>
    /// Accepts an optional sign, digits with an optional fraction and an optional exponent, and
    /// stops at the first character that cannot continue the number. So "1.5.5" yields 1.5 and then
    /// .5, and "10-3" yields 10 and then −3. At least one mantissa digit is required, the token may
    /// be at most 64 characters, and its magnitude at most 1e9.
    /// </summary>
    public double Number() {
      Skip(); int start = pos; Sign(); int digits = Digits();
      if (pos < s.Length && s[pos] == '.') { pos++; digits += Digits(); }
      Svg.Check(digits > 0, "ожидалось число, позиция " + start + ".");
      if (pos < s.Length && (s[pos] == 'e' || s[pos] == 'E')) { pos++; Sign(); Svg.Check(Digits() > 0, "ошибка порядка числа."); }
      double v;
      if (pos - start > 64 || !double.TryParse(s.Substring(start, pos - start), NumberStyles.Float, Inv, out v) || Math.Abs(v) > 1e9) throw Bad("недопустимое число.");
      return v;
    }
    /// <summary>
    /// Reads an x,y pair and adds offset. PathData passes the current point for relative commands
    /// and the origin otherwise.
    /// </summary>
    public Point XY(Point offset) { return new Point(offset.X + Number(), offset.Y + Number()); }
  }

  /// <summary>
  /// Per-element inherited state. Each element receives a shallow copy of its parent's Style, so
  /// changing a field never reaches the parent. T maps the element's user space to millimetres.
  /// Layer holds the element count of the nearest enclosing g or svg and becomes part of the stroke
  /// group key.
  /// </summary>
  sealed class Style {
    public Affine T = Affine.Move(0, 0);
    public string Color = "none", Fill = "black", Cap = "butt", Corner = "miter", Alpha = "1";
    public double Weight = 1;
    public int Layer;
    public bool Hide, Skip, NoJoin, NonScaling;

    public Style Copy() { return (Style)MemberwiseClone(); }
    /// <summary>
    /// Values are trimmed and lower-cased, and null or inherit leave the copied parent value in
    /// place. Colours, caps and joins are stored as raw strings. They only feed the group key and
    /// the visibility test in Read.
    /// </summary>
    public void Set(string name, string value) {
      if (value == null) return; value = value.Trim().ToLowerInvariant(); if (value == "inherit") return;
      switch (name) {
        case "stroke": Color = value; break; case "fill": Fill = value; break;
        // Parsed like any length, so "2mm" becomes about 7.56 px.
        case "stroke-width": Weight = Svg.Unit(value, 1); Svg.Check(Weight >= 0, "отрицательная ширина штриха."); break;
        case "stroke-linecap": Cap = value; break; case "stroke-linejoin": Corner = value; break;
        // Opacity is kept as text for the group key. It hides the element only when it parses to
        // exactly 0, and a percentage throws inside Unit.
        case "opacity": case "stroke-opacity": Alpha = value; if (Svg.Unit(value, 1) == 0) Hide = true; break;
        case "display": if (value == "none") Hide = true; break; case "visibility": if (value == "hidden" || value == "collapse") Hide = true; break;
        case "vector-effect": Svg.Check(value == "none" || value == "non-scaling-stroke", "неизвестный vector-effect."); NonScaling = value == "non-scaling-stroke"; break;
        // Accepted and discarded; none of these values reaches a Stroke.
        case "fill-rule": case "stroke-miterlimit": case "stroke-dashoffset": case "paint-order": case "shape-rendering": case "fill-opacity": case "color": break;
        // Allowed only with the value none; any other value throws.
        case "stroke-dasharray": case "clip-path": case "mask": case "filter": case "marker": case "marker-start": case "marker-mid": case "marker-end": Svg.Check(value == "none", "раскройте пунктир, маски, маркеры и обрезку в обычные пути перед импортом."); break;
        default: throw Svg.Bad("неподдерживаемый стиль. Преобразуйте оформление в обычные пути.");
      }
    }
  }

  /// <summary>
  /// Holds the state of one import: the page being filled, the element and point counts used as
  /// limits, and the current style, stroke, width, group and source line. Read sets style, width,
  /// group and line before calling the shape methods. Begin then copies them into each new Stroke.
  /// </summary>
  sealed class Importer {
    readonly InkPage page = new InkPage(); readonly CancellationToken cancel; int elements, points; Style style; Stroke stroke; double width; string group; int line;
    public Importer(CancellationToken token) { cancel = token; }
    void Warn(string msg) { if (!page.Warnings.Contains(msg)) page.Warnings.Add(msg); }

    /// <summary>
    /// A Style is pushed only for elements with content, so each EndElement pop matches a push.
    /// Empty elements produce no EndElement and must never be pushed, and the push happens before
    /// every continue for the same reason. Skip passes to children through Copy, so everything
    /// under metadata, desc, title or defs is ignored.
    /// </summary>
    public InkPage Read(XmlReader rd) {
      var stack = new Stack<Style>();
      cancel.ThrowIfCancellationRequested();
      while (rd.Read()) {
        if (rd.NodeType == XmlNodeType.ProcessingInstruction) throw Svg.Bad("инструкции обработки запрещены.");
        if (rd.NodeType == XmlNodeType.EndElement) { stack.Pop(); continue; }
        if (rd.NodeType != XmlNodeType.Element) continue;
        // Skipped elements still count, so large defs sections also hit the 60,000-element limit.
        // Nesting depth is capped at 48.
        cancel.ThrowIfCancellationRequested(); Svg.Check(++elements <= 60000 && rd.Depth < 48, "слишком много элементов или уровней вложенности."); Validate(rd);
        string name = rd.LocalName; bool root = rd.Depth == 0;
        Svg.Check(!root || name == "svg", "корневой элемент должен быть svg.");
        if (name == "script" || name == "style" || name == "foreignObject" || name == "image" || name == "use" || name == "animate" || name == "set" || name == "a") throw Svg.Bad("допустимы только статические локальные штрихи. Удалите скрипты, CSS, ссылки и изображения.");
        style = root ? new Style() : stack.Peek().Copy(); if (!rd.IsEmptyElement) stack.Push(style);
        if (style.Skip) continue;
        // This check runs after the Skip test, so foreign-namespace elements pass only inside
        // skipped sections.
        Svg.Check(rd.NamespaceURI == "" || rd.NamespaceURI == Namespace, "неизвестное пространство имён.");
        if (name == "metadata" || name == "desc" || name == "title" || name == "defs") { style.Skip = true; continue; }
        // Presentation attributes are applied before the inline style, so a declaration in style
        // overrides an attribute of the same name.
        foreach (var item in Svg.Properties) style.Set(item, rd.GetAttribute(item));
        string inline = rd.GetAttribute("style");
        // Declarations split on ';' and then at their first ':', so a value may itself contain
        // colons. An empty property name throws in Set.
        if (!string.IsNullOrWhiteSpace(inline)) foreach (var item in inline.Split(';')) if (!string.IsNullOrWhiteSpace(item)) {
          int i = item.IndexOf(':'); Svg.Check(i > 0, "ошибка встроенного стиля."); style.Set(item.Substring(0, i).Trim().ToLowerInvariant(), item.Substring(i + 1));
        }
        // The flag is copied to every descendant, so none of their strokes ever sets Join.
        if (rd.GetAttribute("data-pen-up") == "true" || rd.GetAttribute("data-join") == "false") style.NoJoin = true;
        if (style.Hide) { Warn("Скрытые элементы исключены."); continue; }
        // The element's transform is appended after the inherited one. For a nested svg, ReadSize
        // then appends its x/y offset and viewBox mapping. For the root, ReadSize prepends the
        // pixel-to-millimetre scale instead.
        style.T = style.T * Svg.Affine.Parse(rd.GetAttribute("transform")); if (name == "svg") ReadSize(rd, root);
        if (name == "g" || name == "svg") { style.Layer = elements; continue; }
        if (name == "text" || name == "tspan") throw Svg.Bad("обнаружен текст. Вставьте его в редактор или замените на однолинейные пути.");
        line = ((IXmlLineInfo)rd).LineNumber;
        // A shape has no visible line when its stroke is none, transparent or zero-width. If its
        // fill is visible it is still traced, with a fixed 0.23 mm pen.
        bool invisible = style.Color == "none" || style.Color == "transparent" || style.Weight == 0;
        if (invisible && (style.Fill == "none" || style.Fill == "transparent")) { Warn("Элементы без видимой линии или заливки исключены."); continue; }
        if (invisible) Warn("Фигуры без обводки показаны как контуры пером 0,23 мм. Заливка не печатается.");
        else if (style.Fill != "none" && name != "line") Warn("Заливка не печатается. Проверьте штрихи в просмотре.");
        // Width in millimetres. A non-scaling stroke only converts pixels with Px, while otherwise
        // the user width is multiplied by the transform's largest stretch. Example: stroke-width 2
        // under the root Px scale and scale(3) gives 2·0.2646·3 ≈ 1.59 mm.
        width = invisible ? .23 : style.Weight * (style.NonScaling ? Px : style.T.Stretch);
        Svg.Check(width > 0 && width < 1000, "неверная толщина штриха.");
        // Strokes sharing layer, colour, fill, cap, join, opacity and width share a group string.
        // The "R" format keeps nearly equal widths distinct.
        group = "svg|" + string.Join("|", new[] { style.Layer.ToString(Inv), style.Color, style.Fill, style.Cap, style.Corner, style.Alpha, width.ToString("R", Inv) });
        stroke = null;
        switch (name) {
          case "path": page.Elements++; PathData(rd.GetAttribute("d")); break;
          case "line": Begin(new Point(Get(rd, "x1"), Get(rd, "y1")), true); Segment(new Point(Get(rd, "x2"), Get(rd, "y2"))); break;
          // Points are absolute pairs, and a missing or empty points attribute throws on the first
          // pair. A polygon closes by appending its first point again.
          case "polygon": case "polyline": { var q = new Scanner(rd.GetAttribute("points")); Point first = q.XY(new Point()); Begin(first, true); while (!q.End) Segment(q.XY(new Point())); if (name == "polygon") Segment(first); break; }
          case "rect": Rectangle(rd); break;
          case "circle": case "ellipse": Ellipse(rd, name == "circle"); break;
          default: throw Svg.Bad("неподдерживаемый элемент в строке " + line + ". Преобразуйте его в пути.");
        }
        EndStroke();
      }
      // An import that commits no stroke of at least two points fails instead of returning an
      // empty page.
      Svg.Check(page.Paths.Count > 0, "нет видимых штрихов."); return page;
    }
    static void Validate(XmlReader rd) {
      Svg.Check(rd.AttributeCount <= 96, "слишком много атрибутов.");
      if (!rd.MoveToFirstAttribute()) return;
      do {
        string name = rd.LocalName.ToLowerInvariant();
        if (rd.NamespaceURI != "http://www.w3.org/2000/xmlns/") {
          if (name.StartsWith("on", StringComparison.Ordinal) || name == "href" || name == "src" || name == "base") throw Svg.Bad("скрипты и ссылки запрещены.");
          if (name != "d" && name != "points") { string v = rd.Value; Svg.Check(v.Length <= 4096, "слишком длинный атрибут."); if (v.IndexOf("url(", StringComparison.OrdinalIgnoreCase) >= 0 || v.IndexOf("javascript:", StringComparison.OrdinalIgnoreCase) >= 0 || v.IndexOf("@import", StringComparison.OrdinalIgnoreCase) >= 0) throw Svg.Bad("внешние ресурсы запрещены."); }
        }
      } while (rd.MoveToNextAttribute()); rd.MoveToElement();
    }
    static double Get(XmlReader rd, string attr) { return Svg.Unit(rd.GetAttribute(attr), 0); }

    /// <summary>
    /// Computes an svg element's viewport in pixels; without a viewBox a missing width or height
    /// becomes 300 or 150. When only one of width and height is given with a viewBox, the other
    /// follows the viewBox ratio. Example: width 200 with viewBox 0 0 100 50 gives height 100.
    /// </summary>
    void ReadSize(XmlReader rd, bool root) {
      string viewBox = rd.GetAttribute("viewBox"), ratio = rd.GetAttribute("preserveAspectRatio");
      double minX = 0, minY = 0, vw = 300, vh = 150; bool hasViewBox = viewBox != null;
      if (hasViewBox) { var r = new Scanner(viewBox); minX = r.Number(); minY = r.Number(); vw = r.Number(); vh = r.Number(); Svg.Check(r.End && vw > 0 && vh > 0, "ошибка viewBox."); }
      string textWidth = rd.GetAttribute("width"), textHeight = rd.GetAttribute("height");
      double w = Svg.Unit(textWidth, vw), h = Svg.Unit(textHeight, vh);
      if (textWidth == null || textHeight == null) { if (hasViewBox && textWidth != null) h = w * vh / vw; if (hasViewBox && textHeight != null) w = h * vw / vh; Warn("Размер задан не полностью. Проверьте расчёт по viewBox и 96 px/дюйм."); }
      Svg.Check(w > 0 && h > 0, "не заданы размеры листа.");
      // Only the root sets the page size, capped at 100,000 mm per side, and prepends the
      // pixel-to-millimetre scale. A nested svg is instead offset by its x and y in the parent's
      // user units.
      if (root) { page.W = w * Px; page.H = h * Px; Svg.Check(page.W <= 100000 && page.H <= 100000, "слишком большой размер документа."); style.T = Affine.Scale(Px, Px) * style.T; }
      else style.T = style.T * Affine.Move(Get(rd, "x"), Get(rd, "y"));
      if (hasViewBox) style.T = style.T * Svg.Viewport(ratio, w, h, minX, minY, vw, vh);
      if (ratio != null && ratio.Contains("slice")) Warn("Режим slice. Выходящие за лист пути сохранены для проверки, без обрезки.");
    }

    /// <summary>
    /// Commits the current stroke and starts a new one at start. PathData passes join=false for
    /// every moveto after the first. Both the finished subpath and the new one then get Join=false,
    /// so the subpaths of one path become separate unjoinable strokes.
    /// </summary>
    void Begin(Point start, bool join) {
      if (stroke != null && !join) stroke.Join = false;
      EndStroke(); stroke = new Stroke { Line = line, Width = width, Group = group, Join = join && !style.NoJoin };
      AddPoint(style.T.Apply(start)); }
    /// <summary>
    /// A stroke with fewer than two points is dropped silently, so a lone moveto leaves nothing. At
    /// most 60,000 strokes are committed.
    /// </summary>
    void EndStroke() { if (stroke != null && stroke.P.Count > 1) { Svg.Check(page.Paths.Count < 60000, "слишком много штрихов."); page.Paths.Add(stroke); } stroke = null; }
    /// <summary>
    /// points counts every point of the whole import. Cancellation is checked every 256 points, and
    /// the total is capped at 500,000.
    /// </summary>
    void AddPoint(Point p) { if ((++points & 255) == 0) cancel.ThrowIfCancellationRequested(); Svg.Check(points <= 500000, "более 500 000 точек. Разделите документ."); stroke.P.Add(Svg.Valid(p)); }
    Point Last { get { return stroke.P[stroke.P.Count - 1]; } }
    /// <summary>
    /// Adds the straight millimetre distance from the previous point to ExactLength.
    /// </summary>
    void Segment(Point end) { Point p = style.T.Apply(end); page.ExactLength += (p - Last).Length; AddPoint(p); }
    /// <summary>
    /// Traces the outline clockwise on screen, starting just past the top-left corner. Each pass
    /// draws one side, skipped when its ends coincide after the transform, then the next corner's
    /// quarter arc. A missing rx or ry copies the other, radii are clamped to half the side, and a
    /// zero radius squares every corner. Example: width 10, height 20 and rx 8 with no ry give rx 5
    /// and ry 8.
    /// </summary>
    void Rectangle(XmlReader rd) {
      double x = Get(rd, "x"), y = Get(rd, "y"), w = Get(rd, "width"), h = Get(rd, "height"), rx = Get(rd, "rx"), ry = Get(rd, "ry");
      Svg.Check(w > 0 && h > 0 && rx >= 0 && ry >= 0, "недопустимые размеры прямоугольника.");
      if (rd.GetAttribute("rx") == null) rx = ry; if (rd.GetAttribute("ry") == null) ry = rx;
      rx = Math.Min(rx, w * .5); ry = Math.Min(ry, h * .5); if (rx == 0 || ry == 0) rx = ry = 0;
      var start = new Point(x + rx, y); Begin(start, true); Point end = start;
      Point[] p = { new Point(x + w - rx, y), new Point(x + w, y + ry), new Point(x + w, y + h - ry), new Point(x + w - rx, y + h), new Point(x + rx, y + h), new Point(x, y + h - ry), new Point(x, y + ry), start };
      for (int i = 0; i < 8; i += 2) { end = p[i]; if (style.T.Apply(end) != Last) Segment(end); if (rx > 0) Arc(end, rx, ry, 0, false, true, p[i + 1]); }
    }
    /// <summary>
    /// Drawn as two half arcs with the positive sweep flag, from the rightmost point to the
    /// leftmost and back. A circle reads r for both radii.
    /// </summary>
    void Ellipse(XmlReader rd, bool circle) { double x = Get(rd, "cx"), y = Get(rd, "cy"), rx = Get(rd, circle ? "r" : "rx"), ry = Get(rd, circle ? "r" : "ry"); Svg.Check(rx > 0 && ry > 0, "недопустимый радиус эллипса."); var a = new Point(x + rx, y); var b = new Point(x - rx, y); Begin(a, true); Arc(a, rx, ry, 0, false, true, b); Arc(b, rx, ry, 0, false, true, a); }

    /// <summary>
    /// Lower-case commands are relative through offset. A command letter is reused for the
    /// coordinate sets that follow it, and a moveto continues as a lineto. After Z the letter is
    /// cleared, so further numbers need a new command. previous keeps the last control point, and S
    /// or T reflect it only after a command of their own family; otherwise the current point is the
    /// control point.
    /// </summary>
    void PathData(string d) {
      var s = new Scanner(d); Point start = new Point(), last = start, previous = start; char command = '\0', previousCurve = '\0'; bool hasPath = false;
      while (!s.End) {
        if (char.IsLetter(s.Peek)) command = s.Next();
        char c = char.ToUpperInvariant(command); Svg.Check(hasPath || c == 'M', "ожидалось начало пути M в строке " + line + ".");
        Point offset = char.IsLower(command) ? last : new Point();
        string name = c.ToString(); int count; page.Commands.TryGetValue(name, out count); page.Commands[name] = count + 1;
        switch (c) {
          case 'M': last = start = s.XY(offset); Begin(last, !hasPath); hasPath = true; command = command == 'm' ? 'l' : 'L'; break;
          case 'L': last = s.XY(offset); Segment(last); break;
          case 'H': last.X = offset.X + s.Number(); Segment(last); break;
          case 'V': last.Y = offset.Y + s.Number(); Segment(last); break;
          case 'C': case 'S': { Point control1 = c == 'C' ? s.XY(offset) : ((previousCurve == 'C' || previousCurve == 'S') ? last + (last - previous) : last), control2 = previous = s.XY(offset); Point end = s.XY(offset); Cubic(control1, control2, end); last = end; } break;
          // The quadratic is raised to a cubic whose control points lie two thirds of the way from
          // each end toward the quadratic control point, so Cubic handles both.
          case 'Q': case 'T': { Point mid = previous = c == 'Q' ? s.XY(offset) : ((previousCurve == 'Q' || previousCurve == 'T') ? last + (last - previous) : last); Point end = s.XY(offset); Cubic(last + (previous - last) * 2 / 3, end + (previous - end) * 2 / 3, end); last = end; break; }
          case 'A': { double rx = s.Number(), ry = s.Number(), angle = s.Number(); bool large = s.Flag(), sweep = s.Flag(); Point end = s.XY(offset); Arc(last, rx, ry, angle, large, sweep, end); last = end; break; }
          case 'Z': if (last != start) Segment(start); last = start; command = '\0'; break;
          default: throw Svg.Bad("неизвестная команда пути в строке " + line + ".");
        }
        previousCurve = c;
      }
    }

    // Кубическая кривая принимает сечения по локальным экстремумам по x и y: каждый дочерний кусок монотонен.
    static void Include(List<double> cuts, double t) { if (t > 0 && t < 1) cuts.Add(t); }
    /// <summary>
    /// Adds the parameters in (0,1) where this coordinate's derivative vanishes. The derivative
    /// divided by 3 is a·t² + b·t + c with the coefficients below. The linear case gives one root,
    /// and the q form keeps both quadratic roots accurate when b is large.
    /// </summary>
    static void BezierExtrema(List<double> cuts, double p0, double p1, double p2, double p3) {
      double a = p3 - 3 * p2 + 3 * p1 - p0, b = 2 * (p2 - 2 * p1 + p0), c = p1 - p0;
      if (a == 0) { if (b != 0) Include(cuts, -c / b); return; }
      double d = b * b - 4 * a * c; if (d < 0) return; double q = -.5 * (b + (b < 0 ? -1 : 1) * Math.Sqrt(d)); Include(cuts, q / a); if (q != 0) Include(cuts, c / q);
    }
    static Point Mix(Point p, Point q, double f) { return p + (q - p) * f; }
    /// <summary>
    /// Control points are transformed first, so cuts and flatness are measured in millimetres. Each
    /// cut splits the remaining curve by de Casteljau at a parameter rescaled to that remainder.
    /// Example: a cut at 0.6 after one at 0.2 becomes (0.6−0.2)/(1−0.2) = 0.5. Repeated cuts are
    /// skipped.
    /// </summary>
    void Cubic(Point u, Point v, Point w) {
      Point p = Last; Point[] q = { style.T.Apply(u), style.T.Apply(v), style.T.Apply(w) };
      var cuts = new List<double>(); BezierExtrema(cuts, p.X, q[0].X, q[1].X, q[2].X); BezierExtrema(cuts, p.Y, q[0].Y, q[1].Y, q[2].Y); cuts.Sort();
      double from = 0;
      foreach (double cut in cuts) { if (cut <= from) continue; double split = (cut - from) / (1 - from); Point a = Mix(p, q[0], split), b = Mix(q[0], q[1], split), c = Mix(q[1], q[2], split), d = Mix(a, b, split), e = Mix(b, c, split), f = Mix(d, e, split); Flatten(p, a, d, f, 0); p = f; q[0] = e; q[1] = c; from = cut; }
      Flatten(p, q[0], q[1], q[2], 0); stroke.Error = Tolerance;
    }
    /// <summary>
    /// Distance from p to the segment a–b, clamped to its ends. A zero-length chord gives the plain
    /// distance to a.
    /// </summary>
    static double DistToChord(Point p, Point a, Point b) { var d = b - a; double l2 = d.LengthSquared; if (l2 == 0) return (p - a).Length; double k = Math.Max(0, Math.Min(1, Vector.Multiply(p - a, d) / l2)); return (p - (a + k * d)).Length; }
    /// <summary>
    /// Halves the cubic until both inner control points lie within Tolerance of the chord, then
    /// emits only the end point d. At that point the length is integrated from the derivative
    /// speed, with v0, v1 and v2 as its coefficients. An end point within 1e-10 of the last point
    /// replaces it. A depth of 32 throws.
    /// </summary>
    void Flatten(Point a, Point b, Point c, Point d, int depth) {
      Svg.Check(depth < 32, "не удалось выдержать точность кривой.");
      if (DistToChord(b, a, d) <= Tolerance && DistToChord(c, a, d) <= Tolerance) {
        Vector v0 = 3 * (b - a), v1 = 6 * (c - b), v2 = 3 * (d - c); page.ExactLength += Integrate(t => { double i = 1 - t; return (i * i * v0 + i * t * v1 + t * t * v2).Length; }, 0, 1);
        if (stroke.P.Count > 1 && (d - Last).Length < 1e-10) stroke.P[stroke.P.Count - 1] = d; else if (d != Last) AddPoint(d); return;
      }
      Point ab = Mix(a, b, .5), bc = Mix(b, c, .5), cd = Mix(c, d, .5), abc = Mix(ab, bc, .5), bcd = Mix(bc, cd, .5), abcd = Mix(abc, bcd, .5);
      Flatten(a, ab, abc, abcd, depth + 1); Flatten(abcd, bcd, cd, d, depth + 1);
    }
    /// <summary>
    /// Approximates the integral of speed over [a,b] by sampling pairs of points placed
    /// symmetrically about the midpoint, weighting them and scaling by half the interval width.
    /// </summary>
    static double Integrate(Func<double, double> speed, double a, double b) { double m = (a + b) * .5, r = (b - a) * .5, sum = 0; for (int i = 0; i < 4; i++) sum += Weights[i] * (speed(m - r * Nodes[i]) + speed(m + r * Nodes[i])); return Math.Abs(r) * sum; }

    /// <summary>
    /// A coordinate with axis components u and v is stationary where tan θ = v/u, that is θ =
    /// atan2(v,u) + kπ. Each such angle is turned into a fraction of the sweep measured from alpha.
    /// k from −4 to 4 covers every multiple a single sweep can reach.
    /// </summary>
    static void ArcExtrema(List<double> cuts, double alpha, double sweep, double u, double v) { double a = Math.Atan2(v, u); for (int i = -4; i <= 4; i++) Include(cuts, (a + i * Math.PI - alpha) / sweep); }
    /// <summary>
    /// Converts the endpoint arc to centre form. Half the chord is rotated into the ellipse frame
    /// and divided by the radii, and the centre sits on the side chosen by large and positive.
    /// Radii too small to span the chord are scaled by √q. Example: ends 4 apart with rx=ry=1 give
    /// q=4, so the radii become 2 and the centre lands on the chord midpoint.
    /// </summary>
    void Arc(Point a, double rx, double ry, double deg, bool large, bool positive, Point b) {
      if (a == b) return; if (rx == 0 || ry == 0) { Segment(b); return; }
      Svg.Check(rx > 0 && ry > 0, "радиус дуги должен быть положительным.");
      double f = deg % 360 * Math.PI / 180, c = Math.Cos(f), n = Math.Sin(f); Vector h = (a - b) * .5;
      double x = (c * h.X + n * h.Y) / rx, y = (-n * h.X + c * h.Y) / ry, q = x * x + y * y;
      Svg.Check(q > 0 && q < 1e40, "проверьте радиусы дуги.");
      if (q > 1) { double k = Math.Sqrt(q); rx *= k; ry *= k; x /= k; y /= k; q = 1; }
      double s = (large == positive ? -1 : 1) * Math.Sqrt((1 - q) / q), cx = y * s, cy = -x * s; Point center = style.T.Apply(Mix(a, b, .5) + new Vector(c * rx * cx - n * ry * cy, n * rx * cx + c * ry * cy));
      Vector U = style.T.Axis(c * rx, n * rx), V = style.T.Axis(-n * ry, c * ry);
      double start = Math.Atan2(y - cy, x - cx);
      double sweep = Math.Atan2(-y - cy, -x - cx) - start;
      // Wraps the raw angle difference into (0, 2π) for a positive sweep and into (−2π, 0)
      // otherwise.
      if (positive && sweep < 0) sweep += Math.PI * 2; if (!positive && sweep > 0) sweep -= Math.PI * 2;
      Svg.Check(sweep != 0 && U.Length + V.Length < 1e7, "масштаб дуги вне допустимого диапазона.");
      // The list always holds 1, so the last span ends at the full sweep. The extrema fractions
      // make every span end exactly on an extremum.
      var cuts = new List<double> { 1 }; ArcExtrema(cuts, start, sweep, U.X, V.X); ArcExtrema(cuts, start, sweep, U.Y, V.Y); cuts.Sort();
      // For a circle of radius r, |U|+|V| = 2r, so the chord sag r·step²/8 is 0.00075 mm, half of
      // Tolerance. The step is capped at 0.25 rad.
      double from = start; double step = Math.Min(.25, Math.Sqrt(.012 / (U.Length + V.Length)));
      Func<double, double> speed = t => (Math.Cos(t) * V - Math.Sin(t) * U).Length;
      foreach (double cut in cuts) {
        double to = start + sweep * cut; int pieces = (int)Math.Ceiling(Math.Abs(to - from) / step);
        // The last point is the transformed endpoint b itself, so the next command starts exactly
        // there. A duplicate cut yields zero pieces and adds nothing.
        for (int i = 1; i <= pieces; i++) { double end = from + (to - from) * i / pieces, begin = from + (to - from) * (i - 1) / pieces; page.ExactLength += Integrate(speed, begin, end); AddPoint(cut == 1 && i == pieces ? style.T.Apply(b) : center + Math.Cos(end) * U + Math.Sin(end) * V); }
        from = to;
      }
      stroke.Error = Tolerance;
    }
  }
}
