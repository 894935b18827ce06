/*
 * Starts the WPF application in either diagnostics mode or the main window. It turns errors into a
 * message box or, under /test or /probe, into an exit code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ru-RU");
        var app = new Application();
        // необработанная ошибка показывается пользователю; при /probe процесс завершается с кодом 5
        app.DispatcherUnhandledException += (o, e) =>
        {
            if (args.Contains("/probe")) { e.Handled = true; app.Shutdown(5); return; }
            e.Handled = true; MessageBox.Show(e.Exception.GetBaseException().Message, "Росчерк · проверьте данные");
        };
        try
        {
            // Diagnostics mode is chosen by the flag or by an executable name containing
            // "diagnos".
            bool diag = args.Contains("/diagnostics") ||
                System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location)
                    .ToLowerInvariant().Contains("diagnos");
            if (diag) { app.Run(Tools.Device(null, true)); return; }
            // The main window comes from the embedded Main.xaml resource, and its icon is drawn
            // from a path geometry.
            var w = (Window)XamlReader.Load(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"));
            var mark = new DrawingImage(new GeometryDrawing(Brushes.Teal, new Pen(Brushes.MidnightBlue, .9),
                Geometry.Parse("M1,22 L5,8 L15,3 L22,10 L17,20 Z M1,22 L12,12 M18,1 L24,7")));
            mark.Freeze(); w.Icon = mark;
            var s = new Studio(w, args);
            app.Run(w);
            // KeepAlive keeps s reachable until Run returns.
            GC.KeepAlive(s);
        }
        catch (Exception ex)
        {
            // Startup failures exit with code 4 under /test or /probe, while unhandled dispatcher
            // errors under /probe exit with 5.
            if (args.Contains("/test") || args.Contains("/probe")) { Environment.ExitCode = 4; return; }
            MessageBox.Show(ex.GetBaseException().Message, "Росчерк");
        }
    }
}
