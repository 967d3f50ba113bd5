namespace VelbeTia.Models;

/// <summary>One time window of the recording, in milliseconds from the start of the file.</summary>
public sealed record Frame(double StartMs, double DurationMs, string Label);
