/*
 * Imports a legacy binary Word file as plain text. Import reads at most 32 MiB, passes DOCX
 * content to the DOCX importer and rejects RTF or unknown signatures. It then checks header fields
 * and locates the piece table in the table stream. Pieces joins the pieces into one character
 * stream of the declared length, and Text hides field instructions and maps control characters
 * before the result becomes a validated document.
 */
namespace Talbelix.Documenti.Core;
public static class LegacyWordText
{
  const string CopyNotice = "È stata aperta una copia del testo principale del vecchio documento Word. Formattazione, revisioni, note, immagini, campi e tabelle possono richiedere il confronto con l’originale. Per conservarne la struttura, convertire l’originale in DOCX.";
  const int MaxCharacters = 1_000_000;
  static readonly System.Text.Encoding UnicodeStrict = new System.Text.UnicodeEncoding(false,false,true);
  public static LoadResult Import(Stream source)
  {
    using var copy = DocumentFormats.ReadBounded(source, 32 * 1024 * 1024);
    var buffer = copy.ToArray();
    if (buffer.AsSpan().StartsWith("PK\x03\x04"u8)) { var docx=DocumentFormats.ImportDocx(copy); return new(docx.Document,[..docx.Warnings,"Il file con estensione DOC contiene un documento DOCX. Salvare una nuova copia con l’estensione corretta."]); }
    if (buffer.AsSpan().StartsWith("{\\rtf"u8)) throw new InvalidDataException("Questo file .doc contiene testo RTF. Duplicare il file, dare alla copia l’estensione .rtf e usare il comando di apertura o importazione RTF."); 
    if (!buffer.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xD0,0xCF,0x11,0xE0,0xA1,0xB1,0x1A,0xE1])) throw new InvalidDataException("Formato DOC non riconosciuto. Aprire il file nell’applicazione che lo ha creato e salvarne una copia DOCX.");
    var cfb=new CompoundFile.CompoundFileReader(buffer); var fib=cfb.OpenStream("WordDocument");
    if (fib.Length<12 || U16(fib,0)!=0xA5EC) throw Damaged();
    int flags=U16(fib,10); if((flags&0x8100)!=0) throw new InvalidDataException("Il documento Word è cifrato. Dopo averlo aperto con la password in Word, salvare una copia DOCX accessibile a Syvolor.");
    // The 426-byte minimum lets the 4-byte reads at offsets 418 and 422 fit.
    if(fib.Length<426||U16(fib,2)<193||U16(fib,32)!=14||U16(fib,62)!=22||U16(fib,152)<34) throw Damaged();
    var table=cfb.OpenStream((flags&0x0200)!=0?"1Table":"0Table"); int count=I32(fib,76); if(count<0 || count>MaxCharacters) throw Damaged();
    var plc=Sub(table,I32(fib,418),I32(fib,422));
    // Leading entries whose first byte is 1 are skipped; each takes 3 bytes plus its 16-bit size,
    // so a size of 5 skips 8 bytes.
    while(!plc.IsEmpty && plc[0]==1){int length=3+U16(plc,1); if(length>plc.Length)throw Damaged(); plc=plc[length..];}
    // The remaining entry must start with 2, and its 32-bit size must equal the bytes after its
    // 5-byte header, so 41 bytes need a size of 36.
    if(plc.Length<9||plc[0]!=2||I32(plc,1)!=plc.Length-5) throw Damaged();
    var parts=Pieces(fib,plc[5..],count);
    var text=Text(parts); if(text.Count(c=>c=='\n')>=100_000) throw new InvalidDataException("Troppi paragrafi per una sola copia Syvolor. Suddividere il documento di origine.");
    var document=DocumentContent.FromText(text, "", ""); DocumentModel.Validate(document); return new(document,[CopyNotice]);
  }
  static string Pieces(byte[] b,ReadOnlySpan<byte> plc,int count)
  {
    // The table holds n+1 positions and then n 8-byte descriptors, 12n+4 bytes in all, so two
    // pieces take 28 bytes.
    if((plc.Length-4)%12!=0 || I32(plc,0)!=0) throw Damaged();
    int n=(plc.Length-4)/12; if(I32(plc,n*4)<count) throw Damaged();
    var sb=new System.Text.StringBuilder(count);
    for(int i=0;i<n && sb.Length<count;i++)
    {
      int c=I32(plc,i*4), e=I32(plc,(i+1)*4);
      // Pieces must be contiguous and non-empty, each starting where the gathered text ends.
      if(c!=sb.Length||e<=c) throw Damaged();
      // The last piece is clipped to the declared count: a start of 90, an end of 120 and a count
      // of 100 read 10 characters.
      int want=Math.Min(e,count)-c;
      int descriptor=I32(plc,4*(n+1)+8*i+2);
      int offset=descriptor&0x3FFFFFFF;
      // With bit 30 set, characters are single bytes at half the stored offset, mapped through
      // Cp1252; otherwise they are 2-byte little-endian units.
      if((descriptor&0x40000000)!=0)
      {
        if((offset&1)!=0) throw Damaged();
        foreach(var x in Sub(b,offset/2,want)) sb.Append(Cp1252(x));
      }
      else { var wide=Sub(b,offset,2*want); for(int p=0;p<wide.Length;p+=2) sb.Append((char)U16(wide,p)); }
    }
    if(sb.Length!=count) throw Damaged();
    // The strict encoder throws on unpaired surrogates; only that check matters, not the count.
    var result=sb.ToString(); UnicodeStrict.GetByteCount(result); return result;
  }
  static char Cp1252(byte value) => value is >= 0x80 and <= 0x9F ? "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ"[value-0x80] : (char)value;
  static string Text(string input)
  {
    var stack=new Stack<bool>(); var output=new System.Text.StringBuilder(input.Length); int hidden=0;
    foreach(char c in input)
    {
      // A field start hides text until its separator resumes output; the end marker also stops
      // hiding if no separator came, so \x13 PAGE \x14 3\x15 yields 3; nesting is capped at 64.
      switch(c){case '\x13':if(stack.Count>=64)throw Damaged();stack.Push(true);hidden++;continue;case '\x14':if(!stack.TryPop(out var separated)||!separated)throw Damaged();hidden--;stack.Push(false);continue;case '\x15':if(!stack.TryPop(out var visible))throw Damaged();if(visible)hidden--;continue;}
      if(hidden>0)continue;
      // \r, \v and \f become newlines, \a and \t become tabs, and \x01 and \x08 become a
      // placeholder; other control characters are dropped.
      switch(c){case '\r':case '\v':case '\f':output.Append('\n');break;case '\a':case '\t':output.Append('\t');break;case '\x01':case '\x08':output.Append("[Oggetto Word]");break;case '\x1E':output.Append('‑');break;case '\x1F':output.Append('\u00AD');break;default:if(!char.IsControl(c))output.Append(c);break;}
    }
    // Unclosed fields are rejected, and a single trailing newline is trimmed.
    if(stack.Count!=0)throw Damaged(); if(output.Length>0&&output[^1]=='\n')output.Length--; return output.ToString();
  }
  static InvalidDataException Damaged()=>new("Struttura del vecchio DOC danneggiata o non gestita. Salvare una copia DOCX nell’applicazione di origine.");
  /// <summary>
  /// Comparing o with b.Length - c avoids the overflow that o + c could reach.
  /// </summary>
  static ReadOnlySpan<byte> Sub(ReadOnlySpan<byte> b,int o,int c)=> o<0||c<0||o>b.Length-c ? throw Damaged() : b.Slice(o,c);
  static int U16(ReadOnlySpan<byte> b,int o)=>System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(Sub(b,o,2));
  static int I32(ReadOnlySpan<byte> b,int o)=>System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(Sub(b,o,4));
}
