/*
 * Builds a passive snapshot of serial adapters and drawing-software settings as JSON, and renders
 * such a snapshot as a Russian text summary. Collect runs two WMI queries through Scan, then looks
 * for the software folder and reads its settings files through Config. Every string field is
 * reduced to a value matching a fixed pattern, or to the dash. Describe checks the JSON's schema
 * and shape, binds it to Report, and filters every field again with the same patterns before
 * printing. Only WMI queries and bounded file reads are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>Passive Windows and KDraw settings. It never opens a COM port.</summary>
public static class Diagnostics
{
    /// <summary>
    /// Written into every report; Describe rejects JSON carrying any other schema id.
    /// </summary>
    private const string Schema = "Roscherk.PnP.1";
    /// <summary>
    /// Marks any unknown, missing or rejected value; every field starts with it.
    /// </summary>
    private const string None = "—";
    /// <summary>
    /// Limit in characters for the serializer and for text accepted by Describe; 131072 is the 128
    /// KB quoted in the error message.
    /// </summary>
    private const int MaxReport = 131072;

    /// <summary>
    /// One serial adapter candidate; each field is either text that passed its pattern or the dash.
    /// </summary>
    public sealed class Device
    {
        public string Port = None;
        public string VID = None;
        public string PID = None;
        public string Bus = None;
        public string Class = None;
        public string Model = None;
        public string Maker = None;
        public string Version = None;
        public string State = None;
    }

    /// <summary>
    /// Flat snapshot serialized as-is; the bools record which stages finished, and the string
    /// settings hold "true"/"false", filtered text or the dash.
    /// </summary>
    public sealed class Report
    {
        public string SchemaId = Schema;
        public bool DeviceScan;
        public bool DriverScan;
        public bool Truncated;
        public List<Device> Candidates = new List<Device>();
        public bool Suite;
        public string Version = None;
        public string Profile = None;
        public bool ConfigRead;
        public string Port = None;
        public string Baud = None;
        public string Data = None;
        public string Stops = None;
        public string Parity = None;
        public string DTR = None;
        public string RTS = None;
        public string AutoConnect = None;
        public string AutoZero = None;
        public string Api = None;
        public string Up = None;
        public string Down = None;
        public string Origin = None;
        public string ReverseX = None;
        public string ReverseY = None;
        public string Swap = None;
        public string Drive = None;
    }

    /// <summary>
    /// A new serializer per call; the recursion limit of 10 bounds nesting both when reading
    /// settings files and when reading a report back.
    /// </summary>
    private static JavaScriptSerializer Serializer()
    {
        return new JavaScriptSerializer { MaxJsonLength = MaxReport, RecursionLimit = 10 };
    }

    /// <summary>
    /// Returns the value only when the whole string, at most 32 characters, matches expr; e.g.
    /// "COM12" passes the port pattern, while "COM0", "xCOM1" or null become the dash.
    /// </summary>
    private static string Filter(string value, string expr)
    {
        return String.IsNullOrEmpty(value) || value.Length > 32 ||
               !Regex.IsMatch(value, "\\A(?:" + expr + ")\\z") ? None : value;
    }

    /// <summary>
    /// Returns capture group 1 of the first case-insensitive match, upper-cased, or the dash; e.g.
    /// "USB-SERIAL (com5)" with the port pattern gives "COM5".
    /// </summary>
    private static string Pick(string value, string expr)
    {
        Match m = Regex.Match(value ?? "", expr,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : None;
    }

    /// <summary>
    /// Two to four dot-separated parts of up to five digits each, so "3.2.10" passes and "3" fails.
    /// </summary>
    private static string Version(string s) { return Filter(s, @"[0-9]{1,5}(?:\.[0-9]{1,5}){1,3}"); }
    private static string Port(string s) { return Filter(s, "COM[1-9][0-9]{0,3}"); }
    private static string Id(string s) { return Filter(s, "[A-F0-9]{4}"); }
    /// <summary>
    /// Maps only the exact strings produced by Yes; anything else, including the dash, stays the
    /// dash.
    /// </summary>
    private static string Flag(string s) { return s == "true" ? "да" : s == "false" ? "нет" : None; }

    /// <summary>
    /// Checks the lower-cased manufacturer text by substring, first match wins, and returns one of
    /// a fixed set of labels or the dash.
    /// </summary>
    private static string Maker(string name)
    {
        name = (name ?? "").ToLowerInvariant();
        if (name.Contains("wch.cn") || name.Contains("qinhen") || name == "wch") return "WCH";
        if (name.Contains("ftdi")) return "FTDI";
        if (name.Contains("silicon lab")) return "Silicon Labs";
        if (name.Contains("prolific")) return "Prolific";
        if (name.Contains("microsoft")) return "Microsoft";
        return None;
    }

    private static void Scan(Report r)
    {
        // Device IDs are matched case-insensitively, so the driver pass finds candidates whatever
        // case WMI reports.
        Dictionary<string, Device> byId = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        // Results are streamed forward-only: each one is fetched on demand with a 6 second wait,
        // and the collection can be walked only once.
        EnumerationOptions opt = new EnumerationOptions {
            Timeout = TimeSpan.FromSeconds(6), ReturnImmediately = true, Rewindable = false };
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                new ManagementScope(@"root\cimv2"),
                new ObjectQuery("SELECT DeviceID, Name, Manufacturer, PNPClass, Status, Present FROM Win32_PnPEntity WHERE Present=True AND " +
                    "(PNPClass='Ports' OR Name LIKE '%CH340%' OR Name LIKE '%CH341%' OR Name LIKE '%Horus%' OR Name LIKE '%Хорус%' OR Name LIKE '%USB Serial%' OR Name LIKE '%USB-SERIAL%' OR Name LIKE '%CP210%')"),
                opt))
            using (ManagementObjectCollection all = s.Get())
            {
                foreach (ManagementObject o in all)
                using (o)
                {
                    string id = Convert.ToString(o["DeviceID"]);
                    string name = Convert.ToString(o["Name"]);
                    if (String.IsNullOrEmpty(id)) continue;
                    // Only USB-rooted and Bluetooth-rooted device IDs are kept; e.g. an ID
                    // beginning with ACPI\ is skipped even when its class is Ports.
                    bool usb = id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
                               id.StartsWith(@"FTDIBUS\", StringComparison.OrdinalIgnoreCase);
                    bool bt = id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase);
                    if (!usb && !bt) continue;
                    Device d = new Device();
                    d.Bus = usb ? "USB" : "Bluetooth";
                    d.Class = Filter(o["PNPClass"] as string, "Ports|USB|USBDevice|Bluetooth|Modem");
                    d.State = Filter(o["Status"] as string, "OK|Error|Degraded|Unknown");
                    d.Port = Port(Pick(name, @"\b(COM[1-9][0-9]{0,3})\b"));
                    // The second segment of the device ID holds the hardware IDs, e.g.
                    // "VID_12AB&PID_34CD" in "USB\VID_12AB&PID_34CD\5&1"; an ID without a
                    // backslash yields dash IDs.
                    string[] part = id.Split('\\');
                    string hw = part.Length > 1 ? part[1] : "";
                    d.VID = Id(Pick(hw, "VID_([0-9A-F]{4})")); d.PID = Id(Pick(hw, "PID_([0-9A-F]{4})"));
                    // Up to two extra word characters may follow a known chip name, and the match
                    // is upper-cased.
                    d.Model = Pick(name, @"\b(CH340|CH341|CH343|CH9102|CP210[1-9]|FT232|PL2303|HORUS NEO|ХОРУС NEO)\w{0,2}\b");
                    // A device with neither a recognized chip nor a COM number in its name is not
                    // a candidate.
                    if (d.Model == None && d.Port == None) continue;
                    d.Maker = Maker(o["Manufacturer"] as string);
                    // The cap is tested only once a device qualifies, so the 33rd qualifying
                    // device sets Truncated and stops the scan with 32 kept.
                    if (byId.Count >= 32) { r.Truncated = true; break; }
                    byId[id] = d; r.Candidates.Add(d);
                }
            }
            // Set only after the first query is fully walked; an exception leaves it false, and
            // Describe then reports an unfinished PnP poll.
            r.DeviceScan = true;
            // With no candidates the driver query is skipped and DriverScan stays false; Describe
            // mentions this only when candidates exist.
            if (byId.Count == 0) return;
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                new ManagementScope(@"root\cimv2"),
                new ObjectQuery("SELECT DeviceID, DriverVersion FROM Win32_PnPSignedDriver WHERE " +
                    "DeviceClass='PORTS' OR DeviceClass='USB' OR DeviceClass='MODEM' OR DeviceClass='USBDEVICE' OR DeviceClass='BLUETOOTH'"),
                opt))
            using (ManagementObjectCollection drivers = s.Get())
                foreach (ManagementObject o in drivers)
                using (o)
                {
                    Device d;
                    // Drivers whose DeviceID is not a candidate are ignored; a match sets Version
                    // to the filtered driver version.
                    if (byId.TryGetValue(Convert.ToString(o["DeviceID"]), out d))
                        d.Version = Version(o["DriverVersion"] as string);
                }
            r.DriverScan = true;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Accepts only an existing absolute folder on a fixed drive letter. The path must start like
    /// "D:\", contain no further colon and not be a drive root, and no folder up to the root may be
    /// missing or a reparse point. E.g. "D:\tools" passes on a fixed disk, while "C:\",
    /// "\\host\share" and "D:\a:b" fail.
    /// </summary>
    private static bool LocalFolder(string path)
    {
        if (String.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"^[A-Za-z]:[\\/]") ||
            path.IndexOf(':', 2) >= 0) return false;
        string root = Path.GetPathRoot(path);
        if (new DriveInfo(root).DriveType != DriveType.Fixed) return false;
        DirectoryInfo d = new DirectoryInfo(path);
        if (d.Parent == null) return false;
        for (DirectoryInfo current = d; current != null; current = current.Parent)
            if (!current.Exists || ((current.Attributes & FileAttributes.ReparsePoint) != 0))
                return false;
        return true;
    }

    /// <summary>
    /// Returns the file's UTF-8 text without a leading BOM, or empty text when the folder fails
    /// LocalFolder, or the file is absent, a reparse point or over 65536 bytes.
    /// </summary>
    private static string Read(string dir, string file)
    {
        string name = Path.Combine(dir, file);
        if (!LocalFolder(Path.GetDirectoryName(name)) || !File.Exists(name)) return "";
        FileInfo info = new FileInfo(name);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 65536L)
            return "";
        byte[] b;
        // Open exactly once. Do not pre-read the same file through another handle.
        using (FileStream fs = new FileStream(name, FileMode.Open, FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        {
            // One byte larger than the limit, so a file that grew after the length check is
            // caught: reading more than 65536 bytes returns empty text.
            b = new byte[65537];
            int used = 0, n;
            while ((n = fs.Read(b, used, b.Length - used)) > 0) used += n;
            return used > 65536 ? "" : Encoding.UTF8.GetString(b, 0, used).TrimStart('\uFEFF');
        }
    }

    /// <summary>
    /// Empty text, or JSON whose top level is not an object, gives an empty dictionary; malformed
    /// JSON throws from the serializer.
    /// </summary>
    private static Dictionary<string, object> Dict(string json)
    {
        if (String.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
        return Serializer().DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    private static string Field(Dictionary<string, object> d, string key)
    {
        // Missing or null keys give the dash; other values use invariant culture, so the number
        // 2.5 becomes "2.5" in any locale.
        object o; return !d.TryGetValue(key, out o) || o == null ? None : Convert.ToString(o, CultureInfo.InvariantCulture);
    }

    private static string Yes(Dictionary<string, object> d, string key)
    {
        // Only a real JSON boolean counts; the string "true" or a number gives the dash.
        object o; return !d.TryGetValue(key, out o) || !(o is bool) ? None : (bool)o ? "true" : "false";
    }

    private static void Config(string dir, Report r)
    {
        // A folder counts as the install only when it is local and holds kdraw.jar; from then on
        // Suite stays true even if later files are missing.
        if (!LocalFolder(dir) || !File.Exists(Path.Combine(dir, "kdraw.jar"))) return;
        r.Suite = true;
        r.Version = Version(Pick(Read(dir, "version.xml"), "versionName=\"([0-9.]+)\""));
        string sdir = Path.Combine(dir, "settings");
        if (!LocalFolder(sdir)) return;
        r.Api = Yes(Dict(Read(sdir, "GlobalSettings.json")), "enabledApiService");
        // The machine catalog must be a top-level JSON array; otherwise only Suite, Version and
        // Api are filled.
        string cat = Read(sdir, "MachineData[].json");
        if (cat == "") return;
        object[] items = Serializer().DeserializeObject(cat) as object[];
        string name = null;
        if (items == null) return;
        // Exactly one entry may have isDefault true; a second one sets Profile to the dash and
        // stops, so no machine is chosen.
        foreach (object o in items)
        {
            Dictionary<string, object> i = o as Dictionary<string, object>;
            if (i == null || Yes(i, "isDefault") != "true") continue;
            if (name != null) { r.Profile = None; return; }
            name = Field(i, "name"); r.Profile = Filter(Field(i, "type"), "Grbl|ESP32Grbl|Marlin");
        }
        // Stops when there is no default entry, or when its type fell outside the accepted set and
        // became the dash.
        if (name == null || r.Profile == None) return;
        string machine = null;
        // Finds the machine folder by an exact, case-sensitive comparison of subfolder names with
        // the default entry's name.
        foreach (string path in Directory.EnumerateDirectories(sdir))
            if (Path.GetFileName(path) == name) { machine = path; break; }
        if (machine == null || !LocalFolder(machine)) return;
        Dictionary<string, object> m = Dict(Read(machine, "MachineControllerData.json"));
        Dictionary<string, object> p = Dict(Read(machine, "JSSParams.json"));
        Dictionary<string, object> s = Dict(Read(machine, "AxesData.json"));
        Dictionary<string, object> g = Dict(Read(machine, "settings.json"));
        // The controller file is read only for Grbl profiles; otherwise the empty dictionary
        // leaves Drive, Up and Down as dashes.
        Dictionary<string, object> c = r.Profile == "Grbl" ? Dict(Read(machine, "Grbl.json")) : new Dictionary<string, object>();
        r.Port = Port(Field(m, "port")); r.Baud = Filter(Field(m, "baud"), "[1-9][0-9]{2,6}");
        r.Data = Filter(Field(p, "dataBits"), "[5-8]"); r.Parity = Filter(Field(p, "parity"), "[0-4]");
        r.Stops = Filter(Field(p, "stopBits"), "[1-3]"); r.DTR = Yes(p, "setDTR"); r.RTS = Yes(p, "setRTS");
        r.AutoConnect = Yes(g, "autoConnect"); r.AutoZero = Yes(g, "autoSetZero");
        r.Origin = Filter(Field(s, "pos"), "(Left|Right)(Up|Down)|Center");
        r.ReverseX = Yes(s, "xAxeRev"); r.ReverseY = Yes(s, "yAxeRev"); r.Swap = Yes(s, "revxy");
        r.Drive = Filter(Field(c, "type"), "Stepper|Servo");
        // Pen heights are read only for stepper drives; e.g. zOff 5 and zOn -2.5 pass as "5" and
        // "-2.5", while 1234 has too many digits and becomes the dash.
        if (r.Drive == "Stepper")
        {
            r.Up = Filter(Field(c, "zOff"), @"-?[0-9]{1,3}(\.[0-9]{1,4})?");
            r.Down = Filter(Field(c, "zOn"), @"-?[0-9]{1,3}(\.[0-9]{1,4})?");
        }
        // True only when all four core files gave non-empty objects; the controller file has no
        // effect on it.
        r.ConfigRead = m.Count > 0 && p.Count > 0 && s.Count > 0 && g.Count > 0;
    }

    public static string Collect(string optionalSoftwareFolder)
    {
        Report r = new Report();
        // The device scan runs first and catches its own failures, so its results survive any
        // settings failure.
        Scan(r);
        try
        {
            if (!String.IsNullOrWhiteSpace(optionalSoftwareFolder))
                Config(optionalSoftwareFolder, r);
            else
            {
                // Program Files (x86) is tried before Program Files, with the three folder names
                // in order; the first folder that sets Suite ends the search.
                Environment.SpecialFolder[] roots = {
                    Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.ProgramFiles
                };
                foreach (Environment.SpecialFolder root in roots)
                {
                    foreach (string name in new[] { "kdraw(x64)", "kdraw(x86)", "kdraw" })
                    {
                        Config(Path.Combine(Environment.GetFolderPath(root), name), r);
                        if (r.Suite) break;
                    }
                    if (r.Suite) break;
                }
            }
        }
        catch (Exception) { r.ConfigRead = false; }
        // A settings exception, such as malformed JSON, only clears ConfigRead; fields already
        // filled stay in the report.
        return Serializer().Serialize(r);
    }

    public static string Describe(string json)
    {
        Report r;
        Dictionary<string, object> root;
        try
        {
            // Rejects empty or oversized text, and any text mentioning "__type", the key
            // JavaScriptSerializer uses for type hints, before parsing.
            if (String.IsNullOrWhiteSpace(json) || json.Length > MaxReport ||
                json.IndexOf("__type", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new FormatException();
            root = Dict(json);
            // Schema and required keys are checked on the raw object, because a typed bind would
            // silently keep defaults for missing fields.
            if (Field(root, "SchemaId") != Schema || !root.ContainsKey("Candidates") ||
                !root.ContainsKey("DeviceScan"))
                throw new FormatException();
            r = Serializer().Deserialize<Report>(json);
            // The candidate limit matches the scan's cap of 32; a null entry would fail in the
            // printing loop.
            if (r == null || r.SchemaId != Schema || r.Candidates == null ||
                r.Candidates.Count > 32 || r.Candidates.Contains(null)) throw new FormatException();
        }
        catch (Exception)
        {
            // Every validation or parse failure surfaces as this one exception with a user-facing
            // message.
            throw new InvalidDataException("Выберите JSON диагностики «Росчерка» версии 1 до 128 КБ.");
        }
        StringBuilder t = new StringBuilder();
        t.AppendLine("Пассивная диагностика   ·   Снимок Windows и KDraw");
        t.AppendLine("Порты не открывались. Отчёт не даёт разрешения на движение.");
        t.AppendLine();
        if (!r.DeviceScan) t.AppendLine("Windows не завершила опрос PnP. Проверьте службу WMI.");
        if (r.Truncated) t.AppendLine("Показаны первые 32 кандидата.");
        if (r.DeviceScan && r.Candidates.Count == 0) t.AppendLine("Подходящие последовательные устройства не найдены.");
        if (r.Candidates.Count > 1) t.AppendLine("Несколько кандидатов. Устройство автоматически не выбрано.");
        foreach (Device d in r.Candidates)
        {
            // Each stored string is filtered again with the pattern used during collection, so an
            // edited or unexpected value prints as the dash.
            string chip = Filter(d.Model, "CH340|CH341|CH343|CH9102|CP210[1-9]|FT232|PL2303|HORUS NEO|ХОРУС NEO");
            t.AppendLine(String.Format("{0}   ·   {1} {2}   ·   {3} / {4}",
                Port(d.Port), Filter(d.Bus, "USB|Bluetooth"), chip,
                Filter(d.Class, "Ports|USB|USBDevice|Bluetooth|Modem"), Filter(d.State, "OK|Error|Degraded|Unknown")));
            t.AppendLine(String.Format("VID {0}   PID {1}   ·   {2}   ·   драйвер {3}",
                Id(d.VID), Id(d.PID), Filter(d.Maker, "WCH|FTDI|Silicon Labs|Prolific|Microsoft"), Version(d.Version)));
        }
        // Shown only when candidates exist, because an empty scan skips the driver query on
        // purpose.
        if (!r.DriverScan && r.Candidates.Count > 0) t.AppendLine("Версии драйверов прочитаны не полностью.");
        t.AppendLine();
        // Without the install folder, no settings lines are printed.
        if (!r.Suite) t.AppendLine("KDraw не найден. Можно указать локальную папку с kdraw.jar.");
        else
        {
            t.AppendLine("Профиль KDraw " + Version(r.Version) + "   ·   " + Filter(r.Profile, "Grbl|ESP32Grbl|Marlin") + "   ·   " + Filter(r.Drive, "Stepper|Servo"));
            if (!r.ConfigRead) t.AppendLine("Часть настроек недоступна или неизвестна.");
            t.AppendLine(String.Format("{0}   ·   {1} бод   ·   биты данных / чётность / стоп   {2} / {3} / {4}",
                Port(r.Port), Filter(r.Baud, "[1-9][0-9]{2,6}"), Filter(r.Data, "[5-8]"),
                Filter(r.Parity, "[0-4]"), Filter(r.Stops, "[1-3]")));
            t.AppendLine("DTR " + Flag(r.DTR) + "   ·   RTS " + Flag(r.RTS) + "   ·   служба API " + Flag(r.Api));
            t.AppendLine("Автоподключение " + Flag(r.AutoConnect) + "   ·   автоматический ноль " + Flag(r.AutoZero));
            t.AppendLine("Начало " + Filter(r.Origin, "(Left|Right)(Up|Down)|Center") +
                "   ·   инверсия X " + Flag(r.ReverseX) + " / Y " + Flag(r.ReverseY) +
                "   ·   обмен осей " + Flag(r.Swap));
            t.AppendLine("zOff " + Filter(r.Up, @"-?[0-9]{1,3}(\.[0-9]{1,4})?") +
                "   ·   zOn " + Filter(r.Down, @"-?[0-9]{1,3}(\.[0-9]{1,4})?"));
        }
        t.AppendLine();
        t.AppendLine("Тире означает отсутствие подтверждённых данных. Настройки относятся только к программе на ПК.");
        t.AppendLine("Нужны сведения о контроллере Neo, безопасном ходе, начале отсчёта и остановке. См. docs/device.md.");
        return t.ToString();
    }
}
