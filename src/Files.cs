/*
 * Loads input files into a Document, checks settings, writes files atomically and renders a
 * checked route as SVG. Load picks a reader by file extension, then always runs Validate on the
 * resulting options and applies the 200,000-character text cap, so every loaded document passes
 * the same checks. Draft and Notebook both sit under the shared Home folder. Export refuses a
 * route unless its Valid flag is set and its stored Hash still equals what Seal() returns now, so
 * a route has to be checked again after any change before it can be exported.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

public static class Files {
 public static string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Roscherk");
 public static string Draft{get{return Path.Combine(Home,"draft.ros");}}
 public static string Notebook{get{return Path.Combine(Home,"profile.json");}}
 public static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=56000000,RecursionLimit=30};}
 /// <summary>
 /// Deep copy by JSON round-trip, so the copy keeps only what the serializer writes and reads back,
 /// under the same limits.
 /// </summary>
 public static T Clone<T>(T obj){return Json().Deserialize<T>(Json().Serialize(obj));}
 /// <summary>
 /// The limit is compared with the file size in bytes before reading; the throwing UTF-8 decoder
 /// makes invalid byte sequences fail instead of turning into replacement characters.
 /// </summary>
 public static string Read(string path,int limit=56000000){if(new FileInfo(path).Length>limit)throw new InvalidDataException("Слишком большой файл. Разделите его на части.");return File.ReadAllText(path,new UTF8Encoding(false,true));}
 /// <summary>
 /// Content goes to a uniquely named temp file in the target folder and is then swapped in by
 /// Replace, or by Move for a new file, so an interrupted write leaves the old file whole; finally
 /// removes the temp only if the swap did not consume it.
 /// </summary>
 public static void Atomic(string path,string content){var item=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(item));var tmp=item+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,content,new UTF8Encoding(false,true));if(File.Exists(item))File.Replace(tmp,item,null);else File.Move(tmp,item);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// Negated comparisons make NaN fail both tests, so NaN is rejected, not passed.
 /// </summary>
 public static void Range(double n,double lo,double hi,string name){if(!(n>=lo)||!(n<=hi))throw new InvalidDataException(name+" — укажите значение от "+lo+" до "+hi+".");}
 public static void Validate(Settings s){if(s==null||s.Machine==null||s.Custom==null||s.Profile==null)throw new InvalidDataException("Неверный профиль.");
  Range(s.W,20,1500,"Ширина");Range(s.H,20,1500,"Высота");foreach(var each in new[]{s.Left,s.Right,s.Top,s.Bottom,s.Indent})Range(each,0,1500,"Отступ");Range(s.Grid,1,50,"Сетка");Range(s.First,0,150,"Первая строка");Range(s.Step,.25,20,"Интервал");Range(s.Size,1,20,"Буквы");Range(s.Pen,.03,5,"След пера");Range(s.Scale,.001,1000,"Масштаб");Range(s.Turn,0,3,"Поворот");Range(s.Slant,-35,35,"Наклон");Range(s.Tracking,-1,15,"Промежуток");Range(s.OffsetX,-100000,100000,"Сдвиг X");Range(s.OffsetY,-100000,100000,"Сдвиг Y");
  // Example: W=210 with Left=Right=20 gives a 170 mm text width, which passes because 40 < 209;
  // Indent must stay below that width, and Top+Bottom+First below H.
  if(s.Left+s.Right>=s.W-1||s.Top+s.Bottom+s.First>=s.H||s.Indent>=s.W-s.Left-s.Right)throw new InvalidDataException("Уменьшите отступы или высоту первой строки.");
  // Every public double field of Machine is held to ±10000 through reflection, so new fields are
  // covered; the next line narrows chosen fields further.
  var m=s.Machine;foreach(FieldInfo f in typeof(Machine).GetFields())if(f.FieldType==typeof(double))Range((double)f.GetValue(m),-10000,10000,"Параметр стенда");
  foreach(var each in new[]{m.Margin,m.Uncertainty,m.Spine,m.Book,m.Lift,m.ClipHeight})Range(each,0,1000,"Запас или высота");foreach(var each in new[]{m.W,m.H,m.BlockW,m.BlockH})Range(each,.1,10000,"Габариты");Range(m.Unit,.000001,10,"Шаг");Range(m.K,.01,100,"Коэффициент");
  // Each key must be one character with 1–32 glyph variants, and each stroke needs at least two
  // points; count adds up points across all glyphs, capped at 50,000 in total.
  int count=0;foreach(var entry in s.Custom){if(entry.Key.Length!=1||entry.Value==null||entry.Value.Count>32||entry.Value.Count==0)throw new InvalidDataException("Повреждён набор букв.");foreach(var g in entry.Value){if(g==null||g.Lines==null||g.Lines.Count==0)throw new InvalidDataException("Нет штрихов.");Range(g.Advance,.3,25,"Шаг символа");foreach(var line in g.Lines){if(line==null||line.Count<2||(count+=line.Count)>50000)throw new InvalidDataException("Проверьте число точек почерка.");foreach(var p in line){Range(p.X,-20,30,"X");Range(p.Y,-25,25,"Y");}}}}
 }
 public static Document Load(string path,Settings options,bool trace,CancellationToken cancel){
  // For .ros the deserialized project replaces d, so its own Options are validated, not the ones
  // passed in.
  var d=new Document{Options=options,Name=Path.GetFileName(path)};switch(Path.GetExtension(path).ToLowerInvariant()){
  // The raw-text check rejects other JSON before deserializing.
  case ".ros":{string s=Read(path);if(!s.Contains("\"roscherk/1\""))throw new InvalidDataException("Неизвестный формат проекта.");d=Json().Deserialize<Document>(s);if(d==null||d.Format!="roscherk/1"||d.Images==null||d.Images.Count>120||d.Text==null||d.Name==null)throw new InvalidDataException("Проверьте проект.");break;}
  case ".txt":d.Text=Read(path,2000000);break;
  case ".svg":d.Images.Add(Read(path,16777216));break;
  case ".docx":d.Text=Word(path,cancel);d.Note="DOCX · абзацы и простые таблицы. Проверьте формулы, рисунки и разбиение строк. Стили исходника не переносятся.";break;
  case ".pdf":if(trace){d.Images=Pdf.Trace(path,cancel);d.Note="Трассировка · проверьте масштаб и лишние штрихи на каждой странице перед экспортом.";}else{d.Text=Pdf.Text(path,cancel);d.Note="PDF · извлечён текст. Для рисунков или сканов откройте файл ещё раз в режиме трассировки.";}break;
  case ".jpg":case ".jpeg":case ".png":case ".bmp":d.Images=Pdf.Trace(path,cancel);d.Note="Трассировка · проверьте масштаб и лишние штрихи на каждой странице перед экспортом.";break;
  default:throw new InvalidDataException("Поддерживаются ROS, UTF-8 TXT, DOCX, PDF, SVG, PNG, BMP и JPG.");}
  Validate(d.Options);if(d.Text.Length>200000)throw new InvalidDataException("Разделите текст на части до 200 000 символов.");return d;
 }
 /// <summary>
 /// The compressed file is capped at 64 MiB (64L&lt;&lt;20) and the unpacked document.xml at
 /// 12,000,000 bytes.
 /// </summary>
 static string Word(string file,CancellationToken token){if(new FileInfo(file).Length>64L<<20)throw new InvalidDataException("Большой DOCX, сохраните текст отдельно.");
  using(var zip=ZipFile.OpenRead(file)){var entry=zip.GetEntry("word/document.xml");if(entry==null||entry.Length>12000000)throw new InvalidDataException("Проверьте формат DOCX и размер документа.");
  using(var stream=entry.Open())using(var xml=XmlReader.Create(stream,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=12000000})){
   // Matches by local name, so namespace prefixes do not matter: t gives its text, a tab (not a
   // tab stop under tabs) four spaces, a br with any attribute valued page a form feed, other br CRLF.
   var body=XDocument.Load(xml).Root.Elements().First(a=>a.Name.LocalName=="body");var output=new StringBuilder();Func<XElement,string> cell=node=>string.Concat(node.Descendants().Select(a=>a.Name.LocalName=="t"?a.Value:a.Name.LocalName=="tab"&&a.Parent.Name.LocalName!="tabs"?"    ":a.Name.LocalName=="br"?(a.Attributes().Any(t=>t.Value=="page")?"\f":"\r\n"):""));
   // Only top-level paragraphs and tables are read; each table row becomes one line with cells
   // joined by "  |  ", and cancellation is checked per body element.
   foreach(var child in body.Elements()){token.ThrowIfCancellationRequested();if(child.Name.LocalName=="tbl"){foreach(var row in child.Elements().Where(a=>a.Name.LocalName=="tr"))output.AppendLine(string.Join("  |  ",row.Elements().Where(a=>a.Name.LocalName=="tc").Select(cell)));}else if(child.Name.LocalName=="p")output.AppendLine(cell(child));}return output.ToString().TrimEnd('\r','\n');}}
 }
 /// <summary>
 /// Invariant culture and at most nine decimals without trailing zeros: 12.5000 becomes "12.5", 3.0
 /// becomes "3".
 /// </summary>
 public static string Num(double x){return x.ToString("0.#########",CultureInfo.InvariantCulture);}
 public static string Export(Route q){if(!q.Valid||q.Hash!=q.Seal())throw new InvalidOperationException("Проверьте маршрут заново.");var w=Num(q.F.Paper.Width);var h=Num(q.F.Paper.Height);var b=new StringBuilder();
  // Width, height and viewBox use the same numbers, so one user unit equals one millimetre.
  b.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" data-join=\"false\" width=\""+w+"mm\" height=\""+h+"mm\" viewBox=\"0 0 "+w+" "+h+"\" fill=\"none\" stroke=\"#102e68\" stroke-linecap=\"round\" stroke-linejoin=\"round\">\n");
  // Each ink stroke becomes one path: M at its first point, then L for each further point, with
  // its own stroke width.
  foreach(var each in q.Ink){b.Append("<path stroke-width=\"").Append(Num(each.Width)).Append("\" d=\"M");for(int i=0;i<each.P.Count;i++){if(i>0)b.Append(" L");b.Append(Num(each.P[i].X)).Append(' ').Append(Num(each.P[i].Y));}b.Append("\"/>\n");}
  return b.Append("</svg>").ToString();
 }
}
