/*
 * Reads an HTTP response body into a byte array under a size limit, accepting either no content
 * encoding or, when allowed, a single Brotli encoding. The encoded bytes are fully buffered and
 * checked against the limit and any declared Content-Length before decoding. Brotli output is then
 * checked against the same limit. Sizes are reported to PreparationDiagnostic at each stage, and
 * any rule broken raises InvalidDataException.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using Parasites.PatchCore.Diagnostics;

namespace Parasites.Accounts;

internal static class MetadataBody
{
    public static async Task<byte[]> ReadAsync(
        HttpResponseMessage response, int limit, bool allowBrotli,
        CancellationToken ct)
    {
        var encodings = response.Content.Headers.ContentEncoding;
        // Brotli is chosen only when "br" is the sole listed encoding and the caller allows it. A
        // list such as "gzip, br", or a false flag, is classed as Unsupported.
        var brotli = allowBrotli && encodings.Count == 1 &&
            string.Equals(encodings.Single(), "br",
                StringComparison.OrdinalIgnoreCase);
        // The encoding and declared length are reported before any rejection, so refused responses
        // are still recorded.
        PreparationDiagnostic.Body(
            brotli ? MetadataEncoding.Brotli :
            encodings.Count == 0 ? MetadataEncoding.Identity :
                MetadataEncoding.Unsupported,
            response.Content.Headers.ContentLength);
        if (encodings.Count != 0 && !brotli)
            throw new InvalidDataException("Unsupported metadata encoding.");
        // A declared length over the limit is rejected before reading. The streaming loop checks
        // again because the header may be absent.
        if (response.Content.Headers.ContentLength is { } length &&
            length > limit)
            throw new InvalidDataException("Encoded metadata size limit.");

        byte[] result;
        await using (var stream = await response.Content
                         .ReadAsStreamAsync(ct).ConfigureAwait(false))
        using (var encoded = new MemoryStream())
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(
                        buffer.AsMemory(), ct).ConfigureAwait(false)) != 0)
            {
                // The check counts the chunk before it is stored: with limit 100, 90 bytes held
                // and 20 read, 110 throws before the write.
                PreparationDiagnostic.Bytes(encoded.Length + read, 0);
                if (encoded.Length + read > limit)
                    throw new InvalidDataException(
                        "Encoded metadata size limit.");
                encoded.Write(buffer, 0, read);
            }
            if (encoded.Length == 0)
                throw new InvalidDataException("Empty metadata.");
            // A declared length that differs from the bytes received means a cut-off or over-long
            // body.
            if (response.Content.Headers.ContentLength is { } declared &&
                declared != encoded.Length)
                throw new InvalidDataException("Incomplete encoded metadata.");
            if (!brotli)
            {
                PreparationDiagnostic.Bytes(encoded.Length,
                    encoded.Length);
                result = encoded.ToArray();
            }
            else
            {
                using var decoder = new BrotliDecoder();
                using var decoded = new MemoryStream();
                // GetBuffer avoids a copy, but its array can be longer than the data, so it is
                // sliced to Length.
                var source = encoded.GetBuffer().AsMemory(
                    0, checked((int)encoded.Length));
                var offset = 0;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    // The 64 KB read buffer is reused as the output chunk for each decompression
                    // step.
                    var status = decoder.Decompress(
                        source.Span[offset..], buffer, out var consumed,
                        out var written);
                    offset += consumed;
                    PreparationDiagnostic.Bytes(encoded.Length,
                        decoded.Length + written);
                    if (decoded.Length + written > limit)
                        throw new InvalidDataException(
                            "Decoded metadata size limit.");
                    decoded.Write(buffer, 0, written);
                    if (status == OperationStatus.Done)
                    {
                        // Bytes left over after the end of the Brotli stream, or an empty result,
                        // are rejected.
                        if (offset != source.Length || decoded.Length == 0)
                            throw new InvalidDataException(
                                "Invalid compressed metadata framing.");
                        result = decoded.ToArray();
                        break;
                    }
                    // Only DestinationTooSmall continues the loop. NeedMoreData after all input is
                    // used means truncation. A step with no progress would otherwise loop forever.
                    if (status != OperationStatus.DestinationTooSmall ||
                        consumed == 0 && written == 0)
                        throw new InvalidDataException(
                            "Truncated or invalid compressed metadata.");
                }
            }
        }
        return result;
    }
}
