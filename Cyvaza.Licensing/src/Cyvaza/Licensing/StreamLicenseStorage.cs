/*
 * Keeps licence bytes in a stream that the caller supplies, or in a new in-memory stream by
 * default, for the LicenseStorage base class. A read takes the whole content of the stream, a
 * write truncates it and writes from the start, and clearing truncates it to zero length.
 */
using System;
using System.IO;

namespace Cyvaza.Licensing {
    public class StreamLicenseStorage : LicenseStorage {

        readonly Stream _stream;

        public StreamLicenseStorage()
            : this (new MemoryStream()) {
        }

        public StreamLicenseStorage(Stream stream) {
            _stream = stream;
        }

        /// <summary>
        /// A MemoryStream returns its full content whatever its Position. Any other stream is
        /// rewound and copied, which needs a seekable stream and leaves its Position at the end.
        /// </summary>
        public byte[] StoredData {
            get {
                var memoryStream = _stream as MemoryStream;
                if (memoryStream != null) {
                    return memoryStream.ToArray();
                }
                memoryStream = new MemoryStream();
                _stream.Position = 0;
                _stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        protected override string StorageTypeName => "Stream Storage";

        protected override byte[] LoadBytes() {
            // An empty stream holds no licence: null tells Load that nothing is stored.
            var data = StoredData;
            return data.Length == 0 ? null : data;
        }

        protected override void StoreBytes(byte[] data) {
            // A save replaces what the stream held.
            _stream.SetLength(0);
            _stream.Position = 0;
            _stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Returns false instead of throwing when the stream cannot be truncated, for example when
        /// it is not seekable.
        /// </summary>
        protected override bool ClearBytes() {
            try {
                _stream.SetLength(0);
            }
            catch (Exception) {
                return false;
            }
            return true;
        }
    }
}
