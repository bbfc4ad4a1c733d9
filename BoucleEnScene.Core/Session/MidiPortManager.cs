using System.Collections.Concurrent;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Noms des ports MIDI apparus ou disparus depuis la dernière lecture.
/// </summary>
public sealed record PortChanges(IReadOnlyList<string> Connected, IReadOnlyList<string> Disconnected)
{
    /// <summary>
    /// This is the shared empty result. Refresh returns its own instance instead.
    /// </summary>
    public static readonly PortChanges None = new([], []);

    public bool Any => Connected.Count > 0 || Disconnected.Count > 0;
    /// <summary>
    /// A name can show up in both lists.
    /// </summary>
    public IEnumerable<string> All => Connected.Concat(Disconnected);
}

/// <summary>
/// Gère les ports MIDI physiques : sélection, ouverture et choix de l'entrée
/// à écouter. Les changements de la machine y sont relevés et appliqués aux
/// ports, sans que le musicien ait à appuyer sur un bouton.
/// </summary>
/// <remarks>
/// Les ports sont retrouvés par leur nom. C'est approximatif (deux interfaces
/// peuvent porter le même nom), mais c'est la seule attache que les outils
/// usuels offrent.
/// </remarks>
public sealed partial class MidiPortManager : IDisposable
{
    private Func<string, bool>? _listenTo;
    /// <summary>
    /// This holds every input and output port seen at the last Refresh, and it is swapped under
    /// _lock.
    /// </summary>
    private HashSet<MidiPortInfo> _known;
    private readonly object _lock = new();
    private readonly Dictionary<string, IMidiInput> _inputs = new();
    /// <summary>
    /// A null value records an output that could not be opened. It stays cached until Rescan or
    /// Refresh removes it, so each send does not try to open it again.
    /// </summary>
    private readonly Dictionary<string, IMidiOutput?> _outputs = new();

    // Écrite par l'infrastructure d'écoute de l'interface, lue ici.
    private readonly ConcurrentQueue<Func<MidiPortInfo, bool>> _bounced = new();
    private HashSet<string> _wantedInputs = new();

    public MidiPortManager(IMidiBackend backend)
    {
        Backend = backend;
        _known = new HashSet<MidiPortInfo>();
        foreach (var port in InputPorts()) _known.Add(port);
        foreach (var port in OutputPorts()) _known.Add(port);
        // Each predicate marks ports that the backend has dropped and restored. They build up here
        // until the next Refresh.
        backend.PortsChanged += _bounced.Enqueue;
    }

    public IMidiBackend Backend { get; }

    public event Action<string, MidiMessage, long>? MessageReceived;
    public event Action<string>? Error;

    public IReadOnlyCollection<string> OpenInputs { get { lock (_lock) return _inputs.Keys.ToList(); } }

    /// <summary>Ouvre les ports voulus et ferme les autres. Les entrées non voulues sont libérées.</summary>
    public void SetInputs(IEnumerable<string> names)
    {
        // Empty names are ignored, and duplicate names collapse into one.
        var wanted = names.Where(n => !string.IsNullOrEmpty(n)).ToHashSet();
        lock (_lock)
        {
            _wantedInputs = wanted;
            // Choosing explicit inputs cancels ListenToAll, so SyncInputs no longer rebuilds the
            // wanted set from the accept filter.
            _listenTo = null;
        }
        SyncInputs(InputPorts(), _ => false);
    }

    /// <summary>Ouvre toutes les entrées retournées par <paramref name="accept"/>. Les entrées nouvelles sont créées au besoin.</summary>
    public void ListenToAll(Func<string, bool> accept)
    {
        lock (_lock) _listenTo = accept;
        SyncInputs(InputPorts(), _ => false);
    }

    /// <summary>
    /// Relit les ports de la machine, se débarrasse des ports que l'infrastructure
    /// d'écoute a abandonnés, et rouvre ce qui le méritait. Renvoie les noms
    /// apparus et disparus.
    /// </summary>
    public PortChanges Refresh()
    {
        var inputs = InputPorts();
        var outputs = OutputPorts();

        // Every pending predicate is drained at once, so each bounce is handled by exactly one
        // Refresh.
        var bounced = new List<Func<MidiPortInfo, bool>>();
        while (_bounced.TryDequeue(out var predicate)) bounced.Add(predicate);

        var now = new HashSet<MidiPortInfo>();
        foreach (var port in inputs) now.Add(port);
        foreach (var port in outputs) now.Add(port);

        // Un port rebondi est lu comme réapparu : c'est le but.
        HashSet<MidiPortInfo> before;
        // Replacing _known under the lock means that two overlapping Refresh calls never both
        // compare against the same snapshot.
        lock (_lock) { before = _known; _known = now; }

        // A port that has bounced counts as connected even if its info did not change, so it gets
        // reopened below.
        var connected = now
            .Where(p => !before.Contains(p) || bounced.Any(b => b(p)))
            .Select(p => p.Name).Distinct().ToList();
        // A name is only reported as gone if no port with that name remains. A device that came
        // back under a new id therefore shows up as connected only.
        var disconnected = before
            .Where(p => !now.Contains(p))
            .Select(p => p.Name).Distinct()
            .Where(name => now.All(p => p.Name != name))
            .ToList();

        var changes = new PortChanges(connected, disconnected);
        // When nothing changed, the open ports are left alone.
        if (!changes.Any) return changes;

        SyncInputs(inputs, port => bounced.Any(p => p(port)));
        ForgetOutputs(outputs, port => bounced.Any(p => p(port)));
        return changes;
    }

    /// <summary>
    /// Ferme les entrées disparues, garde le port que les messages suivent
    /// sous son nouvel identifiant, et ouvre les voulues encore absentes.
    /// </summary>
    private void SyncInputs(IReadOnlyList<MidiPortInfo> available, Func<MidiPortInfo, bool> bounced)
    {
        lock (_lock)
        {
            // In listen-to-all mode, the wanted set is rebuilt from the ports currently available
            // every time.
            if (_listenTo is { } accept)
                _wantedInputs = available.Select(p => p.Name).Where(accept).ToHashSet();

            foreach (var (name, input) in _inputs.ToList())
            {
                var port = available.FirstOrDefault(p => p.Name == name);
                // An input is closed if it is no longer wanted, if it vanished, if its name now
                // maps to a different id, or if it bounced. In the last two cases it is reopened
                // by the loop below.
                if (!_wantedInputs.Contains(name) || port is null || port.Id != input.Port.Id || bounced(port))
                {
                    // The handler is detached before the port is closed, so a late message from a
                    // closing port is not forwarded.
                    input.MessageReceived -= OnMessage;
                    Close(input);
                    _inputs.Remove(name);
                }
            }
            foreach (var name in _wantedInputs.Where(n => !_inputs.ContainsKey(n)))
            {
                var port = available.FirstOrDefault(p => p.Name == name);
                // A wanted input that is not present stays wanted. It opens on a later sync once
                // it appears.
                if (port is null) continue;
                try
                {
                    var input = Backend.OpenInput(port);
                    input.MessageReceived += OnMessage;
                    _inputs[name] = input;
                }
                catch (Exception ex)
                {
                    // A failed open is only reported. The name stays out of _inputs, so the next
                    // sync tries again.
                    Error?.Invoke($"Entrée MIDI « {name} » : {ex.Message}");
                }
            }
        }
    }

    private void ForgetOutputs(IReadOnlyList<MidiPortInfo> available, Func<MidiPortInfo, bool> bounced)
    {
        lock (_lock)
        {
            foreach (var (name, output) in _outputs.ToList())
            {
                var port = available.FirstOrDefault(p => p.Name == name);
                // Dropping an entry makes the next GetOutput look the port up again by name and
                // reopen it.
                if (output is null || port is null || port.Id != output.Port.Id || bounced(port))
                {
                    if (output is not null) Close(output);
                    _outputs.Remove(name);
                }
            }
        }
    }

    private static void Close(IDisposable port)
    {
        try { port.Dispose(); } catch (Exception ex) { ErrorLog.Write("Fermeture d'un port MIDI", ex); }
    }

    private void OnMessage(IMidiInput source, MidiMessage message, long timestamp)
    {
        // An exception from a subscriber is logged and reported, so it never reaches the backend's
        // listening thread.
        try { MessageReceived?.Invoke(source.Port.Name, message, timestamp); }
        catch (Exception ex)
        {
            ErrorLog.Write($"Message MIDI de « {source.Port.Name} »", ex);
            Error?.Invoke($"Erreur sur un message MIDI de « {source.Port.Name} » : {ex.Message}");
        }
    }

    public IMidiOutput? GetOutput(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        lock (_lock)
        {
            if (_outputs.TryGetValue(name, out var output)) return output;
            var port = OutputPorts().FirstOrDefault(p => p.Name == name);
            // The open happens under the lock, so concurrent senders cannot open the same port
            // twice.
            try { output = port is null ? null : Backend.OpenOutput(port); }
            catch (Exception ex) { Error?.Invoke($"Sortie MIDI « {name} » : {ex.Message}"); output = null; }
            _outputs[name] = output;
            return output;
        }
    }

    /// <summary>Oublie les sorties qui n'avaient pu être ouvertes, pour réessayer au prochain envoi.</summary>
    public void Rescan()
    {
        lock (_lock)
        {
            // Les sorties qui n'étaient pas ouvertes ont pu le devenir entre-temps.
            foreach (var name in _outputs.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList()) _outputs.Remove(name);
        }
    }

    private IReadOnlyList<MidiPortInfo> Safe(Func<IReadOnlyList<MidiPortInfo>> list)
    {
        try { return list(); }
        catch (Exception ex) { Error?.Invoke(ex.Message); return Array.Empty<MidiPortInfo>(); }
    }

    public void Dispose()
    {
        // The handler is detached before the backend is disposed, so no bounce is queued during
        // teardown.
        Backend.PortsChanged -= _bounced.Enqueue;
        lock (_lock)
        {
            foreach (var i in _inputs.Values) Close(i);
            foreach (var o in _outputs.Values) if (o is not null) Close(o);
            _inputs.Clear();
            _outputs.Clear();
        }
        Backend.Dispose();
    }
}
