using System.Collections.Concurrent;
using System.Diagnostics;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Calendrier de sorties MIDI : retarde les messages de la latence de sortie
/// audio pour qu'ils sonnent en même temps que l'audio.
/// </summary>
/// <remarks>
/// <para>
/// Le son de l'orchestre n'est pas instantané. Les instruments numériques
/// ajoutent à peu près 10 ms et les autres parties pupitre en ajoutent plus. En
/// MIDI, c'est le tampon de l'interface, et non le logiciel, qui garde une note
/// jusqu'à la fin de la période : à 96 kHz avec des blocs de 128, cela
/// représente 1,3 ms, ce qui reste suffisant pour être perceptible. L'essai en
/// direct avait montré que les deux venaient s'ajouter.
/// </para>
/// <para>
/// Émettre le passage avec un retard de la même durée le remet sur l'axe de
/// l'orchestre.
/// </para>
/// </remarks>
public sealed class MidiOutScheduler : IEngineOutput, IDisposable
{
    private readonly MidiPortManager _ports;
    private readonly Thread _thread;
    private long _sequence;

    // Lus sans verrou : la remise de l'horloge a lieu dans l'infrastructure
    // d'écoute de l'interface, qui ne doit pas être retenue par l'envoi des
    // messages dont le calendrier tient le fil toutes les millisecondes.
    private readonly ConcurrentQueue<Item> _incoming = new();
    private readonly PriorityQueue<Item, (long Due, long Sequence)> _queue = new();
    private volatile bool _running = true;
    private volatile string[] _clockOutputs = [];

    /// <summary>
    /// The scheduler thread starts here and runs until Dispose, so the two properties below can be
    /// changed while messages are already queued.
    /// </summary>
    public MidiOutScheduler(MidiPortManager ports, TimeSpan audioLatency)
    {
        _ports = ports;
        AudioLatency = audioLatency;
        _thread = new Thread(Run) { IsBackground = true, Name = "MIDI out scheduler", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>Latence de restitution audio, comprise entre l'interface et la pièce.</summary>
    public TimeSpan AudioLatency { get; set; }

    /// <summary>Correction en millisecondes, positive pour jouer plus tard.</summary>
    public double ExtraOffsetMs { get; set; }

    public IReadOnlyList<string> ClockOutputs { get => _clockOutputs; set => _clockOutputs = [.. value]; }

    /// <summary>
    /// This is computed in Stopwatch ticks. For example, 10 ms of latency plus a 2 ms offset at a
    /// frequency of 10,000,000 gives 120,000 ticks. A negative offset shortens the delay.
    /// </summary>
    private long Delay => (long)((AudioLatency.TotalSeconds + ExtraOffsetMs / 1000) * Stopwatch.Frequency);

    public void SendMidi(Track track, MidiMessage message, long timestamp)
    {
        if (track.OutputPort is { } port) Enqueue(port, message, timestamp);
    }

    public void SendClock(MidiMessage message, long timestamp)
    {
        foreach (var port in _clockOutputs) Enqueue(port, message, timestamp);
    }

    private void Enqueue(string port, MidiMessage message, long timestamp)
        => _incoming.Enqueue(new Item(timestamp + Delay, Interlocked.Increment(ref _sequence), port, message));

    /// <summary>
    /// This runs only on the scheduler thread, which is the only code that touches _queue. The
    /// producers go through _incoming.
    /// </summary>
    private void Run()
    {
        while (_running)
        {
            while (_incoming.TryDequeue(out var item)) _queue.Enqueue(item, (item.Due, item.Sequence));

            long now = Stopwatch.GetTimestamp();
            // Every message that is already due goes out in one pass, ordered by due time and then
            // by sequence.
            while (_queue.TryPeek(out var item, out _) && item.Due <= now)
            {
                _queue.Dequeue();
                // A missing or closed output drops the message, so one port that fails does not
                // stop the loop.
                try { _ports.GetOutput(item.Port)?.Send(item.Message); } catch (Exception) { /* le port a pu s'éteindre */ }
            }

            if (_queue.TryPeek(out var next, out _))
            {
                // When more than 1.5 ms remain, the thread sleeps. When less remains, it spins, so
                // that a coarse sleep does not push the message past its due time.
                double waitMs = (next.Due - Stopwatch.GetTimestamp()) * 1000d / Stopwatch.Frequency;
                if (waitMs > 1.5) Thread.Sleep(1); // l'ordonnanceur Windows n'est précis qu'à ~15–16 ms
                else Thread.SpinWait(200);
            }
            else
            {
                // With nothing pending, the loop still wakes every few milliseconds to pick up new
                // messages from _incoming.
                Thread.Sleep(1);
            }
        }
    }

    public void Dispose()
    {
        _running = false;
        // The wait is bounded, and any messages still queued are dropped.
        _thread.Join(200);
    }

    private readonly record struct Item(long Due, long Sequence, string Port, MidiMessage Message);
}
