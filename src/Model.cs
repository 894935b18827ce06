/*
 * Plain data holders for handwriting plots: glyph shapes with their advance, page, lettering and
 * machine settings, the strokes a plan produces, and a per-page record of strokes, counts, length
 * and warnings. The only logic is Settings.Copy.
 */
using System.Collections.Generic;
using System.Windows;

public class Glyph
{
    // glyph strokes as lists of points
    public List<List<Point>> Lines = new List<List<Point>>();
    public double Advance = 3.5;
}
public class Settings
{
    public double W = 135, H = 190;                 // sheet size, mm
    public double Left = 5, Right = 10, Top = 5, Bottom = 5;
    public double Pen = 0.23;                       // lead diameter, mm
    public double Grid = 5;                         // ruling cell, mm
    public double First = 6, Step = 2;              // first baseline, spacing
    public double Size = 3;                         // letter height, mm
    public double Indent;
    public bool Connect = true;                     // joins between strokes
    public bool Variants = true;
    public int Seed = 43;
    /// <summary>
    /// Each key maps to a list of glyphs, so one key can hold several.
    /// </summary>
    public Dictionary<string, List<Glyph>> Custom = new Dictionary<string, List<Glyph>>();
    public string Profile = "Моя тетрадь";
    public double Slant, Tracking;                  // off by default
    public bool Optimize = true;                    // reorder strokes, fewer travel moves
    public double Scale = 1;
    public bool Verso;
    public bool GridLines;                          // draw the ruling behind the ink
    public double OffsetX;
    public double OffsetY;
    public int Turn;                                // 0..3 turns by ninety degrees
    public Machine Machine = new Machine();
    public Settings Copy()
    {
        // MemberwiseClone copies fields shallowly, so the copy shares the Machine instance and the
        // Custom dictionary with the original, and changing either through the copy changes the
        // original too.
        return (Settings)MemberwiseClone();
    }
}
/// <summary>
/// How the machine and the page are arranged for a plan: which way the
/// axes point, and where the pen is. Everything is in millimetres.
/// </summary>
public class Machine
{
    public bool Active;
    public double W = 240, H = 240;         // travel, as the controller reports it
    public double X = 20, Y = 20;
    public double Unit = 0.01;
    public double K = 1.0;
    public double Margin = 2.0;             // safety distance from the travel limits
    public double Uncertainty = 0.2;
    public bool FlipX, FlipY, Swap, Clamp;
    public double AnchorX, AnchorY;
    public double ToolX, ToolY;
    public double Spine;
    public double Book;
    public double Lift;
    public double ClipHeight;
    public double HomeX = 9, HomeY = 9;
    public double ParkX = 9, ParkY = 9;     // where the pen waits between pages
    public double BlockX = 60, BlockY = 40;
    public double BlockW = 30, BlockH = 5;
    public int Revision = 1;
}
/// <summary>
/// A run of points drawn with one pen width.
/// </summary>
public class Stroke
{
    /// <summary>
    /// InkPlayback treats P[0] as the end of a pen-up travel and each later point as a drawn
    /// segment. It reads P[0] of every stroke it reaches, so a routed stroke needs at least one
    /// point.
    /// </summary>
    public List<Point> P = new List<Point>();
    /// <summary>
    /// Same default as Settings.Pen. InkPlayback compares widths exactly, so strokes of equal width
    /// must hold the identical value to share one run.
    /// </summary>
    public double Width = 0.23;
    public string Group = "";
    public bool Join = true;
    public double Error;
    public int Line;
}

public class InkPage
{
    public double W, H;
    public int Elements, Rows, Start, End;
    public double ExactLength;      // millimetres
    public double Remaining;
    public List<Stroke> Paths = new List<Stroke>();
    public List<string> Warnings = new List<string>();
    public Dictionary<string, int> Commands = new Dictionary<string, int>();
}
