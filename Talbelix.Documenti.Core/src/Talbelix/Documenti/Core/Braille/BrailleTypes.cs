/*
 * Enumerations for braille output, embosser encodings, math input and tab separators, plus a
 * spooling session contract. BrailleSpoolStage names the same steps as the IBrailleSpoolSession
 * methods, with OpenQueue before them.
 */
namespace Talbelix.Documenti.Core.Braille;

public enum BrailleChordMode { Simultaneous, AccumulateAndConfirm }
public enum BraillePageParity { All, Odd, Even }
public enum BrailleRawSupport { Unknown, Supported, NotSupported }
public enum BrailleReadyEncoding { NorthAmericanAscii6, UnicodeUtf8, WinTalBraCod6, WinTalBraProof6 }
public enum BrailleSpoolStage { OpenQueue, StartDocument, StartPage, Write, EndPage, EndDocument }
public enum EmbosserFileEncoding { Unconfirmed, NorthAmericanBrfSixDot, PumaNativeSixDot }
public enum MathInputFormat { Linear, MathMl, Latex, Chemistry }
public enum TabFieldSeparator { Semicolon, LineBreak, SingleSpace }
public enum WinTalBraProofEncoding { Windows1252, Dos850, Utf8 }

public interface IBrailleSpoolSession : IDisposable
{
    void StartDocument(string documentName);
    void StartPage();
    int Write(byte[] bytes, int offset, int count);
    void EndPage();
    void EndDocument();
    void Abort();
}
