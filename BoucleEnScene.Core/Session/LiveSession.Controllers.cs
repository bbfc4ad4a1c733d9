using System.Text.Json;
using System.Text.RegularExpressions;
using BoucleEnScene.Core.Audio;
using BoucleEnScene.Core.Control;
using BoucleEnScene.Core.IO;
using BoucleEnScene.Core.Mapping;
using BoucleEnScene.Core.Model;
using BoucleEnScene.Midi;

namespace BoucleEnScene.Core.Session;

/// <summary>
/// Associations des contrôleurs : apprentissage, édition, déplacement, branchement,
/// fichier des associations par défaut et reprise des anciens formats.
/// </summary>
public sealed partial class LiveSession
{
    /// <summary>Tient les associations OSC «générales», qui ne sont rattachées à aucun appareil.</summary>
    public const string OscDeviceName = "OSC";

    // ------------------------------------------------------ Edition des associations

    public event Action? AssociationsChanged;

    /// <summary>Association créée par l'apprentissage.</summary>
    public event Action<LearnedAssociation>? AssociationLearned;

    /// <summary>Touche du clavier de l'ordinateur, en fonctionnement comme source d'associations.</summary>
    public const string ComputerKeyboard = "Clavier de l'ordinateur";

    /// <summary>Associe un contrôle MIDI reçu pendant l'apprentissage, et l'indique.</summary>
    private void Learn(string port, MidiMessage message, LearnTarget target)
    {
        // Un réglage continu attend un potentiomètre ou un fader : une note n'y aurait pas de valeur.
        if (target.IsContinuous && !message.IsControlChange)
        {
            // A note carries no continuous value, so the learning round stays open: LearnTarget is
            // left set and the next knob or fader is still taken.
            Message?.Invoke("Ce réglage s'associe à un potentiomètre ou un fader : tournez-en un.");
            return;
        }

        // Le fichier de contrôleur qui tient le port.
        var controller = Surfaces.OfType<MappedSurface>().FirstOrDefault(s => s.OwnsInput(port))?.Controller;
        // The key separates notes from control changes, so a note and a CC with the same channel
        // and number are two different elements.
        var key = new MidiKey(message.IsControlChange, message.Channel, message.Data1);
        // Un potentiomètre déjà connu comme sans fin le reste dans l'association apprise.
        bool endless = target.IsContinuous && controller is not null && IsEndless(controller, key);
        // endless is always false for a non-continuous target, and when no controller file owns
        // the port.
        var association = AssociationFormat.FromMidi(key, AssociationFormat.Action(target), endless);

        // An associations-only file is not taken as the owner: the association is tied to the raw
        // port instead. With no owning controller at all, it also goes to the port.
        string source = controller is { AssociationsOnly: false }
            ? Associate(controller.Name, null, association)
            : Associate(null, port, association);

        // Clearing the target ends this learning round; LearnMode itself stays armed for the next
        // one.
        LearnTarget = null;
        AssociationLearned?.Invoke(new LearnedAssociation(source, AssociationFormat.Describe(association), target, endless));
    }

    /// <summary>Le contrôle de cette clé a-t-il un encodage autre que l'encodage par défaut ?</summary>
    private static bool IsEndless(CompiledController controller, MidiKey key)
    {
        // The project association for this key takes precedence over the control declared in the
        // file.
        ControlEntry? entry = controller.AssociatedMidi.GetValueOrDefault(key)
            ?? controller.Midi.GetValueOrDefault(key);
        // Any encoding other than the default counts as endless.
        return entry is not null && entry.Encoding != default;
    }

    /// <summary>
    /// Touche du clavier de l'ordinateur reçue pendant l'apprentissage, si l'on cherche une
    /// association ; sinon rien, et la touche garde son effet.
    /// </summary>
    public bool LearnKey(string key)
    {
        // False tells the caller that the key was not used, so it keeps its normal effect.
        if (!LearnMode || LearnTarget is not { } target)
            return false;
        if (target.IsContinuous)
        {
            Message?.Invoke("Ce réglage s'associe à un potentiomètre ou un fader (MIDI ou OSC), pas à une touche.");
            // True even though nothing was learned, so the key does not also trigger its normal
            // action.
            return true;
        }
        var association = AssociationFormat.FromKey(key, AssociationFormat.Action(target));
        string source = AssociateKey(association);
        LearnTarget = null;
        AssociationLearned?.Invoke(new LearnedAssociation(source, AssociationFormat.Describe(association), target, false));
        return true;
    }

    /// <summary>
    /// An OSC association is always tied to the controller that received the message, never to a
    /// port.
    /// </summary>
    private void LearnOsc(CompiledController controller, string address, LearnTarget target)
    {
        var association = AssociationFormat.FromOsc(address, AssociationFormat.Action(target));
        string source = Associate(controller.Name, null, association);
        LearnTarget = null;
        AssociationLearned?.Invoke(new LearnedAssociation(source, AssociationFormat.Describe(association), target, false));
    }

    /// <summary>
    /// Associe une touche du clavier de l'ordinateur.
    /// <para>
    /// Elle va au contrôleur branché qui connaît déjà cette touche ; sinon à un contrôleur
    /// branché sans MIDI ni OSC, le clavier de l'ordinateur en premier ; sinon au clavier de
    /// l'ordinateur lui-même.
    /// </para>
    /// </summary>
    private string AssociateKey(ControlDefinition association)
    {
        // Only associations built from a key reach this method, so Key is set.
        string key = association.Key!;

        // Le contrôleur qui connaît déjà la touche en prend la charge.
        var controllers = Surfaces.OfType<MappedSurface>().Select(s => s.Controller).ToList();
        // Both the keys declared in the file and those added by the project count as already
        // known.
        var holder = controllers.FirstOrDefault(c => c.Keys.ContainsKey(key) || c.AssociatedKeys.ContainsKey(key));

        // Sinon, un contrôleur sans MIDI ni OSC, le clavier de l'ordinateur d'abord.
        holder ??= controllers.Where(c => !c.UsesMidi && !c.UsesOsc)
                               .OrderBy(c => c.Name == ComputerKeyboard ? 0 : 1)
                               .FirstOrDefault();
        // A holder found by either rule takes the association under its own name.
        if (holder is not null)
            return Associate(holder.Name, null, association);

        // When a keyboard controller file exists it is switched on, so the new association is
        // actually read. Without that file the source still becomes a keys-only controller in
        // WithProjectAssociations.
        if (_controllerFiles.Any(c => c.Name == ComputerKeyboard))
            Settings.ControllerEnabled[ComputerKeyboard] = true;
        return Associate(ComputerKeyboard, null, association);
    }

    /// <summary>
    /// Ajoute une association rattachée à un appareil ou à un port MIDI non reconnu, et réapplique.
    /// </summary>
    /// <returns>Le nom de la source, pour l'annoncer.</returns>
    private string Associate(string? controller, string? port, ControlDefinition association)
    {
        // The action is computed once, outside the lock, and compared against every existing item.
        string action = AssociationFormat.ActionOf(association);
        lock (_hardwareLock)
        {
            // The project list is copied and replaced whole, never edited in place, so readers
            // holding the old list see a consistent state.
            var sources = (Project.Associations ?? []).ToList();
            // A source is identified by its controller and port pair; the callers always set
            // exactly one of the two.
            int index = sources.FindIndex(s => s.Controller == controller && s.Port == port);
            // Deux contrôles ne peuvent pas tenir la même action : l'association proposée
            // remplace celle qui l'occupait déjà sur cette source.
            var items = (index >= 0 ? sources[index].Items : [])
                .Where(a => !AssociationFormat.SameElement(a, association) && AssociationFormat.ActionOf(a) != action)
                .Append(association)
                .ToList();
            // The source keeps its position in the list, which matters because LastOfEachElement
            // lets later sources win.
            if (index >= 0)
                sources[index] = sources[index].With(items);
            else
                sources.Add(new AssociationSource { Controller = controller, Port = port, Items = items });
            // Assigning and rebuilding under the same lock keeps controllers from being built from
            // a half-updated list.
            Project.Associations = sources;
            ApplyAssociations();
        }
        // Raised outside the lock, so handlers can call back into the session without holding the
        // hardware lock.
        AssociationsChanged?.Invoke();
        // The returned name is the one that was set, because exactly one of the two is non-null.
        return controller ?? port!;
    }

    /// <summary>Retire toutes les associations de la fonction définie par la cible d'apprentissage.</summary>
    public int RemoveAssociations(LearnTarget target)
    {
        string action = AssociationFormat.Action(target).ToString();
        int removed;
        lock (_hardwareLock)
        {
            var sources = Project.Associations ?? [];
            // Counted before filtering, so nothing is rebuilt and no event is raised when the
            // action has no association.
            removed = sources.Sum(s => s.Items.Count(a => AssociationFormat.ActionOf(a) == action));
            if (removed == 0)
                return 0;
            // A source left with no items is dropped from the project.
            Project.Associations = sources
                .Select(s => s.With(s.Items.Where(a => AssociationFormat.ActionOf(a) != action).ToList()))
                .Where(s => s.Items.Count > 0)
                .ToList();
            ApplyAssociations();
        }
        AssociationsChanged?.Invoke();
        return removed;
    }

    /// <summary>Décrit les contrôles déjà associés à une fonction, sur tous les appareils.</summary>
    public IReadOnlyList<string> FindAssociations(LearnTarget target)
    {
        string action = AssociationFormat.Action(target).ToString();
        return (Project.Associations ?? [])
            .SelectMany(s => s.Items
                .Where(a => AssociationFormat.ActionOf(a) == action)
                .Select(a => AssociationFormat.Describe(a) + " de « " + (s.Controller ?? s.Port) + " »"))
            .ToList();
    }

    /// <summary>Le contrôle déjà associé à une fonction, résumé en quelques mots, pour l'infobulle.</summary>
    public string? AssociationLabel(LearnTarget target)
    {
        string action = AssociationFormat.Action(target).ToString();
        var labels = (Project.Associations ?? [])
            .SelectMany(s => s.Items)
            .Where(a => AssociationFormat.ActionOf(a) == action)
            .Select(AssociationFormat.Short)
            .ToList();
        return labels.Count > 0 ? string.Join(" · ", labels) : null;
    }

    /// <summary>
    /// Chaque source du projet, son état et le résumé lisible de ses associations, avec pour
    /// chacune celles qui tiennent la même fonction ailleurs.
    /// </summary>
    public IReadOnlyList<AssociationSourceState> ListAssociations()
    {
        // Read without the hardware lock: this works on the list reference taken here, which edits
        // replace rather than modify.
        var sources = Project.Associations ?? [];
        var inputs = Ports.InputPorts().Select(p => p.Name).ToHashSet();
        // Every item of every source is flattened once, so each row can list the same action held
        // elsewhere, on its own source included.
        var all = sources.SelectMany(s => s.Items.Select(item => (Source: s, Item: item))).ToList();
        return sources.Select(source =>
        {
            // Presence and status are computed once per source, not per row.
            var (present, status) = StateOf(source, inputs);
            var rows = source.Items
                .OrderBy(a => a.Type).ThenBy(a => a.Channel).ThenBy(a => a.Number).ThenBy(a => a.Key ?? a.Address)
                .Select(item => new AssociationRow(
                    item,
                    AssociationFormat.Describe(item),
                    all.Where(other => !ReferenceEquals(other.Item, item)
                                       && AssociationFormat.ActionOf(other.Item) == AssociationFormat.ActionOf(item))
                       .Select(other => AssociationFormat.Describe(other.Item) + " de « "
                                        + (other.Source.Controller ?? other.Source.Port) + " »")
                       .ToList()))
                .ToList();
            // Rows are sorted by type, channel, number, then key or address, so the display order
            // does not depend on learning order.
            return new AssociationSourceState(source, present, status, rows);
        }).ToList();
    }

    /// <summary>Présence d'une source et état à afficher pour elle.</summary>
    private (bool Present, string Status) StateOf(AssociationSource source, HashSet<string> inputs)
    {
        // A port source counts as present only while its port is among the current inputs.
        if (source.Port is not null)
            return inputs.Contains(source.Port)
                ? (true, "Branché")
                : (false, "Absent : ses associations attendent son retour");
        // A controller source takes its state from the last branching result of that name.
        var status = ControllerStatuses.FirstOrDefault(s => s.Controller.Name == source.Controller);
        if (status is not null)
            return status.Active ? (true, "Actif")
                 : status.Controller is { IsValid: false } ? (false, status.Message)
                 : !status.Enabled ? (false, "Désactivé : ses associations attendent qu'il soit choisi dans les Préférences")
                 : (false, "Non branché : ses associations attendent son retour");
        // With no status, only the OSC device gets the Preferences hint; any other name has no
        // controller file.
        return source.Controller == OscDeviceName
            ? (false, "OSC désactivé : ses associations attendent qu'il soit activé dans les Préférences")
            : (false, "Aucun fichier contrôleur à ce nom : ses associations l'attendent");
    }

    /// <summary>Supprime une association, et la source qui devient vide avec elle.</summary>
    public void RemoveAssociation(AssociationSource source, ControlDefinition item)
    {
        lock (_hardwareLock)
        {
            // Only the matching source is filtered; the same element held on another source is
            // kept.
            Project.Associations = (Project.Associations ?? [])
                .Select(s => Same(s, source) ? s.With(s.Items.Where(a => !AssociationFormat.SameElement(a, item)).ToList()) : s)
                .Where(s => s.Items.Count > 0)
                .ToList();
            ApplyAssociations();
        }
        AssociationsChanged?.Invoke();
    }

    /// <summary>
    /// Les endroits où l'on peut déplacer ces associations : les fichiers contrôleurs qui lisent
    /// leurs types de contrôles, les ports MIDI écoutés qu'aucun contrôleur ne tient, et
    /// l'appareil OSC des Préférences pour des associations OSC seules.
    /// </summary>
    public IReadOnlyList<AssociationDevice> AssociationDestinations(AssociationSource source)
    {
        // Types are compared lowercased, so "CC" and "cc" count alike.
        var types = source.Items.Select(a => a.Type.ToLowerInvariant()).ToHashSet();
        bool midi = types.Contains("note") || types.Contains("cc");
        bool osc = types.Contains("osc");
        bool key = types.Contains("key");
        // Each kind used by the source must be read by the file: for example, a source with notes
        // and OSC needs a file using both.
        var devices = _controllerFiles
            .Where(c => c.IsValid && (!midi || c.UsesMidi) && (!osc || c.UsesOsc)
                        // Sans MIDI ni OSC, il faut un fichier à touches ou sans autre entrée.
                        && (midi || osc || c.UsesKeys || (!c.UsesMidi && !c.UsesOsc)))
            .Select(c => new AssociationDevice(c.Name, null,
                ControllerStatuses.Any(s => s.Controller.Name == c.Name && s.Active)));
        // Raw ports are offered only for MIDI-only sources. Ports held by a full controller are
        // excluded, but a port held by an associations-only file stays offered.
        var ports = midi && !osc && !key
            ? (from port in Ports.InputPorts().Select(p => p.Name)
               where IsListened(port) && !Surfaces.OfType<MappedSurface>().Any(s => !s.Controller.AssociationsOnly && s.OwnsInput(port))
               select new AssociationDevice(null, port, true))
            : [];
        // The Preferences OSC device takes only OSC-only sources, and only while it is in use.
        var oscDevice = osc && !midi && !key && UsesOscOfPreferences
            ? new[] { new AssociationDevice(OscDeviceName, null, true) }
            : [];
        // The source's own place is never offered as a destination.
        return devices.Concat(ports).Concat(oscDevice)
            .Where(d => d.Controller != source.Controller || d.Port != source.Port)
                      // Les appareils branchés d'abord.
                      .OrderByDescending(d => d.Present)
                      .ToList();
    }

    /// <summary>
    /// Associations déjà présentes là où l'on veut les mettre, et que le déplacement remplacerait.
    /// </summary>
    public int AssociationsReplacedByMove(AssociationSource source, AssociationDevice device)
        => (Project.Associations ?? []).Where(s => s.Controller == device.Controller && s.Port == device.Port)
                                       .Sum(s => s.Items.Count(a => IsReplacedBy(a, source.Items)));

    /// <summary>Déplace les associations d'une source vers l'appareil choisi.</summary>
    public void MoveAssociations(AssociationSource source, AssociationDevice device)
    {
        lock (_hardwareLock)
        {
            // Working on a copy lets the source be removed and the target rewritten before the
            // single assignment to the project.
            var remaining = (Project.Associations ?? []).ToList();
            var moved = remaining.FirstOrDefault(s => Same(s, source));
            // A source that has disappeared meanwhile makes the move do nothing, and no event is
            // raised.
            if (moved is null)
                return;
            // Removing the moved source first keeps FindIndex from matching it as its own target.
            remaining.Remove(moved);
            // The target is found by its controller and port pair, as in Associate.
            int target = remaining.FindIndex(s => s.Controller == device.Controller && s.Port == device.Port);
            // Deux contrôles ne peuvent pas tenir la même action : ceux qui y étaient cèdent.
            var items = (target >= 0 ? remaining[target].Items : [])
                .Where(a => !IsReplacedBy(a, moved.Items))
                .Concat(moved.Items).ToList();
            // An existing target keeps its position in the list; a new one is appended, which
            // gives it the last word in LastOfEachElement.
            if (target >= 0)
                remaining[target] = remaining[target].With(items);
            else
                remaining.Add(new AssociationSource { Controller = device.Controller, Port = device.Port, Items = items });
            // Replaced whole, like every other edit, before the rebuild under the same lock.
            Project.Associations = remaining;
            ApplyAssociations();
        }
        AssociationsChanged?.Invoke();
    }

    /// <summary>Une association cède sa place à une autre du même élément, ou qui fait la même chose.</summary>
    private static bool IsReplacedBy(ControlDefinition item, IEnumerable<ControlDefinition> moved)
        => moved.Any(m => AssociationFormat.SameElement(item, m)
                          || (AssociationFormat.ActionOf(item) is { } action
                              && action == AssociationFormat.ActionOf(m)));
    /// <summary>
    /// Sources are compared by their pair, not by reference, because With builds new instances.
    /// </summary>
    private static bool Same(AssociationSource a, AssociationSource b)
        => a.Controller == b.Controller && a.Port == b.Port;

    /// <summary>Un potentiomètre sans fin a été reconnu : ses associations passent en encodage relatif.</summary>
    internal void OnEndlessKnobFound(CompiledController controller, ControlEntry entry)
    {
        // The message is sent at once; the rewrite of the associations follows on another thread.
        Message?.Invoke(AssociationFormat.Describe(entry.Definition) + " de « " + controller.Name
                        + " » : potentiomètre sans fin reconnu.");
        // Les associations sont réappliquées hors du traitement du message en cours.
        Task.Run(() =>
        {
            // The hardware lock is taken on a pool thread, not inside the handling of the message
            // that found the knob.
            lock (_hardwareLock)
            {
                // Every source read by this controller is rewritten, whether tied by name, by port
                // name or by a port its input pattern matches.
                Project.Associations = (Project.Associations ?? []).Select(s => Feeds(s, controller)
                    ? s.With(s.Items.Select(a =>
                    {
                        if (!AssociationFormat.SameElement(a, entry.Definition))
                            return a;
                        // Copied before the encoding is set, so items still held by the previous
                        // list are not changed.
                        var copy = a.Copy();
                        copy.Encoding = "relative";
                        return copy;
                    }).ToList())
                    : s).ToList();
                ApplyAssociations();
            }
            AssociationsChanged?.Invoke();
        });
    }

    /// <summary>Les associations de cette source sont-elles lues par ce contrôleur ?</summary>
    private static bool Feeds(AssociationSource source, CompiledController controller)
        => source.Controller == controller.Name
           || source.Port == controller.Name
           || (source.Port is not null && controller.InputPattern?.IsMatch(source.Port) == true);

    /// <summary>Chaque contrôleur tel qu'il sera lu, avec les associations du projet ajoutées.</summary>
    private List<CompiledController> WithProjectAssociations(List<CompiledController> files)
    {
        // Each source is counted as used at most once, so it never also becomes a standalone
        // controller further down.
        var sources = Project.Associations ?? [];
        var used = new HashSet<AssociationSource>();
        var controllers = new List<CompiledController>();

        foreach (var file in files)
        {
            // Invalid files are kept unchanged, so their errors still reach the statuses and
            // messages.
            if (!file.IsValid)
            {
                controllers.Add(file);
                continue;
            }

            // Port sources join a file only while that file is enabled and its input pattern
            // matches the port; otherwise they become their own controller below.
            var mine = sources.Where(s => s.Controller == file.Name
                                          || (s.Port is not null && IsControllerEnabled(file)
                                              && file.InputPattern?.IsMatch(s.Port) == true)).ToList();
            // Marked as used even if the file later drops some of them as duplicates.
            used.UnionWith(mine);
            // The file is compiled again with its associations, keeping its path and its built-in
            // flag.
            controllers.Add(CompiledController.Compile(
                file.Definition.WithAssociations(LastOfEachElement(mine)), file.FilePath, file.BuiltIn));
        }

        // L'appareil fictif OSC ne prend que les associations générales.
        if (UsesOscOfPreferences)
        {
            // Only sources named after the OSC device go to it; port sources never do.
            var own = sources.Where(s => s.Controller == OscDeviceName).ToList();
            used.UnionWith(own);
            // Inserted at the head, so it comes before the files when ports are handed out.
            controllers.Insert(0, CompiledController.ForOsc(OscDeviceName, Settings.Osc, LastOfEachElement(own)));
        }

        // Leftover sources with no items produce nothing.
        foreach (var source in sources.Where(s => !used.Contains(s) && s.Items.Count > 0))
        {
            // A port source becomes its own controller matching exactly that port name;
            // Regex.Escape keeps dots or brackets in the name literal, and the anchors exclude
            // longer names.
            if (source.Port is { } port)
                controllers.Insert(0, CompiledController.ForAssociations(new ControllerDefinition
                {
                    Name = port,
                    Match = new PortMatch { Input = "^" + Regex.Escape(port) + "$" },
                    Associations = source.Items,
                }));
            // Une liste d'associations rattachée à un appareil qu'aucun fichier ne connaît, destinée au clavier de l'ordinateur.
            else if (source.Items.All(a => a.Type.Equals("key", StringComparison.OrdinalIgnoreCase)))
                controllers.Insert(0, CompiledController.ForAssociations(new ControllerDefinition
                {
                    Name = source.Controller!,
                    Associations = source.Items,
                }));
        }

        // The inserted standalone controllers come first in the list, ahead of the files.
        return controllers;
    }

    /// <summary>
    /// Ne garde que la dernière association de chaque élément physique, dans l'ordre : quand deux
    /// sources se recouvrent, l'association venue en dernier l'emporte.
    /// </summary>
    private static List<ControlDefinition> LastOfEachElement(IEnumerable<AssociationSource> sources)
    {
        // Quadratic in the number of items, which stays small.
        var result = new List<ControlDefinition>();
        foreach (var item in sources.SelectMany(s => s.Items))
        {
            // For example, sources [A: note 36 → play] then [B: note 36 → stop] leave only the
            // stop association.
            result.RemoveAll(a => AssociationFormat.SameElement(a, item));
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Reconstruit les contrôleurs avec les associations du projet, retire les surfaces dont le
    /// contrôleur a disparu, met à jour les autres et branche les nouveaux.
    /// </summary>
    private void ApplyAssociations()
    {
        // The rebuild always starts from the files as read from disk, so project associations are
        // never applied twice.
        var rebuilt = WithProjectAssociations(_controllerFiles);
        // Only invalid files that carry associations are reported, since those associations cannot
        // be read.
        foreach (var controller in rebuilt.Where(c => !c.IsValid && c.Definition.Associations.Count > 0))
            Message?.Invoke("« " + controller.Name + " » : " + string.Join(" · ", controller.Errors));

        var mapped = Surfaces.OfType<MappedSurface>().ToList();
        // Surfaces whose controller no longer exists are closed before the others are updated.
        foreach (var surface in mapped.Where(s => rebuilt.All(c => c.Name != s.Name)))
            RemoveSurface(surface);

        var added = new List<ControllerStatus>();
        foreach (var controller in rebuilt)
        {
            var surface = mapped.FirstOrDefault(s => s.Name == controller.Name);
            // Controllers without a surface are branched now; disabled or invalid ones return null
            // and stay unbranched.
            if (surface is null)
            {
                if (Connect(controller) is { } status) added.Add(status);
                continue;
            }

            // An invalid rebuilt controller leaves the existing surface on its previous
            // definition.
            if (controller.IsValid)
                surface.Replace(controller);
        }

        // Statuses replaced by a new branch are dropped, as are those of controllers that
        // disappeared; the rest point to the rebuilt controller objects.
        Controllers = rebuilt;
        ControllerStatuses =
        [
            .. ControllerStatuses
                .Where(s => added.All(a => a.Controller.Name != s.Controller.Name))
                .Where(s => rebuilt.Any(c => c.Name == s.Controller.Name))
                .Select(s => s with { Controller = rebuilt.First(c => c.Name == s.Controller.Name) }),
            .. added,
        ];
    }

    /// <summary>Branche un contrôleur activé à des ports libres et annonce son état réel.</summary>
    private ControllerStatus? Connect(CompiledController controller)
    {
        // Nothing is branched for a controller that is invalid or disabled, so it gets no status
        // either.
        if (!controller.IsValid || !IsControllerEnabled(controller))
            return null;

        string? input = null;
        // An associations-only MIDI controller named after a port takes that port, but only if no
        // surface already owns it.
        if (controller is { AssociationsOnly: true, UsesMidi: true } &&
            Ports.InputPorts().Any(p => p.Name == controller.Name) &&
            Surfaces.All(s => !s.OwnsInput(controller.Name)))
            input = controller.Name;

        // With neither a port nor keys there is nothing to listen to, so no surface is made.
        if (input is null && !controller.UsesKeys)
            return null;
        var surface = new MappedSurface(this, controller, input, null);
        AddSurface(surface);
        return new ControllerStatus(controller, true, true, input, null,
            input is null ? "Actif" : "Actif : entrée " + input);
    }

    private List<AssociationSource> LoadDefaultAssociations()
    {
        // Null when a user directory is imposed without a defaults file, and then there are no
        // defaults.
        string? path = DefaultAssociationsFile;
        if (path is null)
            return [];
        try
        {
            // Unreadable entries are counted and skipped, so the rest of the file still loads.
            var sources = AssociationFile.Load(path, out int unreadable);
            if (unreadable > 0)
                Message?.Invoke($"Associations par défaut : {unreadable} association(s) illisible(s) ignorée(s).");
            return sources;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or broken defaults file gives an empty list instead of an exception.
            Message?.Invoke("Associations par défaut illisibles : " + e.Message);
            return [];
        }
    }

    /// <summary>Les associations en cours deviennent les associations reprises par les projets neufs.</summary>
    public void SaveDefaultAssociations()
    {
        // Without a defaults file path, nothing is written.
        if (DefaultAssociationsFile is { } path)
            AssociationFile.Save(path, Project.Associations ?? []);
    }

    /// <summary>Remplace les associations du projet par les associations par défaut.</summary>
    public void UseDefaultAssociations()
    {
        // The file is read before the hardware lock is taken, keeping disk access out of it.
        var defaults = LoadDefaultAssociations();
        lock (_hardwareLock)
        {
            Project.Associations = defaults;
            ApplyAssociations();
        }
        AssociationsChanged?.Invoke();
    }

    /// <summary>
    /// Charge le fichier des associations par défaut dans un projet qui n'en a pas. Un projet
    /// non modifié le reste.
    /// </summary>
    private void TakeDefaultAssociations()
    {
        // The save lock guards the saved fingerprint that this method may update.
        lock (_saveLock)
        {
            if (Project.Associations is not null)
                return;
            // Computed before the change, to know whether the project was still in its saved
            // state.
            bool saved = ProjectSerializer.Fingerprint(Project).SequenceEqual(_savedFingerprint);
            Project.Associations = LoadDefaultAssociations();
            // A project that was unmodified is fingerprinted again, so adding the defaults does
            // not mark it as modified.
            if (saved)
                _savedFingerprint = ProjectSerializer.Fingerprint(Project);
        }
    }

    /// <summary>
    /// Reprend dans le fichier des associations par défaut celles des fichiers contrôleurs, en
    /// garde une copie, puis réécrit ces fichiers sans associations, ou les supprime s'il n'en
    /// reste rien.
    /// </summary>
    private bool MoveFileAssociations(List<CompiledController> files)
    {
        // Built-in files are never rewritten; only user files with a path and associations are
        // migrated.
        var carriers = files.Where(c => !c.BuiltIn && c.IsValid && c.FilePath is not null
                                        && c.Definition.Associations.Count > 0).ToList();
        if (carriers.Count == 0 || DefaultAssociationsFile is not { } path)
            return false;
        try
        {
            // Existing defaults are loaded first and merged, so earlier migrations are kept and
            // the file's items win on the same element.
            var sources = AssociationFile.Load(path, out _);
            foreach (var carrier in carriers)
            {
                // A file generated for a single port goes back under that port; any other file
                // goes under its controller name.
                string? port = PortOfGeneratedFile(carrier.Definition);
                string? controller = port is null ? carrier.Name : null;
                int index = sources.FindIndex(s => s.Controller == controller && s.Port == port);
                var existing = index < 0 ? new AssociationSource { Controller = controller, Port = port } : sources[index];
                var merged = existing.With(LastOfEachElement([existing,
                    new AssociationSource { Items = carrier.Definition.Associations }]));
                if (index >= 0) sources[index] = merged;
                else sources.Add(merged);
            }
            // The defaults are written before any controller file is touched, so the files change
            // only once their associations are stored.
            AssociationFile.Save(path, sources);

            foreach (var carrier in carriers)
            {
                string source = carrier.FilePath!;
                // The copy goes in a folder next to each file; overwrite keeps only the latest
                // copy on repeated runs.
                string backup = Path.Combine(Path.GetDirectoryName(source)!, "sauvegarde-0.4");
                Directory.CreateDirectory(backup);
                File.Copy(source, Path.Combine(backup, Path.GetFileName(source)), overwrite: true);
                // Le fichier ne décrivait que ses associations, ou copiait tel quel un fichier
                // livré : on le retire.
                if (HasNothingButAssociations(carrier.Definition) || IsUnchangedPreset(carrier))
                    File.Delete(source);
                else
                    ControllerFileWriter.WriteAssociations(source, []);
            }

            // The total counts items as they were in the files, before any merging.
            int moved = carriers.Sum(c => c.Definition.Associations.Count);
            Message?.Invoke($"{moved} association(s) des fichiers contrôleurs reprise(s) : ce sont maintenant les associations par défaut de vos projets.");
            return true;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Any I/O or JSON failure stops the migration; files not yet processed keep their
            // associations.
            ErrorLog.Write("Reprise des associations des fichiers contrôleurs", e);
            Message?.Invoke("Reprise des associations impossible : " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// A Match section counts as content unless it is the exact-port pattern of a generated file.
    /// </summary>
    private static bool HasNothingButAssociations(ControllerDefinition d)
        => d.Grid is null && d.Controls.Count == 0 && d.Osc is null
           && d.Init.Count == 0 && d.Exit.Count == 0 && (d.Match is null || PortOfGeneratedFile(d) is not null);

    /// <summary>Le port d'un fichier généré pour un seul port, pour le reconduire sous la même source.</summary>
    private static string? PortOfGeneratedFile(ControllerDefinition d)
    {
        // For example, an input of "^Port\ 1$" gives the port "Port 1"; any other pattern gives
        // null.
        if (d.Grid is null && d.Controls.Count == 0 && d.Osc is null
            && d.Match?.Input is { } input && Regex.Match(input, @"^\^(.+)\$$") is { Success: true } match)
            return Regex.Unescape(match.Groups[1].Value);
        return null;
    }

    /// <summary>Copie non modifiée, associations mises à part, d'un fichier contrôleur livré du même nom.</summary>
    private bool IsUnchangedPreset(CompiledController file)
    {
        // The built-in file with the same file name is the one compared.
        string shipped = Path.Combine(_builtInDirectory ?? ControllerLibrary.BuiltInDirectory, Path.GetFileName(file.FilePath)!);
        if (!File.Exists(shipped))
            return false;
        // Both definitions are serialized with their associations stripped, so only the rest of
        // the file decides.
        return JsonSerializer.Serialize(CompiledController.Load(shipped, true).Definition.WithAssociations([]),
                   CompiledController.JsonOptions)
               == JsonSerializer.Serialize(file.Definition.WithAssociations([]), CompiledController.JsonOptions);
    }

    /// <summary>
    /// Les anciennes liaisons mêlées au projet deviennent des associations par source, rattachées
    /// d'après le port actuellement branché.
    /// </summary>
    private void MoveProjectBindings()
    {
        var bindings = Project.Bindings;
        // Without controllers, nothing is moved and the bindings are kept; the method runs again
        // after ReloadControllers.
        if (bindings.Count == 0 || Controllers.Count == 0)
            return;

        int moved = 0;
        foreach (var binding in bindings)
        {
            var association = AssociationFormat.FromLegacy(binding);
            // Key bindings follow the same placement as learned keys.
            if (binding.Key is not null)
            {
                AssociateKey(association);
                moved++;
                continue;
            }

            // Bindings with neither a key nor a port are dropped without being counted.
            if (binding.Port is not { } port)
                continue;
            // Le contrôleur branché sur ce port, sinon un fichier MIDI valide qui le reconnaît.
            var carrier = Surfaces.OfType<MappedSurface>().FirstOrDefault(s => s.OwnsInput(port))?.Controller
                ?? _controllerFiles.FirstOrDefault(c => c.IsValid && c.UsesMidi && c.InputPattern?.IsMatch(port) == true);
            // As in Learn, an associations-only carrier or an unknown port keeps the association
            // on the raw port.
            if (carrier is { AssociationsOnly: false })
                Associate(carrier.Name, null, association);
            else
                Associate(null, port, association); // Port non reconnu ou fichier associations seules.
            moved++;
        }

        // The old bindings are cleared even when some were skipped.
        Project.UpdateBindings(_ => []);
        if (moved > 0)
            Message?.Invoke($"{moved} association(s) d'un ancien format reprise(s) dans ce projet : enregistrez-le pour les garder.");
    }
}
