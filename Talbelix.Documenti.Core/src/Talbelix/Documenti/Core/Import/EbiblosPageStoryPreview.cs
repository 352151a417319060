/*
 * Captures the imported document as exported Tadoc bytes at construction, alongside the
 * reconstructed document's hash and a description. Each CreateCopy call re-imports those stored
 * bytes rather than handing out the imported instance itself.
 */
namespace Talbelix.Documenti.Core.Import;

using System.IO;

public sealed class EbiblosPageStoryPreview
{
	private readonly byte[] _result;

	public string DocumentSha256
	{
		get;
	}

	public string Description
	{
		get;
	}

	internal EbiblosPageStoryPreview(DocumentContent reconstructed, DocumentContent imported, string description)
	{
		DocumentSha256 = EbiblosPageStoryReconstruction.ComputeDocumentHash(reconstructed);
		Description = description;
		using var memoryStream = new MemoryStream();
		RichDocumentFormats.ExportTadoc(imported, memoryStream);
		_result = memoryStream.ToArray();
	}

	public DocumentContent CreateCopy()
	{
		// The stream is read-only over the stored bytes, so importing cannot write into them.
		using var stream = new MemoryStream(_result, writable: false);
		return RichDocumentFormats.ImportTadoc(stream).Document;
	}
}
