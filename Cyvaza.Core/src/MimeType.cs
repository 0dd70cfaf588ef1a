/*
 * Guesses a content type from the leading bytes of a buffer. A static constructor loads a
 * SimpleTrie once with byte signatures, each mapped to a MimeMap that holds a default type and
 * optional overrides keyed by file extension. GetMimeType walks the buffer through the trie with
 * FindFirstValueFor, takes the first signature that matches, and lets the MimeMap pick a variant
 * using the optional file name. Formats that share a signature are told apart only by that
 * extension, and application/octet-stream is returned when no signature matches.
 */
namespace Cyvaza.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.IO;

    using Cyvaza.Core.Algorithms;
    using Cyvaza.Core.Extensions;

    /// <summary>
    /// http://en.wikipedia.org/wiki/Internet_media_type
    /// </summary>
    public static class MimeType
    {
        /// <summary>
        /// Each property returns a fixed string; the same strings serve as the public names and as
        /// the payloads stored in the trie.
        /// </summary>
        public static string WmvVideo { get { return "video/x-ms-wmv"; } }

        /// <summary>
        /// Windows Bitmap
        /// </summary>
        public static string BmpImage { get { return "image/bmp"; } }

        public static string MsWordDoc { get { return "application/msword"; } }

        public static string WordMLDocument { get { return "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; } }

        /// <summary>
        /// Executable programs for Microsoft Windows 95/NT
        /// </summary>
        public static string DosProgram { get { return "application/x-msdownload"; } }

        /// <summary>
        /// Graphics Interchange Format
        /// </summary>
        public static string GifImage { get { return "image/gif"; } }

        public static string IconImage { get { return "image/x-icon"; } }

        public static string JpegImage { get { return "image/jpeg"; } }

        public static string Mp3Audio { get { return "audio/mpeg"; } }

        public static string OggVideo { get { return "video/ogg"; } }
        public static string OggData { get { return "application/ogg"; } }
        public static string OggAudio { get { return "audio/ogg"; } }

        public static string ZipArchive { get { return "application/x-zip-compressed"; } }

        public static string WmaAudio { get { return "audio/x-ms-wma"; } }

        public static string AviVideo { get { return "video/x-msvideo"; } }

        public static string WavAudio { get { return "audio/x-wav"; } }
        public static string TrueTypeFont { get { return "application/x-font-ttf"; } }
        public static string Bittorrent { get { return "application/x-bittorrent"; } }
        public static string TiffImage { get { return "image/tiff"; } }
        public static string AdobeFlash { get { return "application/x-shockwave-flash"; } }
        public static string RarArchive { get { return "application/x-rar-compressed"; } }
        public static string PdfDocument { get { return "application/pdf"; } }
        public static string PngImage { get { return "image/png"; } }

        /// <summary>
        /// Written only during static construction; after that, GetMimeType only reads it.
        /// </summary>
        private static readonly SimpleTrie<MimeMap> _lookup;

        static MimeType()
        {
            _lookup = new SimpleTrie<MimeMap>();

            // Signatures with common leading bytes share trie nodes; the JPEG and MP3 entries, for
            // example, split only at their second byte. Because lookup stops at the first node
            // that carries a value, a signature that is a prefix of another would hide the longer
            // one.
            _lookup.Insert(new byte[] { 0x42, 0x4D }, new MimeMap(BmpImage));

            _lookup.Insert(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, new MimeMap(MsWordDoc));
            _lookup.Insert(new byte[] { 0x4D, 0x5A }, new MimeMap(DosProgram));

            _lookup.Insert(new byte[] { 0x47, 0x49, 0x46, 0x38 }, new MimeMap(GifImage));
            _lookup.Insert(new byte[] { 0x00, 0x00, 0x01, 0x00 }, new MimeMap(IconImage));
            _lookup.Insert(new byte[] { 0xFF, 0xD8, 0xFF }, new MimeMap(JpegImage));

            _lookup.Insert(new byte[] { 0xFF, 0xFB, 0x30 }, new MimeMap(Mp3Audio));

            // This signature defaults to video/ogg, and a file name ending in .ogx or .oga
            // switches it to the data or audio type; the collection initializer calls MimeMap.Add
            // for each pair.
            _lookup.Insert(new byte[] { 0x4F, 0x67, 0x67, 0x53, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, 
                new MimeMap(OggVideo) { { ".ogx", OggData }, { ".oga", OggAudio } });

            _lookup.Insert(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2d, 0x31, 0x2e }, new MimeMap(PdfDocument));

            _lookup.Insert(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52}, new MimeMap(PngImage));
            _lookup.Insert(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }, new MimeMap(RarArchive));

            _lookup.Insert(new byte[] { 0x46, 0x57, 0x53 }, new MimeMap(AdobeFlash));

            _lookup.Insert(new byte[] { 0x49, 0x49, 0x2A, 0x00 }, new MimeMap(TiffImage));

            _lookup.Insert(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x00 }, new MimeMap(TrueTypeFont));
            _lookup.Insert(new byte[] { 0x64, 0x38, 0x3A, 0x61, 0x6E, 0x6E, 0x6F, 0x75, 0x6E, 0x63, 0x65 }, new MimeMap(Bittorrent));

            // One signature covers two types: audio/x-wav by default and video/x-msvideo when the
            // file name ends in .avi.
            _lookup.Insert(new byte[] { 0x52, 0x49, 0x46, 0x46 }, new MimeMap(WavAudio) { { ".avi", AviVideo } });
            _lookup.Insert(new byte[] { 0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11, 0xA6, 0xD9, 0x00, 0xAA, 0x00, 0x62, 0xCE, 0x6C }, 
                new MimeMap(WmvVideo) { { ".wma", WmaAudio } });

            // The indexer returns the Word document type for a .docx name and the ZIP type for any
            // other name or for none.
            _lookup.Insert(new byte[] { 0x50, 0x4B, 0x03, 0x04}, new MimeMap(ZipArchive) { { ".docx", WordMLDocument } });
        }

        /// <summary>
        /// Returns a mime-type from the given <paramref name="data"/>. 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fileName">May be used to determine mime-type in ambiguous cases (e.g., .docx vs .zip).</param>
        /// <returns></returns>
        public static string GetMimeType(this byte[] data, string fileName = null)
        {
            if (data == null) { throw new ArgumentNullException("data"); }

            // An empty array matches no signature and keeps this fallback.
            string mimeType = "application/octet-stream";

            MimeMap map;
            // A buffer shorter than a signature cannot match it, because the walk ends before the
            // node that holds the value; the first two bytes of the PNG entry alone, for instance,
            // give no match.
            if (_lookup.FindFirstValueFor(data, out map))
            {
                // With no fileName, the MimeMap's default type is returned.
                mimeType = map[fileName];
            }

            return mimeType;
        }

        /// <summary>
        /// Implements IEnumerable so its entries can be written with collection-initializer syntax,
        /// which C# allows for IEnumerable types that have an Add method.
        /// </summary>
        class MimeMap : IEnumerable<KeyValuePair<string, string>>
        {
            /// <summary>
            /// Created on the first Add and left null when a signature has no overrides; keys
            /// compare ordinally and ignore case, so ".OGA" finds ".oga".
            /// </summary>
            private Dictionary<string, string> _map;

            public MimeMap(string defaultMimeType)
            {
                if (defaultMimeType == null) { throw new ArgumentNullException("defaultMimeType"); }

                this.DefaultMimeType = defaultMimeType;
            }

            public string DefaultMimeType { get; private set; }

            public string this[string fileNameOrExtension]
            {
                get
                {
                    if (fileNameOrExtension == null)
                    {
                        return this.DefaultMimeType;
                    }

                    // Lookups go by extension only: "clip.oga" and "oga" both become ".oga", and
                    // an unknown extension, or an absent override map, gives DefaultMimeType.
                    string ext = getExtension(fileNameOrExtension);

                    return (_map == null) ? this.DefaultMimeType : _map.GetValueOrDefault(ext, this.DefaultMimeType);
                }
            }

            public void Add(string fileNameOrExtension, string mimeType)
            {
                if (fileNameOrExtension == null) { throw new ArgumentNullException("fileNameOrExtension"); }

                string ext = getExtension(fileNameOrExtension);
                // The argument must yield a non-blank extension. The stored key is the argument as
                // given, and the entries in this file pass dotted extensions such as ".avi", the
                // same form the indexer looks up; a repeated key makes Dictionary.Add throw
                // ArgumentException.
                if (String.IsNullOrWhiteSpace(ext)) { throw new ArgumentException("Invalid file name or extension."); }

                if (_map == null) { _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }

                _map.Add(fileNameOrExtension, mimeType);
            }

            private static string getExtension(string fileNameOrExtension)
            {
                // Path.GetExtension returns "" when there is no dot, so the input is tried again
                // with a dot prepended: "docx" becomes ".docx", while "report.docx" gives ".docx"
                // on the first call.
                string extension = Path.GetExtension(fileNameOrExtension);
                if (extension == String.Empty)
                {
                    extension = Path.GetExtension("." + fileNameOrExtension);
                }

                return extension;
            }

            public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
            {
                return _map.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
        }
    }
}
