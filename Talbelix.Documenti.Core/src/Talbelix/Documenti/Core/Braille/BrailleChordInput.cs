/*
 * Turns braille key presses into one Unicode braille cell. Each pressed dot sets one bit of a
 * mask, and the mask becomes a character when the last held key is released in Simultaneous mode,
 * or when Confirm is called. The held keys and the mask are separate state, so the mask outlives
 * released keys until Confirm or Cancel clears it.
 */
namespace Talbelix.Documenti.Core.Braille;

public sealed class BrailleChordInput
{
    private readonly HashSet<int> _held = new();
    private int _mask;

    public BrailleChordMode Mode { get; set; } = BrailleChordMode.AccumulateAndConfirm;

    public bool EightDots { get; set; }

    public int PendingMask => _mask;

    /// <summary>
    /// Set dots are listed in ascending order, so mask 0b101 gives "Punti 1, 3".
    /// </summary>
    public string PendingDescription => _mask == 0
        ? "Nessun punto selezionato"
        : "Punti " + string.Join(", ", Enumerable.Range(1, 8).Where(dot => (_mask & (1 << (dot - 1))) != 0));

    public bool PressDot(int dot)
    {
        ValidateDot(dot);
        bool added = _held.Add(dot);
        // Un tasto può ricevere più auto-ripetizioni tra due release: non deve
        // invertire il punto, cancellando silenziosamente la cella in lavorazione.
        if (!added)
            return false;
        _mask |= 1 << (dot - 1);
        return true;
    }

    /// <summary>Restituisce la cella solo quando la release chiude l'input.</summary>
    public char? ReleaseDot(int dot)
    {
        if (!_held.Remove(dot))
            return null;
        // A release that empties the held set emits the cell only in Simultaneous mode; in any
        // other mode the mask waits for Confirm.
        return Mode == BrailleChordMode.Simultaneous && _held.Count == 0
            ? Confirm()
            : null;
    }

    public char Confirm()
    {
        if (_held.Count > 0)
            throw new InvalidOperationException("Rilasciare tutti i tasti prima di confermare la cella.");
        // Unicode braille patterns start at U+2800 with dot n on bit n-1, so dots 1 and 3 (mask 5)
        // give U+2805.
        char cell = (char)('⠀' + _mask);
        _mask = 0;
        return cell;
    }

    public void Cancel()
    {
        _mask = 0;
        _held.Clear();
    }

    /// <summary>Libera gli slot mantenendo un eventuale modale accumulato.</summary>
    public void ReleaseHeldKeys()
    {
        _held.Clear();
    }

    public static int? DotForItalianKey(string key) => key.ToUpperInvariant() switch
    {
        "F" => 1,
        "D" => 2,
        "S" => 3,
        "J" => 4,
        "K" => 5,
        "L" => 6,
        "A" => 7,
        "Ò" => 8,
        _ => null
    };

    private void ValidateDot(int dot)
    {
        if (dot is < 1 || dot > (EightDots ? 8 : 6))
            throw new ArgumentOutOfRangeException(nameof(dot), "Punto non disponibile nella modalità selezionata.");
    }
}
