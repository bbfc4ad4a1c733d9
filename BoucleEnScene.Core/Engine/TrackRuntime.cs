using BoucleEnScene.Core.Model;

namespace BoucleEnScene.Core.Engine;

/// <summary>
/// État d'une piste visible depuis les autres threads. Les champs volatile s'échangent les commandes et les
/// états d'affichage ; le reste appartient au thread audio et n'est donc pas volatile.
/// </summary>
public sealed class TrackRuntime
{
    public const int None = -1;
    // Capacité du tableau des notes en cours.
    internal const int MaxActiveNotes = 256;

    private volatile int _playingSlot = None;
    private volatile int _pendingSlot = None;
    private volatile bool _pendingStop;
    private volatile bool _recording;
    private long _loopStartTick;
    internal bool PendingRecord;
    internal bool RecordingNewLoop;
    /// <summary>
    /// 8192 is the centre of the 14-bit pitch bend range, meaning no bend.
    /// </summary>
    internal int BendSent = MidiControl.BendCenter;
    /// <summary>Prise de pitch bend en cours.</summary>
    internal readonly CurveTake BendTake = new(MidiControl.PitchBend);
    /// <summary>Pareil, pour la modulation.</summary>
    internal readonly CurveTake ModTake = new(MidiControl.Modulation);
    internal MidiLoop? FinalDue;
    internal FinalBeat? Final;
    internal bool FinalPedalDown;
    internal int FinalTranspose;
    internal int? LoopBend;
    internal int? LoopMod;
    internal int? FinalBend;
    internal int? FinalMod;
    internal int ModSent;
    private volatile MidiLoop? _finalLoop;
    private long _finalStartTick;
    internal string? MixerPort;
    /// <summary>Derniers volume et panoramique envoyés à la console : -1 force le prochain envoi.</summary>
    internal int MixerVolumeSent = -1;
    internal int MixerPanSent = -1;
    /// <summary>Canal de la console qui porte la piste, -1 tant qu'il n'est pas connu.</summary>
    internal int MixerChannel = -1;
    private volatile IInstrument? _instrument;
    /// <summary>
    /// Per-track stereo render buffers of 1024 samples; a render block must not be longer than
    /// this.
    /// </summary>
    internal readonly float[] Left = new float[LiveEngine.MaxBlock];
    internal readonly float[] Right = new float[LiveEngine.MaxBlock];

    internal struct ActiveNote
    {
        public int Pitch;
        public int Channel;
        public long OffTick;
        public long PassEnd;
    }

    internal struct HeldNote
    {
        public bool Active;
        public double StartAbs;
        public double RelStart;
        public int Velocity;
        public long LoopStart;
    }

    internal readonly ActiveNote[] Active = new ActiveNote[MaxActiveNotes];
    /// <summary>Nombre d'entrées utilisées dans <see cref="Active"/>.</summary>
    internal int ActiveCount;
    /// <summary>Valeur de <see cref="ActiveNote.PassEnd"/> qui désigne une note tenue.</summary>
    internal const long HeldTail = -1;
    internal readonly HeldNote[] Held = new HeldNote[128];
    private readonly bool[] _liveKeys = new bool[128];
    private bool _pedalHeld;
    internal bool PedalDown;
    internal bool PedalSent;
    internal MidiLoop? PedalLoop;
    internal double PedalPressedAt;
    internal long PedalLoopStart;
    internal readonly Skip[] Skips = new Skip[64];
    internal int SkipCount;
    internal Loop? FadingLoop;
    internal double FadingLoopStart;
    internal int FadeOutRemaining;
    internal int FadeInRemaining;

    public int PlayingSlot { get => _playingSlot; internal set => _playingSlot = value; }
    public int PendingSlot { get => _pendingSlot; internal set => _pendingSlot = value; }
    public bool PendingStop { get => _pendingStop; internal set => _pendingStop = value; }
    public bool Recording { get => _recording; internal set => _recording = value; }
    /// <summary>
    /// Volatile reads and writes keep the 64-bit start tick readable from other threads.
    /// </summary>
    public long LoopStartTick { get => Volatile.Read(ref _loopStartTick); internal set => Volatile.Write(ref _loopStartTick, value); }
    public MidiLoop? FinalLoop { get => _finalLoop; internal set => _finalLoop = value; }
    public long FinalStartTick { get => Volatile.Read(ref _finalStartTick); internal set => Volatile.Write(ref _finalStartTick, value); }

    /// <summary>Force le renvoi du volume à la console au prochain passage.</summary>
    public void ResendMixer() => Volatile.Write(ref MixerVolumeSent, -1);

    public IInstrument? Instrument
    {
        get => _instrument;
        set => _instrument = value;
    }

    internal void AddPeak(float peak)
    {
        // Keeps the highest peak since the last TakePeak; the read and reset are not atomic with
        // this write.
        if (peak > _peak) _peak = peak;
    }

    public float TakePeak()
    {
        float peak = _peak;
        _peak = 0;
        return peak;
    }

    private float _peak;

    /// <summary>Indique si une note tenue figure parmi les notes en cours.</summary>
    internal bool HasHeldTail()
    {
        for (int i = 0; i < ActiveCount; i++) if (Active[i].PassEnd == HeldTail) return true;
        return false;
    }
    /// <summary>Instantané des touches tenues, un bit par hauteur.</summary>
    public UInt128 LiveKeys
    {
        get
        {
            UInt128 mask = 0;
            // Bit n set means key n is down; 128 keys fill the whole UInt128.
            for (int key = 0; key < 128; key++) if (_liveKeys[key]) mask |= UInt128.One << key;
            return mask;
        }
    }
    /// <summary>
    /// The pitch must be between 0 and 127, otherwise the array index throws.
    /// </summary>
    internal void SetLiveKey(int pitch, bool down) => _liveKeys[pitch] = down;
    internal void ClearLiveKeys() => Array.Clear(_liveKeys);
    public bool PedalHeld { get => _pedalHeld; internal set => _pedalHeld = value; }

    internal struct Skip
    {
        public int Pitch;
        public int Start;
    }

    internal void AddSkip(int pitch, int start)
    {
        // Once 64 skips are stored, further ones are dropped without an error.
        if (SkipCount >= Skips.Length) return;
        Skips[SkipCount++] = new Skip { Pitch = pitch, Start = start };
    }

    internal bool ConsumeSkip(int pitch, int start)
    {
        for (int i = 0; i < SkipCount; i++)
        {
            if (Skips[i].Pitch != pitch || Skips[i].Start != start) continue;
            // Moves the last entry into the freed place, so the order of the skips is not kept.
            Skips[i] = Skips[--SkipCount];
            return true;
        }
        return false;
    }

    public SlotState GetSlotState(int slot, bool hasLoop)
    {
        if (!hasLoop) return SlotState.Empty;
        bool playing = PlayingSlot == slot;
        // A queued slot comes before the other states, even the slot that is playing.
        if (PendingSlot == slot) return PendingRecord ? SlotState.QueuedRecord : SlotState.Queued;
        if (playing && PendingStop) return SlotState.QueuedStop;
        if (playing) return Recording ? SlotState.Recording : SlotState.Playing;
        return SlotState.Stopped;
    }
}

/// <summary>Prise de bend ou de modulation en direct : ticks absolus et valeurs, avec le passage de boucle auquel elle appartient.</summary>
internal sealed class CurveTake(int number)
{
    public const int Capacity = 4096;
    public readonly int Number = number;
    public readonly double[] Ticks = new double[Capacity];
    public readonly int[] Values = new int[Capacity];
    public int Count;
    /// <summary>Boucle et début du passage pendant lequel la prise a été faite.</summary>
    public MidiLoop? Loop;
    public long LoopStart;
}
