/*
 * Holds the page setup of a document: paper size, orientation, margins, header and footer
 * distances, and the header and footer texts for first, even and other pages. The records below it
 * carry related data: where a page field sits, a run of text with an optional field, a chosen
 * header and footer with their text, and a set of four margins. Each type here only stores values.
 * The only derived values are the orientation-aware physical width and height.
 */
using System.Text.Json.Serialization;

namespace Talbelix.Documenti.Core;

public sealed record DocumentPageLayout
{
    /// <summary>
    /// The defaults describe a 210 by 297 mm portrait page with 20 mm margins and 10 mm header and
    /// footer distances. Header and footer parameters left out get the default value of
    /// DocumentPageText.
    /// </summary>
    public DocumentPageLayout(
        double WidthMillimeters = 210,
        double HeightMillimeters = 297,
        bool Landscape = false,
        double MarginLeft = 20,
        double MarginTop = 20,
        double MarginRight = 20,
        double MarginBottom = 20,
        double HeaderDistance = 10,
        double FooterDistance = 10,
        bool DifferentFirstPage = false,
        bool DifferentEvenPages = false,
        DocumentPageText Header = default!,
        DocumentPageText Footer = default!,
        DocumentPageText FirstHeader = default!,
        DocumentPageText FirstFooter = default!,
        DocumentPageText EvenHeader = default!,
        DocumentPageText EvenFooter = default!)
    {
        this.WidthMillimeters = WidthMillimeters;
        this.HeightMillimeters = HeightMillimeters;
        this.Landscape = Landscape;
        this.MarginLeft = MarginLeft;
        this.MarginTop = MarginTop;
        this.MarginRight = MarginRight;
        this.MarginBottom = MarginBottom;
        this.HeaderDistance = HeaderDistance;
        this.FooterDistance = FooterDistance;
        this.DifferentFirstPage = DifferentFirstPage;
        this.DifferentEvenPages = DifferentEvenPages;
        this.Header = Header;
        this.Footer = Footer;
        this.FirstHeader = FirstHeader;
        this.FirstFooter = FirstFooter;
        this.EvenHeader = EvenHeader;
        this.EvenFooter = EvenFooter;
    }

    /// <summary>
    /// Width and height are stored exactly as given whatever Landscape is. The orientation is
    /// applied only in PhysicalWidth and PhysicalHeight.
    /// </summary>
    public double WidthMillimeters { get; init; }
    public double HeightMillimeters { get; init; }
    public bool Landscape { get; init; }

    public double MarginLeft { get; init; }
    public double MarginTop { get; init; }
    public double MarginRight { get; init; }
    public double MarginBottom { get; init; }

    public double HeaderDistance { get; init; }
    public double FooterDistance { get; init; }

    /// <summary>
    /// These flags decide whether the First and Even header and footer variants apply.
    /// </summary>
    public bool DifferentFirstPage { get; init; }
    public bool DifferentEvenPages { get; init; }

    public DocumentPageText Header { get; init; }
    public DocumentPageText Footer { get; init; }
    public DocumentPageText FirstHeader { get; init; }
    public DocumentPageText FirstFooter { get; init; }
    public DocumentPageText EvenHeader { get; init; }
    public DocumentPageText EvenFooter { get; init; }

    /// <summary>
    /// MirrorMargins is not a constructor parameter, so it can be set only through an initializer.
    /// It is left out of JSON output while it is false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MirrorMargins { get; init; }

    [JsonIgnore]
    public double PhysicalWidth => Landscape ? HeightMillimeters : WidthMillimeters;

    [JsonIgnore]
    public double PhysicalHeight => Landscape ? WidthMillimeters : HeightMillimeters;

    /// <summary>
    /// Yields the 17 constructor values in constructor order. MirrorMargins is not among them.
    /// </summary>
    public void Deconstruct(
        out double WidthMillimeters,
        out double HeightMillimeters,
        out bool Landscape,
        out double MarginLeft,
        out double MarginTop,
        out double MarginRight,
        out double MarginBottom,
        out double HeaderDistance,
        out double FooterDistance,
        out bool DifferentFirstPage,
        out bool DifferentEvenPages,
        out DocumentPageText Header,
        out DocumentPageText Footer,
        out DocumentPageText FirstHeader,
        out DocumentPageText FirstFooter,
        out DocumentPageText EvenHeader,
        out DocumentPageText EvenFooter)
    {
        WidthMillimeters = this.WidthMillimeters;
        HeightMillimeters = this.HeightMillimeters;
        Landscape = this.Landscape;
        MarginLeft = this.MarginLeft;
        MarginTop = this.MarginTop;
        MarginRight = this.MarginRight;
        MarginBottom = this.MarginBottom;
        HeaderDistance = this.HeaderDistance;
        FooterDistance = this.FooterDistance;
        DifferentFirstPage = this.DifferentFirstPage;
        DifferentEvenPages = this.DifferentEvenPages;
        Header = this.Header;
        Footer = this.Footer;
        FirstHeader = this.FirstHeader;
        FirstFooter = this.FirstFooter;
        EvenHeader = this.EvenHeader;
        EvenFooter = this.EvenFooter;
    }
}

/// <summary>
/// Points to a field by the index of its paragraph and of its run within that paragraph.
/// </summary>
public sealed record DocumentPageFieldReference(
    int ParagraphIndex,
    int RunIndex,
    DocumentPageField Field);

/// <summary>
/// Field is null when the token is plain text.
/// </summary>
public sealed record DocumentPageToken(
    string Text,
    DocumentPageField? Field = null);

public sealed record ResolvedPageText(
    DocumentPageText Header,
    DocumentPageText Footer,
    string HeaderText,
    string FooterText);

/// <summary>
/// The order here is Left, Right, Top, Bottom, unlike the layout's Left, Top, Right, Bottom, so
/// positional construction must follow this order.
/// </summary>
public sealed record DocumentPageMargins(
    double Left,
    double Right,
    double Top,
    double Bottom);
