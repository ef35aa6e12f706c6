namespace Dorverex.App.ViewModels;

/// <summary>The editor's tools; the names are what the tool buttons pass to SetToolCommand.</summary>
public enum EditorTool
{
    Select, Arrow, Line, Rect, Ellipse, Pen, Highlighter, Highlight, Text, Callout, Step, Blur, Magnifier, Crop,
}
