namespace BoucleEnScene.Core.Model;

/// <summary>Instrument played by a MIDI track: the internal SoundFont synth or an external MIDI port.</summary>
public enum InstrumentKind
{
    /// <summary>
    /// Internal is default(InstrumentKind).
    /// </summary>
    Internal,
    External,
}

/// <summary>Grid a launch is snapped to.</summary>
public enum LaunchQuantization
{
    /// <summary>Launch right away.</summary>
    None,
    /// <summary>On the next quarter note.</summary>
    Beat,
    Bar,
    TwoBars,
    FourBars,
}

public enum TrackKind
{
    Midi,
    Audio,
}

/// <summary>
/// Warp is default(WarpMode). WarpService only stretches loops set to Warp.
/// </summary>
public enum WarpMode
{
    /// <summary>Audio plays back at the session tempo (time-stretched).</summary>
    Warp,
    /// <summary>Audio plays back at its original tempo.</summary>
    Repitch,
}

public enum DemoStyle
{
    PopRock,
    Funk,
    Electro,
    Jazz,
}
