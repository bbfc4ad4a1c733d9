namespace BoucleEnScene.Core.Session;

/// <summary>How playback is clocked.</summary>
public enum ClockMode { Internal, External }
