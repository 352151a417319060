//
// TactileImageReader.cs
// Talbelix.Documenti.Windows
//
// Bounded Windows decoding for raster images embedded in accessible tactile
// documents. Core validates headers before calling this decoder.
//

using System;
using System.IO;
using System.Security.Cryptography;
using StbImageSharp;
using Talbelix.Documenti.Core.Tactile;

namespace Talbelix.Documenti.Windows;

internal static class TactileImageReader
{
	/// <summary>
	/// Buffers the whole stream, validates the header, decodes to RGBA, reorders the channels and
	/// hashes the encoded bytes.
	/// </summary>
	public static TactileRasterImage Read(Stream source)
	{
		ArgumentNullException.ThrowIfNull(source);
		using MemoryStream copy = new();
		byte[] buffer = new byte[16 * 1024];
		int read;
		while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
		{
			// The check runs before each write, so exactly 16 MiB (16,777,216 bytes) is accepted
			// and the first chunk that would exceed it throws before being copied.
			if (copy.Length + read > 16L * 1024 * 1024)
				throw new InvalidDataException("Immagine oltre il limite di sedici megabyte.");
			copy.Write(buffer, 0, read);
		}
		byte[] bytes = copy.ToArray();
		RasterImageHeader header = RasterImageHeader.Inspect(bytes);
		ImageResult decoded;
		try { decoded = StbImageSharp.ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha); }
		catch (Exception ex) when (ex is not OutOfMemoryException) { throw new InvalidDataException("Immagine PNG o JPEG non leggibile: " + ex.Message, ex); }
		// Cross-checks decoder output against the header; checked() turns an overflowing width ×
		// height × 4 into an OverflowException instead of a wrapped size.
		if (decoded.Width != header.Width || decoded.Height != header.Height || decoded.Data.Length != checked(header.Width * header.Height * 4))
			throw new InvalidDataException("Dimensioni del decoder diverse dall'intestazione: immagine non caricata.");
		byte[] pixels = decoded.Data;
		// Swaps bytes 0 and 2 of every pixel, turning RGBA into BGRA order in place.
		for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
		// The hash covers the original encoded bytes, not the pixels, as uppercase hexadecimal.
		return new TactileRasterImage(header.Width, header.Height, pixels, Convert.ToHexString(SHA256.HashData(bytes)), header.Orientation);
	}
}
