/*
 * Serializes the lot/block handoff payload to JSON while counting its UTF-8 size, and gives up as
 * soon as the payload passes a byte cap. A private StringWriter subclass adds the byte count of
 * each chunk before it is stored and throws a private exception once over the cap.
 * TrySerializeWithinLimit catches that exception and reports failure. LotBlockHandoffErrorHost
 * carries a failure message to script through COM.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Services
{
    /// <summary>
    /// Size cap for the one-shot lot/block handoff.
    /// </summary>
    public static class LotBlockHandoffPolicy
    {
        /// <summary>
        /// 300 MiB, which is 314,572,800 bytes.
        /// </summary>
        public const long DefaultMaxHandoffBytes = 300L * 1024 * 1024;

        /// <summary>
        /// Serializes while counting UTF-8 bytes and stops once the payload exceeds maxBytes.
        /// </summary>
        public static bool TrySerializeWithinLimit(object value, JsonSerializerSettings settings, long maxBytes, out string json, out long payloadBytes)
        {
            // PayloadBytes is read in both branches, so on failure it holds the count that first
            // went over the cap.
            var writer = new BoundedUtf8StringWriter(maxBytes);
            try
            {
                using (var jsonWriter = new JsonTextWriter(writer))
                {
                    var serializer = JsonSerializer.Create(settings);
                    serializer.Serialize(jsonWriter, value);
                }
                json = writer.ToString();
                payloadBytes = writer.PayloadBytes;
                return true;
            }
            catch (HandoffSizeLimitExceededException)
            {
                json = null;
                payloadBytes = writer.PayloadBytes;
                return false;
            }
        }

        public static string FormatOversizedMessage()
        {
            // The cap is shown in MiB with one decimal, which renders as "300.0".
            return string.Format(
                "Grading cannot open because the drawing exceeded the {0:N1} MiB geometry limit. " +
                "Dense points on existing-elevation layers are a common cause; simplify those source " +
                "features or disable lot/block grading for this testing profile. " +
                "Chunked transfer is tracked in GitHub #2151.",
                DefaultMaxHandoffBytes / (1024.0 * 1024.0));
        }

        /// <summary>
        /// Counting happens before base.Write, so the chunk that crosses the cap is never stored.
        /// </summary>
        private sealed class BoundedUtf8StringWriter : StringWriter
        {
            private readonly long _maxBytes;
            private readonly char[] _singleCharBuffer = new char[1];

            public BoundedUtf8StringWriter(long maxBytes)
            {
                _maxBytes = maxBytes;
            }

            public long PayloadBytes { get; private set; }

            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// The reused one-element buffer lets a single char be counted without allocating a new
            /// array per call.
            /// </summary>
            public override void Write(char value)
            {
                _singleCharBuffer[0] = value;
                Count(Encoding.UTF8.GetByteCount(_singleCharBuffer, 0, 1));
                base.Write(value);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                Count(Encoding.UTF8.GetByteCount(buffer, index, count));
                base.Write(buffer, index, count);
            }

            public override void Write(string value)
            {
                if (value == null)
                {
                    return;
                }
                Count(Encoding.UTF8.GetByteCount(value));
                base.Write(value);
            }

            /// <summary>
            /// The check is strictly greater, so a payload of exactly maxBytes still succeeds.
            /// </summary>
            private void Count(int bytes)
            {
                PayloadBytes += bytes;
                if (PayloadBytes > _maxBytes)
                {
                    throw new HandoffSizeLimitExceededException();
                }
            }
        }

        /// <summary>
        /// A private sentinel type, so the catch cannot match exceptions from anywhere else.
        /// </summary>
        private sealed class HandoffSizeLimitExceededException : Exception
        {
        }
    }

    /// <summary>
    /// COM-visible host that exposes the handoff failure message to script.
    /// </summary>
    [ComVisible(true)]
    public sealed class LotBlockHandoffErrorHost
    {
        private readonly string _message;

        public LotBlockHandoffErrorHost(string message)
        {
            // A null message is stored as empty, so GetMessage never returns null.
            _message = message ?? string.Empty;
        }

        public string GetMessage()
        {
            return _message;
        }
    }
}
