/*
 * Rewrites a Word paragraph's runs so that superscript and subscript text becomes Unicode script
 * characters, and throws InvalidDataException for anything that cannot be kept faithfully. A
 * FormulaRecognizer is built from one or more parsed style parts: the first becomes the primary
 * StyleResolver, and each later one is kept only if it defines script, strike or language
 * properties. ApplyRunFormatting resolves each run's effective state through the primary resolver
 * and requires every alternative to agree with it. It writes the resolved language onto the run
 * directly, converts script text, and then strips vertAlign, strike and dstrike from the run. The
 * caller's warnings list gets one notice, the first time a run is converted.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using CompoundFile;

namespace Talbelix.Documenti.Core;

public static partial class RichDocumentFormats
{
	private sealed partial class FormulaRecognizer
	{
		/// <summary>
		/// Owned by the caller and shared; only the Notice is ever added to it.
		/// </summary>
		private readonly List<string> warnings;
		private readonly StyleResolver primary;
		/// <summary>
		/// Holds only resolvers whose HasProperties is true, so an empty array means no alternative
		/// needs checking.
		/// </summary>
		private readonly StyleResolver[] alternatives;
		/// <summary>
		/// Computed once here so that ApplyRunFormatting can skip work cheaply for every paragraph.
		/// </summary>
		private readonly bool hasStyles;
		private readonly bool hasStyleLanguages;
		/// <summary>
		/// Set after the Notice is added, so one recognizer adds it at most once, however many
		/// paragraphs it handles.
		/// </summary>
		private bool warned;

		private const string Notice = "Gli apici e i pedici Word sono conservati come caratteri Unicode nel testo modificabile. La notazione si conserva anche copiando il testo.";

		/// <summary>
		/// parts must hold at least one element, because parts[0] is indexed directly; that element
		/// may be null, which StyleResolver accepts as a part with no styles.
		/// </summary>
		internal FormulaRecognizer(List<XElement> parts, List<string> warnings)
		{
			this.warnings = warnings;
			primary = new StyleResolver(parts[0]);
			alternatives = parts.Skip(1).Select(static part => new StyleResolver(part)).Where(static style => style.HasProperties).ToArray();
			hasStyles = primary.HasProperties || alternatives.Length > 0;
			hasStyleLanguages = primary.HasLanguages || alternatives.Any(static style => style.HasLanguages);
		}

		private static bool IsScriptOrStrikeProperty(XElement element)
		{
			return element.Name == WordNamespace + "vertAlign" || element.Name == WordNamespace + "strike" || element.Name == WordNamespace + "dstrike";
		}

		private static InvalidDataException CreateDataError(string feature)
		{
			return new InvalidDataException("Il documento Word contiene " + feature + ". Conserva l’originale. In una copia Word scrivi la notazione in forma esplicita oppure usa un’equazione Word e riapri la copia.");
		}

		/// <summary>
		/// Returns null when properties is null or the named element is absent. A present element
		/// must be single, empty and carry no attribute but w:val, or the read throws.
		/// </summary>
		private static string ReadPropertyValue(XElement properties, string name)
		{
			if (properties == null)
			{
				return null;
			}

			// Take(2) is enough to tell a single element from a duplicate.
			XElement[] selected = properties.Elements(WordNamespace + name).Take(2).ToArray();
			if (selected.Length == 0)
			{
				return null;
			}

			XElement property = selected[0];
			if (selected.Length != 1 || property.HasElements || property.Value.Trim().Length != 0 || property.Attributes().Any(static attribute => attribute.Name != WordNamespace + "val"))
			{
				throw CreateDataError("una proprietà tipografica Word ambigua (" + name + ")");
			}

			string value = (string)property.Attribute(WordNamespace + "val");
			// vertAlign has no fallback, so a missing w:val is also rejected because null matches
			// none of the three values.
			if (name == "vertAlign")
			{
				if (value != "baseline" && value != "superscript" && value != "subscript")
				{
					throw CreateDataError("un allineamento verticale sconosciuto");
				}

				return value;
			}

			// Toggle values are reduced to "on" or "off". A bare element with no w:val counts as
			// "on", so a plain <w:strike/> turns strike on.
			return value switch
			{
				null or "true" or "on" or "1" => "on",
				"false" or "off" or "0" => "off",
				_ => throw CreateDataError("un valore di barratura Word sconosciuto")
			};
		}

		internal void ApplyRunFormatting(XElement paragraph)
		{
			// The early return happens when no style part defines relevant properties and no run
			// property block in the paragraph has children, since nothing could then change.
			if (!hasStyles && !paragraph.Descendants(WordNamespace + "rPr").Any(static element => element.HasElements))
			{
				return;
			}

			// Both bases are resolved at most once per call, on the first run that needs them, and
			// are then reused for the paragraph's later runs.
			RunState? paragraphState = null;
			RunState[] alternativeBases = null;
			// Counts open complex fields across the runs of this paragraph; it starts at zero on
			// each call.
			int computedDepth = 0;
			foreach (XElement run in paragraph.Descendants(WordNamespace + "r"))
			{
				// Skips runs whose nearest paragraph is a nested one, runs inside deleted
				// revisions, and runs inside Office Math.
				if (run.Ancestors(WordNamespace + "p").FirstOrDefault() != paragraph || run.Ancestors(WordNamespace + "del").Any() || run.Ancestors(DocumentMath.OfficeMath + "oMath").Any())
				{
					continue;
				}

				// This reflects fields opened by earlier runs or an enclosing fldSimple. Any
				// fldChar in this run then marks the run itself as field content.
				bool computedField = computedDepth > 0 || run.Ancestors(WordNamespace + "fldSimple").Any();
				foreach (XElement character in run.Elements(WordNamespace + "fldChar"))
				{
					string type = (string)character.Attribute(WordNamespace + "fldCharType");
					if (type == "begin")
					{
						computedDepth++;
					}

					// An unmatched end is ignored, so the depth never goes below zero.
					if (type == "end" && computedDepth > 0)
					{
						computedDepth--;
					}

					computedField = true;
				}

				// Only w:t elements without child elements are treated as convertible text.
				XElement[] texts = run.Elements(WordNamespace + "t").Where(static text => !text.HasElements).ToArray();
				// A run with no text is still handled when style languages exist and it holds a
				// symbol or hyphen element, so that its language can be written. Such a run stops
				// at the texts.Length check below.
				if (texts.Length == 0 && (!hasStyleLanguages || !run.Elements().Any(static element => element.Name == WordNamespace + "sym" || element.Name == WordNamespace + "noBreakHyphen" || element.Name == WordNamespace + "softHyphen")))
				{
					continue;
				}

				XElement properties = run.Element(WordNamespace + "rPr");
				RunState bases = paragraphState ??= primary.ResolveParagraph(paragraph);
				RunState state = primary.ResolveRun(bases, properties);
				if (alternatives.Length > 0)
				{
					alternativeBases ??= alternatives.Select(style => style.ResolveParagraph(paragraph)).ToArray();
					for (int i = 0; i < alternatives.Length; i++)
					{
						RunState alternate = alternatives[i].ResolveRun(alternativeBases[i], properties);
						// An alternative is compared only on the aspects it actually defines, so a
						// sheet with no lang cannot cause a language conflict.
						if (alternatives[i].HasLanguages && !SameLanguages(state.Languages, alternate.Languages))
						{
							throw new InvalidDataException("I fogli di stile Word assegnano lingue diverse allo stesso testo. Conserva l’originale e verifica gli stili in una copia.");
						}

						// A missing alignment is treated as "baseline" on both sides, so null and
						// "baseline" count as equal.
						if (alternatives[i].HasScientific && (alternate.Strike != state.Strike || alternate.DoubleStrike != state.DoubleStrike || (alternate.Alignment ?? "baseline") != (state.Alignment ?? "baseline")))
						{
							throw CreateDataError("stili Word con effetti discordanti per apici, pedici o barrature");
						}
					}
				}

				// The language resolved from the styles becomes a direct w:lang whenever it
				// differs from what the run already states, replacing any existing lang element.
				if (hasStyleLanguages && state.Languages.Specified && !SameLanguages(state.Languages, WordRunLanguages.FromXml(properties)))
				{
					if (properties == null)
					{
						properties = new XElement(WordNamespace + "rPr");
						// AddFirst keeps rPr as the first child of the run, the position the
						// WordprocessingML schema requires.
						run.AddFirst(properties);
					}
					XElement language = state.Languages.ToXml();
					XElement existing = properties.Element(WordNamespace + "lang");
					if (existing == null)
					{
						properties.Add(language);
					}
					else
					{
						existing.ReplaceWith(language);
					}
				}

				if (texts.Length == 0)
				{
					continue;
				}

				// Any text that resolves to strike or double strike ends the whole conversion with
				// an exception.
				if (state.Strike || state.DoubleStrike)
				{
					throw new InvalidDataException("Il documento Word contiene testo barrato. Conserva l’originale. In una copia Word elimina le parti annullate oppure rendi esplicita la correzione nel testo e riapri la copia.");
				}

				if (state.Alignment is "superscript" or "subscript")
				{
					// Script text inside a field is rejected because the field result would be
					// regenerated when the field updates.
					if (computedField)
					{
						throw CreateDataError("un campo Word con apice o pedice che cambierebbe all’aggiornamento");
					}

					foreach (XElement text in texts)
					{
						if (text.HasElements)
						{
							throw CreateDataError("testo Word strutturato dentro un apice o un pedice");
						}

						// Example: superscript "n-1" becomes "ⁿ⁻¹", and subscript "i+1" becomes
						// "ᵢ₊₁".
						text.Value = ConvertToScriptCharacters(text.Value, state.Alignment == "superscript");
					}

					if (!warned)
					{
						warnings.Add(Notice);
						warned = true;
					}
				}

				if (properties != null)
				{
					// This runs only for runs that hold text. By now any strike that is left is
					// off and any alignment is already in the characters, so the direct properties
					// can go; properties from styles are not touched.
					properties.Elements().Where(IsScriptOrStrikeProperty).Remove();
				}
			}
		}

		/// <summary>
		/// Languages match only when the Latin, EastAsian and ComplexScript values all match,
		/// compared ordinally and ignoring case; two nulls count as equal.
		/// </summary>
		private static bool SameLanguages(WordRunLanguages value, WordRunLanguages other) => StringComparer.OrdinalIgnoreCase.Equals(value.Latin, other.Latin) && StringComparer.OrdinalIgnoreCase.Equals(value.EastAsian, other.EastAsian) && StringComparer.OrdinalIgnoreCase.Equals(value.ComplexScript, other.ComplexScript);

		/// <summary>
		/// source and target are read in parallel by index, so each character's position in source
		/// picks its replacement.
		/// </summary>
		private static string ConvertToScriptCharacters(string text, bool superscript)
		{
			string source = superscript ? "0123456789+−=()abcdefghijklmnoprstuvwxyzABDEGHIJKLMNOPRTUVW" : "0123456789+−=()aehijklmnoprstuvxβγρφχ";
			string target = superscript ? "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ᵃᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐⁿᵒᵖʳˢᵗᵘᵛʷˣʸᶻᴬᴮᴰᴱᴳᴴᴵᴶᴷᴸᴹᴺᴼᴾᴿᵀᵁⱽᵂ" : "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓᵦᵧᵨᵩᵪ";
			var converted = new StringBuilder(text.Length);
			foreach (char character in text)
			{
				// Whitespace and characters that are already script forms are copied unchanged, so
				// running the conversion twice gives the same result.
				if (char.IsWhiteSpace(character) || target.Contains(character))
				{
					converted.Append(character);
					continue;
				}

				// An ASCII hyphen is looked up as the minus sign U+2212, so "-" and "−" both map
				// to the script minus. Any other character outside the table throws.
				int index = source.IndexOf(character == '-' ? '−' : character);
				if (index < 0)
				{
					throw CreateDataError((superscript ? "un apice" : "un pedice") + " senza una rappresentazione Unicode univoca");
				}

				converted.Append(target[index]);
			}

			return converted.ToString();
		}

		private readonly record struct RunState(string Alignment, bool Strike, bool DoubleStrike, WordRunLanguages Languages)
		{
			/// <summary>
			/// With toggles true, a strike value of "on" flips the inherited strike rather than
			/// setting it: an inherited true with "on" gives false. DoubleStrike and Alignment are
			/// always replaced directly.
			/// </summary>
			internal RunState WithStyle(XElement properties, bool toggles)
			{
				if (properties == null)
				{
					return this;
				}

				string overrideStrike = ReadPropertyValue(properties, "strike");
				string overrideDoubleStrike = ReadPropertyValue(properties, "dstrike");
				string overrideAlignment = ReadPropertyValue(properties, "vertAlign");
				return new RunState(
					overrideAlignment ?? Alignment,
					overrideStrike == null ? Strike : toggles ? Strike ^ overrideStrike == "on" : overrideStrike == "on",
					overrideDoubleStrike == null ? DoubleStrike : overrideDoubleStrike == "on",
					ReadLanguages(properties));
			}

			/// <summary>
			/// Merges attribute by attribute, so a lang that sets only Latin keeps the inherited
			/// EastAsian and ComplexScript values.
			/// </summary>
			private WordRunLanguages ReadLanguages(XElement properties)
			{
				if (properties.Element(WordNamespace + "lang") == null)
				{
					return Languages;
				}

				WordRunLanguages read = WordRunLanguages.FromXml(properties);
				return new WordRunLanguages(read.Latin ?? Languages.Latin, read.EastAsian ?? Languages.EastAsian, read.ComplexScript ?? Languages.ComplexScript);
			}
		}

		private sealed partial class StyleResolver
		{
			/// <summary>
			/// Keyed by (type, styleId); a missing type counts as "paragraph" and a missing id as
			/// "". Duplicate keys are kept together under the same key.
			/// </summary>
			private readonly ILookup<(string, string), XElement> styles;
			/// <summary>
			/// Maps a style type to the id of the style marked as its default. When several styles
			/// of one type are marked, the last one read wins.
			/// </summary>
			private readonly Dictionary<string, string> defaults;
			private readonly Dictionary<(string, string, RunState), RunState> cache;
			private readonly XElement defaultProperties;
			internal bool HasScientific { get; }
			internal bool HasLanguages { get; }
			internal bool HasProperties => HasScientific || HasLanguages;

			internal StyleResolver(XElement stylesPart)
			{
				defaults = new Dictionary<string, string>();
				cache = new Dictionary<(string, string, RunState), RunState>();
				XElement[] parsed = stylesPart?.Elements(WordNamespace + "style").ToArray() ?? Array.Empty<XElement>();
				styles = parsed.ToLookup(static style => ((string)style.Attribute(WordNamespace + "type") ?? "paragraph", (string)style.Attribute(WordNamespace + "styleId") ?? ""));
				// The document-wide default run properties, or null when any element along
				// docDefaults/rPrDefault/rPr is absent.
				defaultProperties = stylesPart?.Element(WordNamespace + "docDefaults")?.Element(WordNamespace + "rPrDefault")?.Element(WordNamespace + "rPr");
				HasScientific = defaultProperties?.Elements().Any(IsScriptOrStrikeProperty) == true
					|| parsed.Any(static style => style.Element(WordNamespace + "rPr")?.Elements().Any(IsScriptOrStrikeProperty) == true);
				HasLanguages = defaultProperties?.Element(WordNamespace + "lang") != null || parsed.Any(static style => style.Element(WordNamespace + "rPr")?.Element(WordNamespace + "lang") != null);
				// A resolver without relevant properties stops here, so its defaults map stays
				// empty.
				if (!HasProperties)
				{
					return;
				}

				foreach (XElement style in parsed)
				{
					string attribute = (string)style.Attribute(WordNamespace + "default");
					// Only "1", "true" and "on" mark a default; a style without a styleId is not
					// recorded.
					if (attribute is "1" or "true" or "on")
					{
						XAttribute id = style.Attribute(WordNamespace + "styleId");
						if (id != null)
						{
							defaults[(string)style.Attribute(WordNamespace + "type") ?? "paragraph"] = id.Value;
						}
					}
				}
			}
		}
	}
}
