/// <summary>
/// One editor paragraph as the Mac front end sends and receives it: text, style 0–9, alignment 0–3
/// and the formatted runs, whose texts join to the paragraph text.
/// </summary>
internal sealed record ParagraphView(string Text, int Style, int Alignment, MacStoryRun[] Runs);
