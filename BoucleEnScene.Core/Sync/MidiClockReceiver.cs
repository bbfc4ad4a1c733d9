/*
 * Follows an external MIDI clock, setting the engine's tempo and keeping its position aligned.
 * Handle turns Start, Continue and Stop into engine calls and hands each Clock pulse to OnPulse,
 * which measures BPM over a sliding window of timestamps and, while running, checks for drift
 * every 24 pulses. Song Position is only stored here and takes effect at the next Continue.
 */
using System;
using System.Diagnostics;
using BoucleEnScene.Core.Engine;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Sync;

/// <summary>
/// Suit une horloge MIDI externe : mesure le tempo sur les dernières impulsions et recale le
/// moteur sur les messages Start, Continue, Stop et Song Position.
/// </summary>
public sealed class MidiClockReceiver
{
    private const int Window = 24;
    private LiveEngine _engine;
    /// <summary>
    /// Holds Window + 1 = 25 timestamps, so 24 intervals between pulses.
    /// </summary>
    private readonly long[] _pulses;
    private int _pulseCount;
    private long _pulsesSinceStart;
    private long _songPosition;
    private bool _running;

    public MidiClockReceiver(LiveEngine engine)
    {
        _engine = engine;
        _pulses = new long[Window + 1];
    }

    /// <summary>Tempo mesuré sur l'horloge reçue, arrondi au dixième.</summary>
    public double MeasuredBpm { get; private set; }

    public void Handle(MidiMessage message, long timestamp)
    {
        switch (message.Status)
        {
            case MidiMessage.Start:
                _running = true;
                _pulsesSinceStart = 0;
                _songPosition = 0;
                _engine.Stop();
                _engine.StartAt(0d);
                break;
            case MidiMessage.Continue:
                _running = true;
                _pulsesSinceStart = 0;
                _engine.StartAt(_songPosition);
                break;
            case MidiMessage.Stop:
                _running = false;
                _engine.Stop();
                break;
            case MidiMessage.SongPosition:
                // Joins two 7-bit bytes into one 14-bit value: Data1 = 5 and Data2 = 1 give 133,
                // then 133 × 24 = 3192.
                _songPosition = (message.Data1 | (message.Data2 << 7)) * 24L;
                break;
            case MidiMessage.Clock:
                OnPulse(timestamp);
                break;
        }
    }

    private void OnPulse(long timestamp)
    {
        // Fills the buffer first, then shifts it left so the oldest timestamp drops out.
        if (_pulseCount <= Window)
        {
            _pulses[_pulseCount++] = timestamp;
        }
        else
        {
            Array.Copy(_pulses, 1, _pulses, 0, Window);
            _pulses[Window] = timestamp;
        }

        if (_pulseCount > 12)
        {
            var seconds = (double)(_pulses[_pulseCount - 1] - _pulses[0]) / Stopwatch.Frequency;
            // Each interval × 24 gives one beat: 24 intervals over 0.5 s give 0.5 s per beat,
            // which is 120 BPM.
            var bpm = 60d / (seconds / (_pulseCount - 1) * 24d);
            if (bpm > Timing.MinBpm && bpm < Timing.MaxBpm)
            {
                MeasuredBpm = Math.Round(bpm, 1);
                if (Math.Abs(MeasuredBpm - _engine.Bpm) >= 0.1)
                {
                    _engine.SetTempo(MeasuredBpm);
                }
            }
        }

        // Pulses before Start or Continue still measure tempo but do not advance the position.
        if (!_running)
        {
            return;
        }

        _pulsesSinceStart++;
        if (_pulsesSinceStart % 24 == 0 && _engine.IsPlaying)
        {
            double expected = _songPosition + _pulsesSinceStart * Timing.TicksPerClockPulse;
            // If the engine is off by more than 24 ticks, it restarts at the expected position.
            if (Math.Abs(_engine.Position - expected) > 24d)
            {
                _engine.StartAt(expected);
            }
        }
    }
}
