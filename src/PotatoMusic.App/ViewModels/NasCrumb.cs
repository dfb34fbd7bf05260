namespace PotatoMusic.App.ViewModels;

/// <summary>Path is relative to the share root.</summary>
public sealed record NasCrumb(string Name, string Path);
