namespace Talbelix.Documenti.Core.Braille;

/// <summary>Risultato della migrazione di un manoscritto ITALBRA/importatore da Syvolor/Precis.</summary>
/// <param name="Document">Documento marcato con stato esplicito di migrazione.</param>
/// <param name="Review">Registro delle ambiguità che richiedono revisione umana.</param>
/// <param name="Report">Report testuale consultabile nei log di migrazione.</param>
public sealed record ItalbraManuscriptMigration(DocumentContent Document, BrailleEditorialReview Review, string Report);
