namespace Dorverex.App.Views;

/// <summary>What a ZoomIt overlay is doing: magnifying, drawing, typing or timing a break.</summary>
public enum ZoomItMode { Zoom, Draw, Type, Break }
