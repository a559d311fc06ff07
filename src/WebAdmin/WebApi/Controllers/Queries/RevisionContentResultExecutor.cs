/*
 * Serves a stored revision's bytes as an HTTP response, optionally limited to one byte range or
 * one fixed-size segment. ExecuteAsync resolves the byte window first, writing a 416 problem
 * response and stopping if it is invalid, then sets headers and either ends with headers only or
 * streams the content. Streaming walks storage segments in order: each segment is read, decrypted
 * by the data packet, decompressed into a pooled buffer, trimmed to the window and written to the
 * response body. The write of one segment overlaps the read of the next, and every pooled buffer
 * is handed back to the pool along each success, failure or cancellation path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.CM.Data;
using Codice.CM.Server;
using Microsoft.Net.Http.Headers;
using Codice.Utils;
using Codice.Utils.Buffers;
using Codice.LogWrapper;

namespace WebAdmin.WebApi.Controllers.Queries
{
    /// <summary>
    /// Action result executor for RevisionContentResult; all state is per call, apart from the
    /// static logger.
    /// </summary>
    public sealed class RevisionContentResultExecutor : IActionResultExecutor<RevisionContentResult>
    {
        /// <summary>
        /// Order matters: range resolution can already complete the response, and headers must be
        /// set before StartAsync or the first body write sends them.
        /// </summary>
        public async Task ExecuteAsync(
            ActionContext context, RevisionContentResult result)
        {
            // Client disconnects cancel this token, which every stage below checks so streaming
            // stops early.
            CancellationToken cancellationToken = context.HttpContext.RequestAborted;

            HttpRequest request = context.HttpContext.Request;
            HttpResponse response = context.HttpContext.Response;

            (long From, long To, bool IsRangeResponse)? responseRange =
                await ProcessRangeHeaders(request, response, result, cancellationToken);

            // Null means a 416 response has already been written.
            if (!responseRange.HasValue)
                return;

            AddResponseHeaders(
                response,
                result.RevisionSize,
                result.RevisionHash,
                result.ForcedContentType,
                result.ForcedContentEncoding,
                responseRange.Value.IsRangeResponse,
                result.Disposition,
                result.FileName,
                responseRange.Value.From,
                responseRange.Value.To,
                result.CacheExpiration);

            // HEAD requests and empty revisions send only headers; StartAsync flushes them with no
            // body.
            if (HttpMethods.IsHead(request.Method) || result.RevisionSize == 0)
            {
                await response.StartAsync(cancellationToken);
                return;
            }

            try
            {
                await StreamRevision(
                    result.OrgId,
                    result.RepId,
                    result.RevisionId,
                    result.RevisionSize,
                    responseRange.Value.From,
                    responseRange.Value.To,
                    responseRange.Value.IsRangeResponse,
                    result.Decryptor,
                    response.Body,
                    FlexibleBufferPool.Shared,
                    result.User,
                    cancellationToken);
            }
            catch (Exception ex)
            when (!response.HasStarted && !cancellationToken.IsCancellationRequested)
            {
                // Clears the status, headers and content length set by AddResponseHeaders so they
                // do not leak into the problem response.
                response.Clear();
                await BuildProblemResult.FromException(ex).ExecuteResultAsync(context);
            }
            // The default behavior when an exception is thrown after the response has started is to abort the
            // connection and log the exception as a warning. By logging ourselves as an error, we ensure this
            // situation is properly noted in the logs and in Sentry.
            catch (Exception ex)
            {
                mLog.ErrorFormat("There was an error streaming a revision: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                // Rethrowing keeps the host's own handling, which aborts the connection.
                throw;
            }
        }

        /// <summary>
        /// Returns the inclusive byte window and whether it is a 206 response, or null after
        /// writing a 416 response.
        /// </summary>
        static async ValueTask<(long From, long To, bool IsRangeResponse)?> ProcessRangeHeaders(
            HttpRequest request,
            HttpResponse response,
            RevisionContentResult result,
            CancellationToken cancellationToken)
        {
            // An explicit segment wins over any Range header and is answered as a plain 200
            // response.
            if (result.Segment.HasValue)
            {
                // With MaxSegmentSize 4,194,304, segment 2 of a 10,000,000-byte revision gives
                // from 8,388,608 and to min(12,582,911, 9,999,999) = 9,999,999.
                long from = result.Segment.Value * RevisionContentRange.MaxSegmentSize;
                long to = Math.Min(
                    (result.Segment.Value + 1) * RevisionContentRange.MaxSegmentSize - 1,
                    result.RevisionSize - 1);

                return (from, to, false);
            }

            RangeHeaderValue rangeHeader = request.GetTypedHeaders().Range;

            // Multipart byte ranges are not produced, so a header with two or more ranges is
            // rejected with 416.
            if (rangeHeader?.Ranges.Count > 1)
            {
                await RevisionContentRange.WriteRangeNotSatisfiableResponse(
                    response,
                    result.RevisionSize,
                    "Multiple ranges are not supported for this request",
                    cancellationToken);
                return null;
            }

            // With no Range header both bounds are null, and GetRange yields the whole revision.
            RangeItemHeaderValue rangeItem = rangeHeader?.Ranges.First();
            (long From, long To) = RevisionContentRange.GetRange(
                result.RevisionSize, rangeItem?.From, rangeItem?.To);

            if (RevisionContentRange.IsValidRange(result.RevisionSize, From, To))
                return (From, To, rangeHeader != null);

            await RevisionContentRange.WriteRangeNotSatisfiableResponse(
                response,
                result.RevisionSize,
                $"Specified range is not valid (size: {result.RevisionSize})",
                cancellationToken);
            return null;
        }

        /// <summary>
        /// Sets every header of a successful response; it runs outside ExecuteAsync's try block, so
        /// its exceptions are not turned into problem responses there.
        /// </summary>
        static void AddResponseHeaders(
            HttpResponse response,
            long revisionSize,
            HashInfo? revisionHash,
            string forcedContentType,
            string forcedContentEncoding,
            bool isRangeResponse,
            RevisionContentResult.ContentDisposition disposition,
            string fileName,
            long from,
            long to,
            DateTime? cacheExpiration)
        {
            AddContentTypeResponseHeader(response, forcedContentType);

            response.Headers.Add("Accept-Ranges", "bytes");
            // The ETag is the Base64 text of the stored hash; it is omitted when no hash or an
            // empty one is known.
            if (revisionHash.HasValue && !revisionHash.Value.IsEmpty)
                response.Headers.Add("ETag", Convert.ToBase64String(revisionHash.Value.Hash));

            if (cacheExpiration.HasValue)
                AddCacheHeaders.AddExpirationHeaders(response.Headers, cacheExpiration.Value);

            AddContentDispositionResponseHeader(response, disposition, fileName);

            AddContentEncodingResponseHeader(response, forcedContentEncoding);

            // The window is inclusive: from 100 to 199 gives 100 bytes. An empty revision arrives
            // as (0, 0), which would count as 1 byte, hence the explicit zero.
            long contentLength = revisionSize == 0 ? 0 : to - from + 1;
            response.ContentLength = contentLength;
            response.StatusCode = isRangeResponse
                ? (int)HttpStatusCode.PartialContent
                : (int)HttpStatusCode.OK;

            if (!isRangeResponse)
                return;

            // For example "bytes 100-199/1000"; sent only on 206 responses.
            response.Headers.Add("Content-Range", $"bytes {from}-{to}/{revisionSize}");
        }

        static void AddContentTypeResponseHeader(
            HttpResponse response,
            string forcedContentType)
        {
            // Without a forced type the content is labelled as opaque binary.
            response.ContentType = string.IsNullOrEmpty(forcedContentType)
                ? "application/octet-stream"
                : forcedContentType;
        }

        static void AddContentDispositionResponseHeader(
            HttpResponse response,
            RevisionContentResult.ContentDisposition contentDisposition,
            string fileName)
        {
            // An enum value other than Attachment or Inline throws.
            string disposition = contentDisposition switch
                {
                    RevisionContentResult.ContentDisposition.Attachment => "attachment",
                    RevisionContentResult.ContentDisposition.Inline => "inline",
                    _ => throw new ArgumentOutOfRangeException(),
                };

            ContentDispositionHeaderValue contentDispositionHeader = 
                new ContentDispositionHeaderValue(disposition);

            // SetHttpFileName writes both the plain filename parameter and the encoded filename*
            // form.
            if (!string.IsNullOrEmpty(fileName))
                contentDispositionHeader.SetHttpFileName(fileName);

            response.Headers.Add(
                HeaderNames.ContentDisposition, contentDispositionHeader.ToString());
        }

        /// <summary>
        /// Adds Content-Encoding only when the result forces one; the streamed bytes are not
        /// changed here.
        /// </summary>
        static void AddContentEncodingResponseHeader(
            HttpResponse response,
            string forcedContentEncoding)
        {
            if (string.IsNullOrEmpty(forcedContentEncoding))
                return;

            response.Headers.Add("Content-Encoding", forcedContentEncoding);
        }

        /// <summary>
        /// Streams the inclusive byte window [fromByte, toByte], one storage segment per loop pass.
        /// At most one write is pending at a time: segment N is read and decompressed while segment
        /// N-1 is still being written, and the pending write is awaited before segment N is
        /// written.
        /// </summary>
        static async Task StreamRevision(
            uint orgId,
            RepId repId,
            long revId,
            long revSize,
            long fromByte,
            long toByte,
            bool isRangeResponse,
            IDataDecryptor decryptor,
            Stream destinationStream,
            FlexibleBufferPool bufferPool,
            SEID user,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // Integer division by the segment size: byte 5,000,000 lies in segment 1.
            ulong firstSegment = RevisionContentRange.GetSegment(fromByte);
            ulong lastSegment = RevisionContentRange.GetSegment(toByte);
            DataRequest request = new DataRequest
            {
                segment = firstSegment,
                objId = revId,
                type = EnumDataType.enData
            };

            // Small revisions take a buffer of exactly their size; a 1,000-byte revision uses a
            // 1,000-byte buffer, and larger ones use one segment's worth.
            int bufferSize = revSize < RevisionContentRange.MaxSegmentSize ? 
                (int)revSize : RevisionContentRange.MaxSegmentSize;
            int bufferWaitTime = GetBufferPoolWaitTime(bufferSize, isRangeResponse, bufferPool);

            Task writeSegmentTask = null;

            while (!cancellationToken.IsCancellationRequested)
            {
                // The loop ends at the segment holding toByte, or earlier if storage marks the
                // segment just read as the last.
                bool isLastSegment = request.segment == lastSegment;

                // Starts empty so the later cleanup paths always have a buffer value to return.
                SegmentDataInfo segmentInfo = SegmentDataInfo.Empty;

                try
                {
                    FileDataInfo fileInfo = ReadFileData(
                        orgId,
                        repId,
                        request,
                        bufferSize,
                        decryptor,
                        bufferWaitTime,
                        bufferPool,
                        user,
                        cancellationToken);

                    isLastSegment |= fileInfo.FileData.bLastSegment;

                    segmentInfo = DecompressData(
                        fileInfo.FileData.Data,
                        fileInfo.DataSize,
                        (EnumCompressionType)fileInfo.FileData.compression,
                        bufferSize,
                        bufferWaitTime,
                        bufferPool,
                        cancellationToken);
                }
                catch
                {
                    // The read failed, but a pending write still owns its buffer and must finish.
                    // Its own failure is only logged, because the read error is the one rethrown.
                    if (writeSegmentTask != null)
                    {
                        try
                        {
                            await writeSegmentTask;
                        }
                        catch (Exception writeEx)
                        {
                            // request.segment - 1 is the segment that pending write was sending.
                            mLog.DebugFormat(
                                "Writing revision {0} segment {1} also failed: {2}",
                                request.objId,
                                request.segment - 1,
                                writeEx.Message);
                        }
                    }
                    throw;
                }

                // Waiting here keeps writes in order on the stream; if that write failed, the
                // buffer just decompressed is returned before rethrowing.
                if (writeSegmentTask != null)
                {
                    try
                    {
                        await writeSegmentTask;
                    }
                    catch
                    {
                        bufferPool.ReturnBuffer(segmentInfo.Data);
                        throw;
                    }
                }

                // Stops without writing the segment just read, handing its buffer back first.
                if (cancellationToken.IsCancellationRequested)
                {
                    bufferPool.ReturnBuffer(segmentInfo.Data);
                    return;
                }

                // Only the first segment skips leading bytes, and only the last is cut short.
                // Example: fromByte 5,000,000 and toByte 5,000,099 both lie in segment 1, so
                // offset = 5,000,000 - 4,194,304 = 805,696 and length = 805,796 - 805,696 = 100.
                int dataOffset = request.segment == firstSegment ? 
                    RevisionContentRange.GetFirstSegmentOffset(fromByte, firstSegment) : 0;
                int dataLength = isLastSegment ? 
                    RevisionContentRange.GetLastSegmentDataSize(toByte, lastSegment, dataOffset) : 
                    segmentInfo.DataSize - dataOffset;

                try
                {
                    // Rejects a decompressed segment that is too short for the requested slice
                    // before anything is written from it.
                    CheckSegmentDataRange(request, segmentInfo, dataOffset, dataLength);
                }
                catch
                {
                    bufferPool.ReturnBuffer(segmentInfo.Data);
                    throw;
                }

                // Not awaited here, so the write overlaps the next read; from this point the write
                // task owns the buffer and returns it.
                writeSegmentTask = WriteSegmentDataToStream(
                    segmentInfo,
                    dataOffset,
                    dataLength,
                    destinationStream,
                    bufferPool,
                    cancellationToken);

                if (isLastSegment)
                    break;

                request.segment++;
            }

            // The last segment's write is still pending when the loop exits.
            if (writeSegmentTask != null)
                await writeSegmentTask;
        }

        /// <summary>
        /// Range responses wait four times as long for a pooled buffer; for example a configured
        /// wait of 100 becomes 400.
        /// </summary>
        static int GetBufferPoolWaitTime(int bufferSize, bool isRangeResponse, FlexibleBufferPool bufferPool)
        {
            int waitTime = bufferPool.GetConfiguredWaitTimeForBuffer(bufferSize);

            return !isRangeResponse ? 
                waitTime : 
                4 * waitTime;
        }

        /// <summary>
        /// Reads one segment from storage into a pooled buffer of bufferSize bytes. A missing
        /// segment is an error, and cancellation yields Empty, whose zero size makes DecompressData
        /// return an empty segment.
        /// </summary>
        static FileDataInfo ReadFileData(
            uint orgId,
            RepId repId,
            DataRequest request,
            int bufferSize,
            IDataDecryptor decryptor,
            int bufferWaitTime,
            FlexibleBufferPool bufferPool,
            SEID user,
            CancellationToken cancellationToken)
        {
            DataPacket dataPacket = ReadDataPacketFromStorage(
                orgId, repId, request, decryptor, user);

            if (dataPacket == null)
            {
                throw new Exception(
                    $"Revision {request.objId} segment {request.segment} " +
                    $"(org {orgId}, repId {repId}) not found");
            }

            if (cancellationToken.IsCancellationRequested)
            {
                dataPacket.ReleaseBuffer();
                return FileDataInfo.Empty;
            }

            return ReadFileDataFromPacket(dataPacket, bufferSize, bufferWaitTime, bufferPool);
        }

        /// <summary>
        /// Writes the slice and returns the segment buffer to the pool whether or not the write
        /// succeeds.
        /// </summary>
        static async Task WriteSegmentDataToStream(
            SegmentDataInfo segmentDataInfo,
            int dataOffset,
            int dataLength,
            Stream destinationStream,
            FlexibleBufferPool bufferPool, 
            CancellationToken cancellationToken)
        {
            try
            {
                await destinationStream.WriteAsync(
                    segmentDataInfo.Data, dataOffset, dataLength, cancellationToken);
            }
            finally
            {
                bufferPool.ReturnBuffer(segmentDataInfo.Data);
            }
        }

        /// <summary>
        /// Throws unless [dataOffset, dataOffset + dataLength) fits in the segment. For example,
        /// 1,000 bytes with offset 900 and length 200 fails the last check because 1,100 &gt;
        /// 1,000.
        /// </summary>
        static void CheckSegmentDataRange(
            DataRequest request,
            SegmentDataInfo segmentDataInfo,
            int dataOffset,
            int dataLength)
        {
            if (segmentDataInfo.DataSize < dataLength)
            {
                throw new Exception(
                    $"Revision {request.objId} segment {request.segment} " +
                    $"has {segmentDataInfo.DataSize} bytes, " +
                    $"but at least {dataLength} were expected");
            }

            if (dataOffset >= segmentDataInfo.DataSize)
            {
                throw new Exception(
                    $"Revision {request.objId} segment {request.segment} " +
                    $"has {segmentDataInfo.DataSize} bytes, " +
                    $"but the data starts at byte {dataOffset}");
            }

            if (dataOffset + dataLength > segmentDataInfo.DataSize)
            {
                throw new Exception(
                    $"Revision {request.objId} segment {request.segment} " +
                    $"has {segmentDataInfo.DataSize} bytes, " +
                    $"but {dataOffset + dataLength} were expected");
            }
        }

        /// <summary>
        /// On success the pooled buffer in the returned FileData belongs to the caller. On failure
        /// it goes back to the pool, and the packet's buffer is released in every case.
        /// </summary>
        static FileDataInfo ReadFileDataFromPacket(
            DataPacket packet, 
            int bufferSize, 
            int bufferWaitTime,
            FlexibleBufferPool bufferPool)
        {
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();

            try
            {
                fileData.Data = bufferPool.TakeBuffer(bufferSize, bufferWaitTime);

                // The reader is closed right after one read, before the packet buffer is released
                // in the outer finally.
                PacketFileReader reader = packet.GetReader();

                try
                {
                    // ReadFileData fills the pooled buffer and reports how many bytes it holds;
                    // the FileData also carries the compression type and the last-segment flag.
                    int dataSize = reader.ReadFileData(ref fileData);
                    return new FileDataInfo(fileData, dataSize);
                }
                finally
                {
                    reader.CloseRead();
                }
            }
            catch
            {
                bufferPool.ReturnBuffer(fileData.Data);
                throw;
            }
            finally
            {
                packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Queries the blob store for a single segment and decrypts it through the packet builder.
        /// Returns null when nothing was written, and releases the packet buffer on that path and
        /// on any exception.
        /// </summary>
        static DataPacket ReadDataPacketFromStorage(
            uint orgId, 
            RepId repId, 
            DataRequest request, 
            IDataDecryptor decryptor, 
            SEID user)
        {
            DataPacketBuilder packetBuilder = 
                new DataPacketBuilder(decryptor, null);
            // Makes undecryptable data fail the read instead of being returned as is.
            packetBuilder.Packet.EnableFailOnNotDecryptedData();
            
            try
            {
                try
                {
                    DataQueryFactory.GetBlobQuery().ReadDataForObjects(
                        orgId, repId, 
                        new DataRequest[] { request }, packetBuilder, user);
                }
                // GetBlobQuery may incorrectly throw a CryptographicException wrapped in another exception.
                // We unwrap the CryptographicException here so it can later be handled accordingly.
                catch (Exception e)
                when (e.InnerException is System.Security.Cryptography.CryptographicException)
                {
                    throw new System.Security.Cryptography.CryptographicException(
                        e.Message, e.InnerException);
                }
                finally
                {
                    // The writer is ended even when the query throws, before the packet buffer is
                    // released.
                    packetBuilder.GetWriter().EndWrite();
                }

                if (packetBuilder.GetWriter().IsEmpty())
                {
                    packetBuilder.Packet.ReleaseBuffer();
                    return null;
                }

                return packetBuilder.Packet;
            }
            catch
            {
                packetBuilder.Packet.ReleaseBuffer();
                throw;
            }
        }

        /// <summary>
        /// Takes ownership of data. A zero size or cancellation returns it and yields Empty;
        /// uncompressed data is passed through in the same buffer; ZLib data is inflated into a
        /// second pooled buffer, and the source buffer is always returned.
        /// </summary>
        static SegmentDataInfo DecompressData(
            byte[] data,
            int dataSize,
            EnumCompressionType compression,
            int bufferSize,
            int bufferWaitTime,
            FlexibleBufferPool bufferPool,
            CancellationToken cancellationToken)
        {
            if (dataSize == 0 || cancellationToken.IsCancellationRequested)
            {
                bufferPool.ReturnBuffer(data);
                return SegmentDataInfo.Empty;
            }

            if (compression == EnumCompressionType.None)
                return new SegmentDataInfo(data, dataSize);

            if (compression != EnumCompressionType.ZLib)
            {
                bufferPool.ReturnBuffer(data);
                throw new NotSupportedException("Not supported compression type");
            }

            byte[] destinationData = bufferPool.TakeBuffer(bufferSize, bufferWaitTime);

            try
            {
                // Passed in as the output capacity; Uncompress overwrites it with the inflated
                // byte count, for example 4,194,304 in and 1,200 out.
                int destinationSize = bufferSize;

                ZLibError result = ZLib.Uncompress(
                    destinationData, ref destinationSize, data, dataSize);

                // Any ZLib status other than Z_OK fails the segment, and its name becomes the
                // exception message.
                if (result != ZLibError.Z_OK)
                    throw new Exception(result.ToString());

                return new SegmentDataInfo(destinationData, destinationSize);
            }
            catch
            {
                bufferPool.ReturnBuffer(destinationData);
                throw;
            }
            finally
            {
                bufferPool.ReturnBuffer(data);
            }
        }

        /// <summary>
        /// Arithmetic for byte windows and fixed-size storage segments, plus the shared 416
        /// response writer.
        /// </summary>
        static class RevisionContentRange
        {
            /// <summary>
            /// 4 MiB, or 4,194,304 bytes per segment; byte offsets map to segments by integer
            /// division by this value.
            /// </summary>
            internal const int MaxSegmentSize = 4 * 1024 * 1024;

            /// <summary>
            /// Bounds are inclusive. For a 1,000-byte revision, (0, 999) is valid and (0, 1000) is
            /// not; an empty revision accepts only (0, 0).
            /// </summary>
            internal static bool IsValidRange(long revisionSize, long from, long to)
            {
                if (from < 0 || from > to)
                    return false;

                return revisionSize == 0 ? to == 0 : to < revisionSize;
            }

            internal static ulong GetSegment(long byteIndex)
            {
                return (ulong)(byteIndex / MaxSegmentSize);
            }

            internal static int GetFirstSegmentOffset(long fromByte, ulong firstSegment)
            {
                return (int)(fromByte - (long)(firstSegment * MaxSegmentSize));
            }

            /// <summary>
            /// The last segment's inclusive end plus one, minus the offset, which is nonzero only
            /// when the first and last segments are the same.
            /// </summary>
            internal static int GetLastSegmentDataSize(long toByte, ulong lastSegment, int offset)
            {
                return (int)(toByte - (long)(lastSegment * MaxSegmentSize) + 1) - offset;
            }

            /// <summary>
            /// Resolves Range header bounds for a revision of revisionSize bytes. For 1,000 bytes:
            /// "0-5000" gives (0, 999), "500-" gives (500, 999), the suffix "-100" gives (900,
            /// 999), and no bounds give (0, 999). A suffix longer than the revision gives a
            /// negative start, which IsValidRange rejects.
            /// </summary>
            internal static (long From, long To) GetRange(
                long revisionSize, long? requestedFromByte, long? requestedToByte)
            {
                if (requestedFromByte.HasValue && requestedToByte.HasValue)
                    return (requestedFromByte.Value, revisionSize == 0
                        ? requestedToByte.Value
                        : Math.Min(requestedToByte.Value, revisionSize - 1));

                if (requestedFromByte.HasValue)
                    return (requestedFromByte.Value, revisionSize - 1);

                if (requestedToByte.HasValue)
                    return (revisionSize - requestedToByte.Value, revisionSize - 1);

                return (0, revisionSize == 0 ? 0 : revisionSize - 1);
            }

            internal static async Task WriteRangeNotSatisfiableResponse(
                HttpResponse response,
                long revisionSize,
                string message,
                CancellationToken cancellationToken)
            {
                ProblemDetails problemDetails = 
                    BuildProblemDetails.FromRangeNotSatisfiableMessage(message);

                using (MemoryStream ms = new MemoryStream())
                {
                    await JsonSerializer.SerializeAsync(ms, problemDetails, (JsonSerializerOptions)null, cancellationToken);

                    response.ContentLength = ms.Length;
                    response.StatusCode = (int)HttpStatusCode.RequestedRangeNotSatisfiable;
                    response.ContentType = "application/problem+json";
                    response.Headers.Add("Content-Range", $"bytes */{revisionSize}");

                    await response.StartAsync(cancellationToken);

                    // Rewinds the stream after serialization so the copy starts at the first byte.
                    ms.Position = 0;
                    await ms.CopyToAsync(response.Body, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Pairs the reader's FileData, which holds the buffer, compression type and last-segment
        /// flag, with the number of valid bytes in it.
        /// </summary>
        readonly struct FileDataInfo
        {
            internal readonly PacketFileReader.FileData FileData;
            internal readonly int DataSize;

            internal FileDataInfo(PacketFileReader.FileData fileData, int dataSize)
            {
                FileData = fileData;
                DataSize = dataSize;
            }

            internal static readonly FileDataInfo Empty =
                new FileDataInfo(new PacketFileReader.FileData(), 0);
        }

        /// <summary>
        /// A decompressed segment: a pooled buffer and the number of valid bytes in it, which may
        /// be fewer than the buffer's length.
        /// </summary>
        readonly struct SegmentDataInfo
        {
            internal readonly byte[] Data;
            internal readonly int DataSize;

            internal SegmentDataInfo(byte[] data, int dataSize)
            {
                Data = data;
                DataSize = dataSize;
            }

            /// <summary>
            /// Holds a zero-length array, so cleanup code always has a non-null buffer to pass back
            /// to the pool.
            /// </summary>
            internal static readonly SegmentDataInfo Empty =
                new SegmentDataInfo(new byte[0], 0);
        }

        /// <summary>
        /// A single logger shared by all executions.
        /// </summary>
        static readonly ILog mLog =
            LogManager.GetLogger("RevisionContentResultExecutor");
    }
}
