/*
 * Wraps a MeltySynth synthesizer as an IInstrument and loads SF2 banks with their preset lists.
 * SoundFontInstrument forwards channel MIDI to the synth and renders stereo blocks into
 * caller-supplied spans. SoundFontBank parses a file on the thread pool and lists its presets
 * sorted by bank, then program. FindDefault checks fixed Linux paths and the app folder before the
 * user's Music/SoundFonts folder, and returns null if none of them holds a file.
 */
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Midi;
using MeltySynth;

namespace BoucleEnScene.Core.Audio;

/// <summary>
/// Internal instrument: a SoundFont2 (SF2) GM bank rendered in real time by MeltySynth.
/// </summary>
public sealed class SoundFontInstrument : IInstrument
{
    private readonly Synthesizer _synth;

    public SoundFontInstrument(SoundFont soundFont, int sampleRate)
    {
        var settings = new SynthesizerSettings(sampleRate)
        {
            BlockSize = 64,
            MaximumPolyphony = 64,
            EnableReverbAndChorus = true,
        };
        _synth = new Synthesizer(soundFont, settings);
    }

    public void Send(MidiMessage message)
    {
        // Only channel messages reach the synth. The status byte is masked to its command nibble
        // because the channel travels separately; for example, 0x93 becomes 0x90 on channel 3.
        if (message.IsChannelMessage)
            _synth.ProcessMidiMessage(
                message.Channel, message.Status & 0xF0, message.Data1, message.Data2);
    }

    public void Render(Span<float> left, Span<float> right) => _synth.Render(left, right);

    /// <summary>
    /// With immediate set to false, sounding voices go through their release instead of being cut
    /// off.
    /// </summary>
    public void AllNotesOff() =>
        _synth.NoteOffAll(immediate: false);

    /// <summary>MIDI messages selecting a bank/program for a channel (for project restore).</summary>
    public static MidiMessage[] ProgramMessages(int channel, int bank, int program) =>
    [
        MidiMessage.ControlChange(channel, 0, bank),
        MidiMessage.ProgramChange(channel, program),
    ];
}

/// <summary>Metadata about one preset of a SoundFont file.</summary>
public sealed record PresetInfo(int Bank, int Program, string Name)
{
    /// <summary>
    /// Programs are shown 1-based and zero-padded. Bank 0, program 0 "Piano" reads "001 Piano",
    /// while bank 128 prefixes "128:".
    /// </summary>
    public override string ToString() => Bank == 0 ? $"{Program + 1:000} {Name}" : $"{Bank}:{Program + 1:000} {Name}";
}

/// <summary>
/// A loaded SoundFont file plus the list of its presets.
/// </summary>
public sealed class SoundFontBank
{
    private SoundFontBank(string path, SoundFont soundFont)
    {
        Path = path;
        SoundFont = soundFont;
        Presets = soundFont.Presets
            .Select(p => new PresetInfo(p.BankNumber, p.PatchNumber, p.Name))
            .OrderBy(p => p.Bank).ThenBy(p => p.Program)
            .ToList();
    }

    public string Path { get; }
    public SoundFont SoundFont { get; }
    public IReadOnlyList<PresetInfo> Presets { get; }

    /// <summary>
    /// Parsing runs on the thread pool, so a bad file faults the returned task rather than throwing
    /// on the caller's thread.
    /// </summary>
    public static Task<SoundFontBank> LoadAsync(string path) =>
        Task.Run(() => new SoundFontBank(path, new SoundFont(path)));

    /// <summary>Look for a default SF2 on the system (Linux soundfont locations).</summary>
    public static string? FindDefault()
    {
        string[] candidates =
        [
            "/usr/share/sounds/sf2/default-GM.sf2",
            "/usr/share/sounds/sf2/FluidR3_GM.sf2",
            "/usr/share/sounds/sf2/TimGM6mb.sf2",
            "/usr/share/soundfonts/default.sf2",
            "/usr/share/soundfonts/FluidR3_GM.sf2",
            System.IO.Path.Combine(AppContext.BaseDirectory, "SoundFonts", "default.sf2"),
        ];
        // Candidates are tried in list order, and the first existing file wins.
        var found = candidates.FirstOrDefault(File.Exists);
        if (found is not null) return found;

        var userDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "SoundFonts");
        // Takes the first .sf2 the enumeration yields, or null if the folder is missing or holds
        // none.
        return Directory.Exists(userDir) ? Directory.EnumerateFiles(userDir, "*.sf2").FirstOrDefault() : null;
    }
}
