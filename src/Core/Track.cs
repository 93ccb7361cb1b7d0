namespace PC2TV.Core;

/// <summary>An audio-language or subtitle track the receiver can switch to.</summary>
public sealed record Track(string Id, string Label, bool Selected);
