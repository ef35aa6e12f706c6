namespace Dorverex.Core.I18n;

/// <summary>UI language.</summary>
public enum Lang { Hu, En }
