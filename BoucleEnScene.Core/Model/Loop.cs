using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace BoucleEnScene.Core.Model;

/// <summary>
/// The loop of one slot, MIDI or audio. <see cref="Track.Slots"/> is saved as JSON, so each loop
/// carries its kind.
///
/// Clones share one content: name, colour, length and the notes or the audio. What is edited in
/// one changes in its twins, except <see cref="Passes"/>, the transposition and
/// <see cref="CloneId"/>, which belong to the cell.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(MidiLoop), "Midi")]
[JsonDerivedType(typeof(AudioLoop), "Audio")]
public abstract class Loop
{
    /// <summary>What a loop shares with its clones.</summary>
    private protected class Content
    {
        public string Name = "";
        public int Color = LoopColors.Grey;
        public int LengthTicks = Timing.TicksPerBar;

        /// <summary>
        /// A shallow copy is enough: the arrays are replaced whole, never changed in place.
        /// </summary>
        public Content Copy() => (Content)MemberwiseClone();
    }

    /// <summary>Swapped whole by <see cref="Detach"/> and <see cref="ShareContentOf"/>, so the audio thread sees
    /// either the former content or the new one.</summary>
    private protected volatile Content _content;

    private protected Loop(Content content) => _content = content;

    /// <summary>
    /// A null name is stored as an empty string, so readers never receive null.
    /// </summary>
    [AllowNull]
    public string Name { get => _content.Name; set => _content.Name = value ?? ""; }

    /// <summary>The colour of the loop, as a <see cref="LoopColors"/> index clamped to 0..127.</summary>
    public int Color { get => _content.Color; set => _content.Color = Math.Clamp(value, 0, 127); }

    /// <summary>
    /// The length of one pass in ticks, at least one: playback wraps positions by it.
    /// </summary>
    public int LengthTicks { get => _content.LengthTicks; set => _content.LengthTicks = Math.Max(1, value); }

    /// <summary>Passes played before the loop stops on its own, <c>null</c> to play on endlessly.
    /// Belongs to the cell, not to the shared content.</summary>
    public int? Passes { get; set; }

    /// <summary>
    /// The same identity on a loop and its clones, so that a project opened again links them anew;
    /// <c>null</c> for a loop that has never been cloned.
    /// </summary>
    public Guid? CloneId { get; set; }

    /// <summary>The identity of the shared content: clones return the same object.</summary>
    [JsonIgnore]
    public object ContentKey => _content;

    /// <summary>
    /// A new cell sharing this loop's content; it starts with the same passes and transposition.
    /// </summary>
    public Loop CreateClone()
    {
        CloneId ??= Guid.NewGuid();
        return (Loop)MemberwiseClone();
    }

    /// <summary>An independent copy, linked to nothing.</summary>
    public Loop Duplicate()
    {
        var copy = (Loop)MemberwiseClone();
        copy.Detach();
        return copy;
    }

    /// <summary>Gives the loop a content of its own, cutting its link to its clones.</summary>
    public void Detach()
    {
        _content = _content.Copy();
        CloneId = null;
    }

    /// <summary>
    /// Makes this loop a clone of <paramref name="source"/>, a loop of the same kind.
    /// </summary>
    public void ShareContentOf(Loop source) => _content = source._content;
}
