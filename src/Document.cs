/*
 * Holds a document's text, name, note, page number, options and attached images; IsImage is true
 * when any image is attached.
 */
using System.Collections.Generic;

public class Document
{
    public string Format = "roscherk/1";
    public string Text = "";
    public string Name = "Новый документ";
    public string Note = "";
    public int Page;
    public Settings Options = new Settings();
    public List<string> Images = new List<string>();
    public bool IsImage() { return Images != null && Images.Count > 0; }
}
