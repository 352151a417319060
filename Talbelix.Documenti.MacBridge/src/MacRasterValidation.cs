/*
 * Checks that an uploaded PNG is one static image within size limits and that its pixel data
 * inflates to exactly the declared dimensions. RequireOcrPng checks the signature, header and
 * chunk layout, then calls Require. Require checks pixel format, chunk CRCs and ordering, and
 * streams the image data row by row without keeping the decoded pixels.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Talbelix.Documenti.Core.Tactile;

/// <summary>
/// Builds a lookup table, once, for the reflected CRC-32 that PNG uses, covering all 256 byte
/// values.
/// </summary>
static class MacRasterValidation { static readonly uint[] CrcTable = Enumerable.Range(0,256).Select(n=>{uint c=(uint)n;for(var k=0;k<8;k++)c=(c&1)!=0 ? 0xEDB88320U ^ (c>>1):c>>1;return c;}).ToArray();
 static uint Crc(ReadOnlySpan<byte> data){uint c=uint.MaxValue;foreach(var b in data)c=CrcTable[(c^b)&0xFF]^(c>>8);return c^uint.MaxValue;}
 /// <summary>
 /// 33 bytes is the minimum for the 8-byte signature plus a complete 25-byte IHDR chunk, which must
 /// come first with length 13.
 /// </summary>
 public static void RequireOcrPng(byte[] bytes){ if(bytes.Length>32*1024*1024||bytes.Length<33||!bytes.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})||System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8))!=13||!bytes.AsSpan(12,4).SequenceEqual("IHDR"u8)) throw new InvalidDataException("PNG OCR non valido o oltre32MiB.");
 // Each side is capped at 12000 and the area at twelve million pixels.
 var width=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16)); var height=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20)); if(width>12000 || height>12000 || width==0 || height==0 || (long)width*height>12000000L) throw new InvalidDataException("PNG OCR oltre dodici milioni di pixel o dimensioni non valide.");
 // Each chunk takes 12 bytes beyond its data (length, type and CRC), and the length check keeps
 // offset inside the array. IEND must be empty and end the file exactly, so trailing bytes fail.
 var offset=8; bool ended=false,data=false; while(offset<bytes.Length){ if(bytes.Length-offset<12) throw new InvalidDataException("Blocco PNG OCR troncato."); var length=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset)); if(length>bytes.Length-offset-12) throw new InvalidDataException("Blocco PNG OCR oltre il file."); var type=bytes.AsSpan(offset+4,4); if(type.SequenceEqual("acTL"u8)||(offset!=8&&type.SequenceEqual("IHDR"u8))) throw new InvalidDataException("PNG animato o intestazione ripetuta: usare una copia statica."); if(type.SequenceEqual("IDAT"u8))data=true; if(type.SequenceEqual("IEND"u8)){ if(length!=0||offset+12!=bytes.Length)throw new InvalidDataException("Fine PNG OCR non valida.");ended=true;} offset+=(int)length+12;}
 if(!ended||!data) throw new InvalidDataException("PNG OCR senza pixel o fine valida."); Require(bytes,new RasterImageHeader("PNG",(int)width,(int)height,1));}
 /// <summary>
 /// Non-PNG headers pass unchecked. Bit depth must be legal for the colour type, and compression,
 /// filter method and interlace must be 0, 0, and 0 or 1.
 /// </summary>
 public static void Require(byte[] bytes,RasterImageHeader info){ if(info.Format!="PNG")return; var depth=bytes[24]; var colorType=bytes[25]; var channels=colorType switch{0=>1,2=>3,3=>1,4=>2,6=>4,_=>0}; if(channels==0||(colorType==0&&depth is not (1 or 2 or 4 or 8 or 16))||(colorType==2&&depth is not (8 or 16))||(colorType==3&&depth is not (1 or 2 or 4 or 8))||(colorType is 4 or 6 && depth is not (8 or 16))||bytes[26]!=0||bytes[27]!=0||bytes[28]>1)throw new InvalidDataException("Struttura dei pixel PNG non supportata.");
 // The CRC spans type and data. IDAT chunks must be contiguous and are concatenated. PLTE must
 // come before them and hold at most 256 RGB entries, and unknown critical chunks (uppercase first
 // letter) are rejected.
 using var memory=new MemoryStream();var offset=8;var data=false;var ended=false;var palette=false;while(offset<bytes.Length){var length=checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset,4)));var type=bytes.AsSpan(offset+4,4);if(Crc(bytes.AsSpan(offset+4,length+4))!=System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset+8+length,4)))throw new InvalidDataException("Integrità CRC del blocco PNG non valida.");if(type.SequenceEqual("IDAT"u8)){if(ended)throw new InvalidDataException("Blocchi pixel PNG non consecutivi.");data=true;memory.Write(bytes,offset+8,length);}else if(data)ended=true;if(type.SequenceEqual("PLTE"u8)){if(data||length==0||length%3!=0||length>768)throw new InvalidDataException("Tavolozza PNG non valida.");palette=true;}if(type[0] is >= (byte)'A'and <= (byte)'Z' && !type.SequenceEqual("IHDR"u8)&&!type.SequenceEqual("PLTE"u8)&&!type.SequenceEqual("IDAT"u8)&&!type.SequenceEqual("IEND"u8))throw new InvalidDataException("Blocco PNG critico non supportato.");offset=checked(offset+length+12);}
 // Palette images without PLTE fail here.
 if(colorType==3&&!palette||memory.Length==0)throw new InvalidDataException("PNG senza dati pixel o tavolozza necessari.");memory.Position=0;using var decoded=new ZLibStream(memory,CompressionMode.Decompress);var buffer=new byte[8192];var consumed=0L;
 // Each row is one filter byte plus ceil(width·depth·channels/8) bytes, so width 10 at 1-bit grey
 // gives 2 bytes. Inflated bytes are capped at 64 MiB across all calls, and rows are read and
 // discarded.
 void Rows(int width,int height){if(width==0||height==0)return;var row=checked((width*(long)depth*channels+7L)/8L);if((row+1)*height>64L*1024*1024-consumed)throw new InvalidDataException("Pixel PNG decompressi oltre il limite.");for(var y=0;y<height;y++){var filter=decoded.ReadByte();if(filter<0||filter>4)throw new InvalidDataException("Flusso pixel PNG incompleto o filtro non valido.");consumed++;var left=row;while(left>0){var got=decoded.Read(buffer,0,(int)Math.Min(buffer.Length,left));if(got==0)throw new InvalidDataException("Flusso pixel PNG troncato.");left-=got;consumed+=got;}}}
 // Interlaced images are read as seven Adam7 passes, so a width of 10 gives 2, 1, 3, 2, 5, 5 and
 // 10 columns.
 if(bytes[28]==0)Rows(info.Width,info.Height);else{var x=new[]{0,4,0,2,0,1,0}; var y=new[]{0,0,4,0,2,0,1}; var dx=new[]{8,8,4,4,2,2,1}; var dy=new[]{8,8,8,4,4,2,2}; for(var pass=0;pass<7;pass++)Rows(info.Width<=x[pass]?0:(info.Width-x[pass]+dx[pass]-1)/dx[pass],info.Height<=y[pass]?0:(info.Height-y[pass]+dy[pass]-1)/dy[pass]);}
 // Leftover inflated data means more pixels than the header declares.
 if(decoded.ReadByte()!=-1)throw new InvalidDataException("Il flusso PNG contiene più pixel delle dimensioni dichiarate.");}}
