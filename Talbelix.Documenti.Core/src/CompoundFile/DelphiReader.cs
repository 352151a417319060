/*
 * Parses a Delphi-style binary component stream from a byte array. ReadComponent reads each
 * component's header, properties and nested components recursively, and ReadValue decodes each
 * tagged value into a DelphiDataValue that keeps its byte offsets and raw payload. An optional
 * ReaderRegistry can take over single properties through BeginList, EndList, ReadValue and
 * ReadCustomValue. Depth, node counts and lengths are bounded, and malformed input raises
 * InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Talbelix.Documenti.Core.Import;

namespace CompoundFile;

internal sealed class DelphiReader
{
    /// <summary>
    /// Both decoders throw on invalid bytes instead of substituting characters, and UTF-16 is read
    /// little-endian without a byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true); private static readonly UnicodeEncoding Utf16 = new(false, false, true);
    private readonly byte[] _source; private readonly ReaderRegistry? _schema;
    /// <summary>
    /// Reading begins at offset 4, so the first four bytes are skipped. PeekTag throws instead of
    /// returning a sentinel, so every loop that waits for a zero terminator fails on truncated
    /// input.
    /// </summary>
    private int _position = 4, _depth, _nodes, _manualLists; internal int Position => _position; internal byte PeekTag => _position < _source.Length ? _source[_position] : throw new InvalidDataException("Flusso Delphi troncato prima del terminatore richiesto.");
    internal DelphiReader(byte[] source, ReaderRegistry? schema) { _source = source; _schema = schema; }
    /// <summary>
    /// EnterDepth also counts a node, so nested values, properties and set entries all draw on the
    /// same 100000 budget.
    /// </summary>
    private void EnterNode() { if (++_nodes > 100000) throw new InvalidDataException("Flusso Delphi oltre centomila nodi."); }
    private void EnterDepth() { if (++_depth > 32) throw new InvalidDataException("Flusso Delphi oltre trentadue livelli."); EnterNode(); }
    private byte ReadByte() => ReadSpan(1)[0];
    private ReadOnlySpan<byte> ReadSpan(int count) { if (count < 0 || count > _source.Length - _position) throw new InvalidDataException("Valore Delphi troncato o oltre il flusso."); var s = _source.AsSpan(_position, count); _position += count; return s; }
    private string AsciiString(ReadOnlySpan<byte> bytes, bool requireAlnum = false) { if (bytes.ContainsAnyExceptInRange((byte)0,(byte)127)) throw new InvalidDataException("Stringa Delphi legacy non ASCII: codifica originale non dimostrata."); var s=Encoding.ASCII.GetString(bytes); if(requireAlnum && s.Any(c=>char.IsControl(c)||char.IsWhiteSpace(c))) throw new InvalidDataException("Nome Delphi con separatori o controlli non valido."); return s; }
    private string Short() { return AsciiString(ReadSpan(ReadByte()), true); }
    /// <summary>
    /// Reads a little-endian unsigned element count and returns it in bytes. For a WideString with
    /// size 2 and a count of 3 it returns 6. A count above max/size or above the remaining bytes
    /// divided by size is rejected before any read.
    /// </summary>
    private int Count(int max,int size=1){uint n=BinaryPrimitives.ReadUInt32LittleEndian(ReadSpan(4));if(n>(uint)(max/size)||n>(uint)((_source.Length-_position)/size))throw new InvalidDataException("Lunghezza Delphi eccessiva, negativa o troncata.");return checked((int)n*size);}
    /// <summary>
    /// The finally block restores depth even when parsing throws.
    /// </summary>
    internal DelphiComponentNode ReadComponent() { EnterDepth(); int start=_position;
      // A leading byte whose high nibble is 0xF carries flags in its low nibble, and only bits 0
      // to 2 are allowed. Bit value 2 means an integer index follows, so 0xF2 gives flags 2 and
      // then reads the index. Children are read until a zero tag, which is then consumed.
      try{byte flags=0;int? ix=null;if((PeekTag&0xF0)==0xF0){flags=(byte)(ReadByte()&0x0F);if((flags&~0x07)!=0)throw new InvalidDataException("Flag del componente Delphi non riconosciuti.");if((flags&2)!=0)ix=checked((int)ReadIntegerValue().IntegerValue.Value);} var cls=Short(); if(cls.Length==0)throw new InvalidDataException("Nome della classe Delphi vuoto."); var name=Short(); var props=ReadProperties(cls); var children=new List<DelphiComponentNode>(); while(PeekTag!=0)children.Add(ReadComponent()); ReadByte(); return new(cls,name,flags,ix,start,_position-start,props,children);}finally{_depth--;}}
    /// <summary>
    /// Property names must be unique, ignoring case. A registered reader must return a Custom value
    /// that spans exactly the bytes it consumed and must leave manual lists and depth as it found
    /// them, or the stream is rejected.
    /// </summary>
    private IReadOnlyList<DelphiDataProperty> ReadProperties(string? className=null){var list=new List<DelphiDataProperty>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);while(PeekTag!=0){EnterNode();int o=_position;var name=Short();if(!seen.Add(name))throw new InvalidDataException("Proprietà Delphi duplicata, anche con maiuscole diverse.");DelphiDataValue v;if(className is not null&&(_schema?.TryGetReader(className,name,out var p)??false)){int os=_position;int ml=_manualLists;int d=_depth;v=p(this);if(v is not{Kind:DelphiDataKind.Custom}||v.SourceByteOffset!=os||v.SourceByteLength!=_position-os||_manualLists!=ml||_depth!=d)throw new InvalidDataException("Il profilo dati Delphi non ha delimitato esattamente la proprietà personalizzata.");} else{if(string.Equals(className,"TRVTableSW",StringComparison.OrdinalIgnoreCase)&&string.Equals(name,"C",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("La proprietà tabella C richiede uno schema esplicito: contiene più valori e componenti, non un valore Delphi singolo.");v=ReadValue();} list.Add(new(name,v,o,_position-o));}ReadByte();return Array.AsReadOnly(list.ToArray());}
    internal DelphiDataValue ReadIntegerValue(){var v=ReadValue();if(v.Kind is not(DelphiDataKind.Int8 or DelphiDataKind.Int16 or DelphiDataKind.Int32))throw new InvalidDataException("Intero Delphi tagged richiesto: supportati solo Int8, Int16 e Int32."); return v;}
    internal void BeginList(){if(ReadByte()!=1)throw new InvalidDataException("Inizio lista Delphi richiesto.");EnterDepth();_manualLists++;}
    /// <summary>
    /// The counter lets ReadProperties detect an unbalanced registered reader. EndList fails
    /// without reading when no list is open.
    /// </summary>
    internal void EndList(){if(_manualLists==0||ReadByte()!=0)throw new InvalidDataException("Fine lista Delphi richiesta.");_manualLists--;_depth--;}
    /// <summary>
    /// Every collected value and child must lie between start and the current position, so a custom
    /// value never points outside its own bytes.
    /// </summary>
    internal DelphiDataValue ReadCustomValue(int start,IReadOnlyList<DelphiDataValue>? values,IReadOnlyList<DelphiComponentNode>? children){EnterNode();if(start<4||start>_position||values is null||children is null||values.Any(v=>v is null||v.SourceByteOffset<start||(long)v.SourceByteOffset+v.SourceByteLength>_position)||children.Any(c=>c is null||c.SourceByteOffset<start||(long)c.SourceByteOffset+c.SourceByteLength>_position))throw new InvalidDataException("Intervallo della proprietà Delphi personalizzata non valido.");return new(DelphiDataKind.Custom,start,_position-start,start,_source.AsMemory(start,_position-start),null,null,null,values,null,null,children);}
    /// <summary>
    /// start includes the tag byte, while off moves past any length prefix, so the stored memory
    /// holds only the payload.
    /// </summary>
    internal DelphiDataValue ReadValue(){EnterDepth();int start=_position;try{byte raw=ReadByte();if(raw>21)throw new InvalidDataException("Tipo di valore Delphi non riconosciuto: la lunghezza non viene indovinata.");var k=(DelphiDataKind)raw;int off=_position; long? i=null;double? f=null;string? text=null;List<DelphiDataValue>? vals=null;List<DelphiCollectionItem>? coll=null;List<string>? set=null; switch(k){
      case DelphiDataKind.Int8:i=(sbyte)ReadByte();break;case DelphiDataKind.Int16:i=BinaryPrimitives.ReadInt16LittleEndian(ReadSpan(2));break;case DelphiDataKind.Int32:i=BinaryPrimitives.ReadInt32LittleEndian(ReadSpan(4));break;case DelphiDataKind.Int64:i=BinaryPrimitives.ReadInt64LittleEndian(ReadSpan(8));break;
      // Currency, Date and Extended payloads are skipped and kept only as raw bytes.
      case DelphiDataKind.Single:f=BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(ReadSpan(4)));break;case DelphiDataKind.Double:f=BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(ReadSpan(8)));break;case DelphiDataKind.Currency:case DelphiDataKind.Date:ReadSpan(8);break;case DelphiDataKind.Extended:ReadSpan(10);break;
      case DelphiDataKind.AnsiString or DelphiDataKind.Identifier:byte shortLength=ReadByte();off=_position;text=AsciiString(ReadSpan(shortLength));break;
      // Binary payloads are limited to 8388608 bytes and are not decoded.
      case DelphiDataKind.Binary:{int length=Count(8388608);off=_position;ReadSpan(length);break;}
      case DelphiDataKind.LegacyLongString:{int length=Count(1048576);off=_position;ReadSpan(length);break;}
      case DelphiDataKind.WideString or DelphiDataKind.Utf8String:{int length=Count(1048576,k==DelphiDataKind.WideString?2:1);off=_position;try{Encoding encoding=k==DelphiDataKind.WideString?Utf16:Utf8;text=encoding.GetString(ReadSpan(length));}catch(DecoderFallbackException ex){throw new InvalidDataException("Stringa Delphi UTF non valida.",ex);}break;}
      // A collection item may start with an Int8 to Int32 index and must then have byte 1. Its
      // properties are read without a class name, so no registry reader applies to them.
      case DelphiDataKind.List:vals=new();while(PeekTag!=0)vals.Add(ReadValue());ReadByte();break;case DelphiDataKind.Set:set=new();while(PeekTag!=0){EnterNode();set.Add(Short());}ReadByte();break;case DelphiDataKind.Collection:coll=new();while(PeekTag!=0){EnterNode();int itemStart=_position;long? ix=null;if(PeekTag is >=(byte)DelphiDataKind.Int8 and <=(byte)DelphiDataKind.Int32)ix=ReadIntegerValue().IntegerValue;if(ReadByte()!=1)throw new InvalidDataException("Elemento collezione Delphi privo del marcatore lista.");var props=ReadProperties();coll.Add(new(ix,props,itemStart,_position-itemStart));}ReadByte();break;case DelphiDataKind.Null or DelphiDataKind.False or DelphiDataKind.True or DelphiDataKind.Nil:break;default:throw new InvalidDataException("Valore Delphi non gestito.");}
      return new(k,start,_position-start,off,_source.AsMemory(off,_position-off),i,f,text,vals,coll,set,null);}finally{_depth--;}}
}
