/*
 * Internal callbacks reporting a file part's start with its sizes, and compressed bytes read.
 */
namespace SharpCompress.Common {
	internal interface IExtractionListener {
		void FireFilePartExtractionBegin(string name, long size, long compressedSize);

		void FireCompressedBytesRead(long currentPartCompressedBytes, long compressedReadBytes);
	}
}
