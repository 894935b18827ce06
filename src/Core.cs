/*
 * Turns documents into pen work in two ways. Pdf.Text pulls the text layer of every PDF page
 * through PDFium. Pdf.Trace renders each PDF page, or decodes one photo, into a grey image; Raster
 * then thresholds, thins, links and writes it as an SVG of paths measured in millimetres. All
 * PDFium use goes through EachPage, which holds one process-wide lock and initialises and tears
 * down the library on every call, so no PDFium handle may outlive its callback. Frame maps sheet
 * points through margins, a quarter-turn rotation and the machine's pivot, scale, swap and flips
 * into motor coordinates, and Inverse runs that map backwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public static class Pdf {
  /// <summary>
  /// Digest is compared with the SHA-256 hex of pdfium.dll beside the program; MaxEdge caps the
  /// longest side of any raster in pixels.
  /// </summary>
  const string Library = "pdfium.dll", Digest = "A318C39C137482DC4687C2973B7EC1C27FC1C20253CF2DC31928F922EAB89E8F";
  const DllImportSearchPath Search = DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory;
  const int MaxEdge = 2450;
  /// <summary>
  /// Gate serialises whole PDFium sessions, since each session initialises and destroys the library
  /// inside it.
  /// </summary>
  static readonly object Gate = new object();
  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDF_InitLibrary();
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDF_DestroyLibrary();
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern IntPtr FPDF_LoadMemDocument64(IntPtr buffer, UIntPtr size, IntPtr password);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDF_CloseDocument(IntPtr doc);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern int FPDF_GetPageCount(IntPtr doc);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern uint FPDF_GetDocPermissions(IntPtr doc);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern uint FPDF_GetLastError();
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDF_ClosePage(IntPtr page);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern float FPDF_GetPageWidthF(IntPtr page);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern float FPDF_GetPageHeightF(IntPtr page);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern IntPtr FPDFText_LoadPage(IntPtr page);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern int FPDFText_CountChars(IntPtr text);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern uint FPDFText_GetUnicode(IntPtr text, int i);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDFText_ClosePage(IntPtr text);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern IntPtr FPDFBitmap_Create(int w, int h, int alpha);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern int FPDFBitmap_FillRect(IntPtr image, int x, int y, int w, int h, uint color);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDF_RenderPageBitmap(IntPtr image, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern IntPtr FPDFBitmap_GetBuffer(IntPtr image);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern int FPDFBitmap_GetStride(IntPtr image);
  [DllImport(Library), DefaultDllImportSearchPaths(Search)] static extern void FPDFBitmap_Destroy(IntPtr image);
  static void Check(bool ok, string msg) { if (!ok) throw new InvalidDataException(msg); }
  /// <summary>
  /// Reads the whole file into memory, refusing empty files and files over 48 MB; Read may return
  /// fewer bytes than asked, hence the loop, and a file that shrank meanwhile fails the length
  /// check.
  /// </summary>
  static byte[] Load(string file) {
    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
      Check(stream.Length > 0 && stream.Length <= 48L*1024*1024, "Ожидается непустой файл до 48 МБ.");
      var data = new byte[(int)stream.Length]; int at = 0, got;
      while ((got = stream.Read(data, at, data.Length - at)) > 0) at += got;
      Check(at == data.Length, "Файл изменился при чтении.");
      return data;
    }
  }
  /// <summary>
  /// The file is read before the lock is taken; process gets each page handle with its 1-based
  /// number, and page, document, pin and library are released in reverse order even when process
  /// throws.
  /// </summary>
  static void EachPage(string file, CancellationToken cancel, Action<IntPtr, int> process) {
    cancel.ThrowIfCancellationRequested();
    var data = Load(file);
    while (!Monitor.TryEnter(Gate, 100)) cancel.ThrowIfCancellationRequested();
    try {
      cancel.ThrowIfCancellationRequested();
      var library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Library);
      Check(File.Exists(library), "Рядом с программой отсутствует pdfium.dll. Распакуйте весь архив.");
      // Hashes the pdfium.dll in the program directory and stops unless it equals Digest, before
      // any PDFium function is called.
      using (var verified = File.OpenRead(library)) using (var digest = SHA256.Create())
        Check(BitConverter.ToString(digest.ComputeHash(verified)).Replace("-", "") == Digest,
              "Копия pdfium.dll не совпадает с поставкой. Распакуйте архив заново.");
      FPDF_InitLibrary();
      // The array is pinned because PDFium reads the document from this memory while it is open;
      // the pin is freed only after the document is closed.
      var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
      try {
        var doc = FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (UIntPtr)data.Length, IntPtr.Zero);
        // Error code 4 is reported as a password-protected file, every other failure as an
        // unreadable one.
        if (doc == IntPtr.Zero) throw new InvalidDataException(FPDF_GetLastError() == 4 ? "PDF защищён паролем. Нужна открытая копия." : "Не удалось открыть PDF. Проверьте файл.");
        try {
          // Documents without permission bit 16 are rejected with the copy-forbidden message, for
          // tracing as well as text.
          Check((FPDF_GetDocPermissions(doc) & 16u) != 0, "В документе запрещено копирование.");
          int pages = FPDF_GetPageCount(doc);
          Check(pages > 0 && pages <= 80, "PDF должен содержать от 1 до 80 страниц. Разделите документ.");
          for (int pageIndex = 0; pageIndex < pages; pageIndex++) {
            cancel.ThrowIfCancellationRequested();
            var page = FPDF_LoadPage(doc, pageIndex);
            Check(page != IntPtr.Zero, "Не читается страница PDF " + (pageIndex + 1) + ".");
            try { process(page, pageIndex + 1); }
            finally { FPDF_ClosePage(page); }
          }
        }
        finally { FPDF_CloseDocument(doc); }
      }
      finally { pin.Free(); FPDF_DestroyLibrary(); }
    }
    finally { Monitor.Exit(Gate); }
  }
  /// <summary>
  /// Joins the text of all pages with one blank line between them; a page without text fails the
  /// whole document rather than being skipped.
  /// </summary>
  public static string Text(string file, CancellationToken cancel) {
    var result = new StringBuilder();
    EachPage(file, cancel, (page, number) => {
      var text = FPDFText_LoadPage(page);
      Check(text != IntPtr.Zero, "Невозможно прочесть текст на странице " + number + ". Выберите трассировку.");
      try {
        // The cap is shared across pages: with 499000 characters already collected, a page
        // reporting 2000 is refused.
        int count = FPDFText_CountChars(text); Check(count >= 0 && count <= 500000 - result.Length, "Слишком большой текст. Разделите документ.");
        var pageText = new StringBuilder();
        for (int i = 0; i < count; i++) {
          // Cancellation is checked once every 256 characters.
          if ((i & 255) == 0) cancel.ThrowIfCancellationRequested();
          uint code = FPDFText_GetUnicode(text, i);
          // Zero, out-of-range and lone surrogate values become U+FFFD, which also keeps
          // char.ConvertFromUtf32 from throwing; control codes below 32 other than tab, LF and CR
          // are dropped, and values above 0xFFFF append a surrogate pair.
          if (code == 0 || code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF)) code = 0xFFFD;
          if (code >= 32 || code == 9 || code == 10 || code == 13) pageText.Append(char.ConvertFromUtf32((int)code));
        }
        // Line endings become \n and trailing newlines are cut so pages are separated by exactly
        // one blank line.
        string normal = pageText.ToString().Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
        Check(!string.IsNullOrWhiteSpace(normal), "На странице " + number + " нет текстового слоя. Для сканов и рисунков выберите трассировку.");
        if (number > 1) result.Append("\n\n");
        result.Append(normal);
      }
      finally { FPDFText_ClosePage(text); }
    });
    return result.ToString();
  }
  /// <summary>
  /// Returns one SVG per page; the .pdf extension selects PDFium, and any other file is treated as
  /// a single photo whose type comes from its header bytes.
  /// </summary>
  public static List<string> Trace(string file, CancellationToken cancel) {
    cancel.ThrowIfCancellationRequested();
    var pages = new List<string>();
    if (string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase)) {
      int chars = 0;
      EachPage(file, cancel, (page, number) => {
        var raster = Render(page);
        string svg = raster.Draw(cancel, number); chars += svg.Length;
        // The 12 million limit counts SVG characters across all pages so far, checked after each
        // page.
        Check(chars <= 12000000, "Более 12 млн знаков SVG. Разделите PDF на части.");
        pages.Add(svg);
      });
    }
    else pages.Add(Photo(file).Draw(cancel, 1));
    return pages;
  }
  static Raster Render(IntPtr page) {
    // Page size in points becomes millimetres at 72 points and 25.4 mm per inch.
    double mmW = FPDF_GetPageWidthF(page) * 25.4 / 72, mmH = FPDF_GetPageHeightF(page) * 25.4 / 72;
    Check(mmW > 0 && mmH > 0 && mmW < 5000 && mmH < 5000, "Неверный размер страницы PDF.");
    // scale is pixels per millimetre, at most 8 and small enough to keep the longest side within
    // MaxEdge; for A4, 210 x 297 mm, 2450/297 is about 8.25, so 8 applies and the bitmap is 1680 x
    // 2376.
    double scale = Math.Min(8.0, MaxEdge / Math.Max(mmW, mmH));
    int nx = Math.Max(1, (int)Math.Round(mmW * scale)), ny = Math.Max(1, (int)Math.Round(mmH * scale));
    var image = FPDFBitmap_Create(nx, ny, 0); Check(image != IntPtr.Zero, "Не удалось построить изображение PDF.");
    try {
      // The white fill makes areas the page does not paint read as paper rather than ink.
      Check(FPDFBitmap_FillRect(image, 0, 0, nx, ny, 0xFFFFFFFF) != 0, "Ошибка подготовки PDF.");
      FPDF_RenderPageBitmap(image, page, 0, 0, nx, ny, 0, 9); int stride = FPDFBitmap_GetStride(image); IntPtr buffer = FPDFBitmap_GetBuffer(image);
      // Raster reads pixel (x, y) at (y*nx+x)*4, so rows must be packed at 4 bytes per pixel with
      // no padding.
      Check(stride == nx * 4 && buffer != IntPtr.Zero, "Необычный формат растра PDF.");
      var pixels = new byte[stride * ny]; Marshal.Copy(buffer, pixels, 0, pixels.Length);
      return new Raster(nx, ny, mmW, mmH, pixels, false, 1);
    }
    finally { FPDFBitmap_Destroy(image); }
  }
  /// <summary>
  /// Millimetre size comes from the full pixel count and the DPI, 96 when absent, so downscaling
  /// later does not change the drawing's physical size; only JPEG files have their orientation
  /// read, others use 1.
  /// </summary>
  static Raster Photo(string file) {
    byte[] data = Load(file);
    using (var input = new MemoryStream(data, false)) {
      var options = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
      BitmapDecoder decoder;
      if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8) decoder = new JpegBitmapDecoder(input, options, BitmapCacheOption.Default);
      else if (data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) decoder = new PngBitmapDecoder(input, options, BitmapCacheOption.Default);
      else if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D) decoder = new BmpBitmapDecoder(input, options, BitmapCacheOption.Default);
      else throw new InvalidDataException("Для трассировки выберите PDF, JPG, PNG или BMP.");
      var frame = decoder.Frames[0];
      int width = frame.PixelWidth, height = frame.PixelHeight;
      Check(width > 0 && height > 0 && width <= 16000 && height <= 16000 && (long)width*height <= 50000000L, "Предел для снимка — 50 Мп, не более 16000 пикселей по стороне.");
      int orientation = 1;
      var metadata = frame.Metadata as BitmapMetadata;
      if (metadata != null && decoder is JpegBitmapDecoder && metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
        orientation = Convert.ToInt32(metadata.GetQuery("/app1/ifd/{ushort=274}"), Inv);
      Check(orientation >= 1 && orientation <= 8, "Неверная ориентация JPEG.");
      double mmW = width * 25.4 / (frame.DpiX > 0 ? frame.DpiX : 96), mmH = height * 25.4 / (frame.DpiY > 0 ? frame.DpiY : 96);
      BitmapSource source = frame;
      // A 4000 x 3000 photo gives small = 0.6125 and is scaled to about 2450 x 1838 pixels.
      double small = MaxEdge / (double)Math.Max(width, height);
      if (small < 1) source = new TransformedBitmap(frame, new ScaleTransform(small, small));
      // Bgra32 gives the B, G, R, A byte order that Raster's grey conversion and alpha step
      // expect.
      source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
      width = source.PixelWidth; height = source.PixelHeight;
      var pixels = new byte[width*height*4]; source.CopyPixels(pixels, width*4, 0);
      return new Raster(width, height, mmW, mmH, pixels, true, orientation);
    }
  }
  /// <summary>
  /// Keeps a grey image with a one-pixel border on every side (stride and height include it), so
  /// the neighbour offsets in step stay inside the arrays for every pixel thresholding can mark;
  /// ink flags line pixels and edges holds each pixel's link bits.
  /// </summary>
  sealed class Raster {
    private readonly int stride, height;
    private readonly double mmW, mmH;
    private readonly byte[] gray, ink;
    private readonly byte[] edges;
    private readonly int[] step;
    public Raster(int nx, int ny, double w, double h, byte[] pixels, bool alpha, int orientation) {
      bool sideways = orientation >= 5;
      // Orientations 5 to 8 transpose the image, so stored pixel and millimetre sizes swap.
      mmW = sideways ? h : w; mmH = sideways ? w : h; stride = (sideways ? ny : nx) + 2; height = (sideways ? nx : ny) + 2;
      // step[b] reaches neighbour b clockwise from north: 0 north, 2 east, 4 south, 6 west, odd
      // values diagonal; (b+4)&7 is the opposite direction.
      step = new[] {-stride, 1-stride, 1, 1+stride, stride, stride-1, -1, -stride-1};
      gray = new byte[stride*height]; ink = new byte[gray.Length]; edges = new byte[gray.Length];
      bool flipx = orientation == 2 || orientation == 3 || orientation == 6 || orientation == 7;
      bool flipy = orientation == 3 || orientation == 4 || orientation == 7 || orientation == 8;
      for (int y=0; y<ny; y++) {
        for (int x=0; x<nx; x++) {
          int u = sideways ? y : x, v = sideways ? x : y;
          // stride-3 is the last real column, so a flip maps u to width-1-u; the +1 on storing
          // skips the border.
          if (flipx) u = stride-3-u; if (flipy) v = height-3-v;
          int i = (y*nx+x)*4;
          // The B, G, R weights 29, 150 and 77 sum to 256, so the shift gives a weighted average
          // and +128 rounds it; white stays 255.
          int value = (pixels[i]*29 + pixels[i+1]*150 + pixels[i+2]*77 + 128) >> 8;
          // Composites over white: a fully transparent pixel becomes 255 whatever its colour.
          if (alpha) value = 255-(255-value)*pixels[i+3]/255;
          gray[(v+1)*stride+u+1] = (byte)value;
        }
      }
    }
    // Adaptive threshold: a pixel is ink when it is very dark or clearly darker than its neighbourhood.
    List<int> Threshold(CancellationToken cancel) {
      // sum is an integral image: sum[i] totals grey over interior rows 1..y and columns 1..x,
      // while row and column 0 stay zero; with sides at most MaxEdge+2 the totals stay under about
      // 1.53e9 and cannot overflow int.
      var marks = new List<int>(); var sum = new int[gray.Length];
      for (int y=1; y<height-1; y++) { int row = 0; for (int x=y*stride+1; x<(y+1)*stride-1; x++) { row += gray[x]; sum[x] = sum[x-stride] + row; } }
      // A 1682 x 2378 raster gives 2378/95 = 25, clamped to 24; small images get 5.
      int radius = Math.Max(5, Math.Min(24, Math.Max(stride, height)/95));
      for (int y=1; y<height-1; y++) {
        if ((y & 63) == 0) cancel.ThrowIfCancellationRequested();
        int v0 = Math.Max(0, y-radius-1), v1 = Math.Min(height-2, y+radius);
        for (int x=1; x<stride-1; x++) {
          // Pixels lighter than 222 are never ink.
          int i = y*stride+x, value = gray[i]; if (value > 222) continue;
          int u0 = Math.Max(0, x-radius-1), u1 = Math.Min(stride-2, x+radius);
          // The box covers columns u0+1..u1 and rows v0+1..v1 and shrinks at the edges with its
          // area, so comparing (value+38) times area against the box sum tests value+38 below the
          // local mean without dividing: in a mean of 200, value 150 is ink and 170 is not.
          int mean = sum[v1*stride+u1] - sum[v1*stride+u0] - sum[v0*stride+u1] + sum[v0*stride+u0];
          if (value < 82 || (value+38) * (u1-u0) * (v1-v0) < mean) { ink[i]=1; marks.Add(i); }
        }
      }
      // Fails when 40% or more of the pixels are ink.
      Check(marks.Count < gray.Length*0.4, "Слишком много тёмных областей. Оставьте тёмные линии на светлом фоне.");
      return marks;
    }
    /// <summary>
    /// Packs the ink state of the eight neighbours into bits in step's order.
    /// </summary>
    int Mask(int i) { int m=0; for (int b=0;b<8;b++) if (ink[i+step[b]]==1) m|=1<<b; return m; }
    static int Degree(int m) { int n=0; for(;m!=0;m&=m-1) n++; return n; }
    // Two-subpass thinning down to one-pixel lines.
    void Thin(List<int> points, CancellationToken cancel) {
      var remove = new[]{new bool[256], new bool[256]};
      for (int m=0;m<256;m++) {
        int d=Degree(m); if (d<2 || d>6) continue;
        // rotated keeps a neighbour bit only where the next clockwise neighbour is empty, so one
        // set bit means the ink neighbours form one unbroken arc and deleting the pixel cannot
        // split a line; with 2 to 6 neighbours, line ends and fully interior pixels are kept.
        int rotated=m&~(m>>1|(m&1)<<7); if (Degree(rotated)!=1) continue;
        bool n=(m&1)>0, e=(m&4)>0, s=(m&16)>0, w=(m&64)>0;
        // These are the Zhang–Suen conditions: subpass 0 deletes pixels with east or south empty
        // or both north and west empty, subpass 1 the mirror case, so lines wear from opposite
        // sides in turn and stay centred.
        remove[0][m] = !e||!s||(!n&&!w); remove[1][m] = !n||!w||(!e&&!s);
      }
      var destroy = new List<int>(); long budget = 0;
      bool left;
      // Stops after a round in which neither subpass removed a pixel.
      do {
        left = false;
        for (int pass=0; pass<2; pass++) {
          cancel.ThrowIfCancellationRequested(); budget += points.Count;
          // budget totals pixels scanned over all passes; thick filled areas need many passes and
          // hit the 40 million cap.
          Check(budget < 40000000, "Много сплошных заливок. Для трассировки нужен линейный рисунок.");
          destroy.Clear();
          int keep=0;
          // All masks of a pass are read before any pixel is cleared, so deletions in one pass do
          // not affect each other; survivors are compacted to the front.
          for (int k=0;k<points.Count;k++) { int i=points[k]; if (remove[pass][Mask(i)]) destroy.Add(i); else points[keep++]=i; }
          if (destroy.Count==0) continue;
          foreach (int i in destroy) ink[i]=0;
          points.RemoveRange(keep, points.Count-keep); left=true;
        }
      } while (left);
    }
    /// <summary>
    /// A diagonal link is dropped when either side pixel beside it is ink, so corners pass through
    /// the side pixel; both ends get the same answer (for B north-east of A, A's north and east are
    /// B's west and south), so links are symmetric, which Chain relies on when it clears both ends.
    /// </summary>
    void Link(List<int> points) {
      foreach (int i in points) {
        int m=Mask(i);
        for (int b=1;b<8;b+=2) if ((m & ((1<<(b-1))|(1<<((b+1)&7)))) != 0) m &= ~(1<<b);
        edges[i] = (byte)m;
      }
    }
    void XY(StringBuilder sb, int idx, double shift) {
      // Maps an index to millimetres at the pixel centre: column 1, the first real pixel, lands at
      // 0.5 pixel; shift moves x by a fraction of a pixel.
      double x = ((idx % stride) - .5 + shift) * mmW / (stride-2), y = ((idx / stride) - .5) * mmH / (height-2);
      sb.Append(x.ToString("0.#####", Inv)).Append(' ').Append(y.ToString("0.#####", Inv));
    }
    /// <summary>
    /// Follows and consumes links from i, clearing each link at both ends and writing a vertex only
    /// where direction changes, so straight runs become one segment; it stops at a pixel left with
    /// zero or several links, an end, a junction or the start of a loop.
    /// </summary>
    void Chain(StringBuilder sb, int i) {
      int prev=-1; sb.Append("<path d='M"); XY(sb,i,0);
      // An isolated pixel gets a 0.3-pixel segment so it still draws as a dot.
      if (edges[i]==0) { sb.Append('L'); XY(sb,i,.3); }
      while (edges[i]!=0) {
        int b=0; while ((edges[i]&(1<<b))==0) b++;
        if (prev>=0 && prev!=b) { sb.Append('L'); XY(sb,i,0); }
        edges[i]=(byte)(edges[i]&~(1<<b)); i+=step[b]; edges[i]=(byte)(edges[i]&~(1<<((b+4)&7))); prev=b;
        if (Degree(edges[i])!=1) { sb.Append('L'); XY(sb,i,0); break; }
      }
      sb.Append("'/>");
    }
    /// <summary>
    /// The viewBox equals the size in millimetres, so path coordinates map one to one onto the
    /// sheet.
    /// </summary>
    public string Draw(CancellationToken cancel, int number) {
      var marks=Threshold(cancel); Thin(marks, cancel); Link(marks);
      string w=mmW.ToString("0.######",Inv),h=mmH.ToString("0.######",Inv); var sb=new StringBuilder("<svg xmlns='http://www.w3.org/2000/svg' width='"+w+"mm' height='"+h+"mm' viewBox='0 0 "+w+" "+h+"' fill='none' stroke='#152f58' stroke-width='0.23' stroke-linejoin='round' stroke-linecap='round'>"); int count=0;
      // Pass 0 starts at ends, junctions and isolated dots, skipping plain line pixels and pixels
      // whose links earlier chains consumed; pass 1 takes whatever still has links, which is
      // closed loops of two-link pixels.
      for (int pass=0;pass<2;pass++) for (int k=0;k<marks.Count;k++) { if ((k & 1023)==0) cancel.ThrowIfCancellationRequested(); int start=marks[k]; int d=Degree(edges[start]); if (pass==0 && (d==2 || (d==0 && Mask(start)!=0))) continue; if (pass==1 && d==0) continue;
        // Chains repeat from one start until its links run out, so a junction yields one path per
        // branch; limits are 20000 paths and 5 million characters.
        do { Chain(sb,start); Check(++count<=20000 && sb.Length<5000000, "Слишком сложная трассировка. Уберите клетку, тени и фон."); } while(edges[start]!=0);
      }
      Check(count>0, "На странице "+number+" нет различимых линий. Увеличьте контраст и проверьте фон.");
      return sb.Append("</svg>").ToString();
    }
  }
}

/// <summary>
/// Holds sheet rectangles computed once from one Settings: Target in unrotated sheet coordinates,
/// Paper, Safe and Pivot after Rotate, and Reach and Clamp carried back from the machine through
/// Inverse.
/// </summary>
public sealed class Frame {
  public readonly Settings S;
  public readonly Machine M;
  public readonly Rect Paper, Safe, Target, Reach, Clamp;
  public readonly Point Pivot;
  public Frame(Settings s) {
    // On a verso sheet the left and right margins swap.
    S=s; M=s.Machine; double left=s.Verso?s.Right:s.Left, right=s.Verso?s.Left:s.Right;
    if (left+right>=s.W || s.Top+s.Bottom>=s.H) throw new InvalidDataException("Поля занимают весь лист.");
    Target=new Rect(left, s.Top, s.W-left-right, s.H-s.Top-s.Bottom);
    // Rect built from two corners normalises them, so a turned sheet still gives positive width
    // and height.
    Paper=new Rect(Rotate(new Point(0,0)),Rotate(new Point(s.W,s.H)));
    Safe=new Rect(Rotate(Target.TopLeft),Rotate(Target.BottomRight));
    Pivot=Rotate(new Point(M.AnchorX,M.AnchorY));
    // Reach and Clamp stay Rect.Empty unless M.Active.
    Reach=Clamp=Rect.Empty;
    if (!M.Active) return;
    Reach=new Rect(Inverse(new Point(0,0)),Inverse(new Point(M.W,M.H)));
    if (M.Clamp) Clamp=new Rect(Inverse(new Point(M.BlockX,M.BlockY)),Inverse(new Point(M.BlockX+M.BlockW,M.BlockY+M.BlockH)));
  }
  /// <summary>
  /// With W 210 and H 297, Turn 1 maps (0,0) to (297,0) and (210,297) to (0,210), giving a 297 x
  /// 210 paper; any Turn other than 1 to 3 leaves the point unchanged.
  /// </summary>
  public Point Rotate(Point p) { switch(S.Turn) { case 1:return new Point(S.H-p.Y,p.X); case 2:return new Point(S.W-p.X,S.H-p.Y); case 3:return new Point(p.Y,S.W-p.X); default:return p; } }
  /// <summary>
  /// Scale and offset apply in unrotated coordinates before the turn.
  /// </summary>
  public Point Place(Point p){ return Rotate(new Point(p.X*S.Scale+S.OffsetX,p.Y*S.Scale+S.OffsetY)); }
  /// <summary>
  /// Measures from Pivot, multiplies by M.K, optionally swaps axes, then flips and adds M.X -
  /// M.ToolX and M.Y - M.ToolY.
  /// </summary>
  public Point ToMotor(Point p,bool snap) {
    double dx=(p.X-Pivot.X)*M.K, dy=(p.Y-Pivot.Y)*M.K; if(M.Swap){double t=dx;dx=dy;dy=t;}
    dx=M.X-M.ToolX+(M.FlipX?-dx:dx); dy=M.Y-M.ToolY+(M.FlipY?-dy:dy);
    return new Point(snap?Snap(dx):dx,snap?Snap(dy):dy);
  }
  /// <summary>
  /// Rounds to the nearest multiple of M.Unit, halves away from zero: with Unit 0.5, 1.25 gives
  /// 2.5, then 3, then 1.5.
  /// </summary>
  public double Snap(double x){ return Math.Round(x/M.Unit,MidpointRounding.AwayFromZero)*M.Unit; }
  /// <summary>
  /// Undoes ToMotor in reverse order (offset, flips, M.K, swap) without snapping, so
  /// Inverse(ToMotor(p, false)) returns p up to rounding.
  /// </summary>
  public Point Inverse(Point p) { double dx=(p.X-M.X+M.ToolX)*(M.FlipX?-1:1)/M.K, dy=(p.Y-M.Y+M.ToolY)*(M.FlipY?-1:1)/M.K; Point o=Pivot; return new Point(o.X+(M.Swap?dy:dx),o.Y+(M.Swap?dx:dy)); }
}
