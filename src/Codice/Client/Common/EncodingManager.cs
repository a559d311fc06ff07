/*
 * Detects the text encoding of a file or stream, and converts between Encoding objects, the
 * EncodingType enum and the short uppercase names used to store them. Detection reads at most the
 * first 8192 raw bytes and looks for a byte-order mark. Only when there is none does it test
 * whether the bytes form UTF-8 with at least one multibyte sequence. CalcFileEncoding wraps
 * detection with the caller's fallback and the process default. Three encodings are created lazily
 * and reused, so GetTypeFromEncoding, which compares instances, can recognize them.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Codice.LogWrapper;
using System.Linq;

namespace Codice.Client.Common
{
    public class EncodingManager
    {
        /// <summary>
        /// Chooses in a fixed order. A null name returns fallbackEncoding as it is, even if null. A
        /// Windows symlink is always UTF-16 little-endian. Otherwise the detected encoding is used,
        /// then fallbackEncoding, then DefaultEncoding. Example: an all-ASCII file has no BOM and
        /// no multibyte sequence, so detection yields null and the result is fallbackEncoding, or
        /// DefaultEncoding when that is null.
        /// </summary>
        public static Encoding CalcFileEncoding(
            string fileName, Encoding fallbackEncoding, bool isWindowsSymlink)
        {
            if (fileName == null)
                return fallbackEncoding;

            if (isWindowsSymlink)
                return Encoding.Unicode;

            Encoding encoding = GetEncoding(fileName);
            if (encoding != null)
                return encoding;

            if (fallbackEncoding != null)
                return fallbackEncoding;

            return DefaultEncoding;
        }

        /// <summary>
        /// Computed on first access and kept, so later calls return the same instance that
        /// GetTypeFromEncoding compares against.
        /// </summary>
        public static Encoding DefaultEncoding
        {
            get
            {
                if (mDefaultEncoding == null)
                    mDefaultEncoding = GetDefaultEncoding();

                return mDefaultEncoding;
            }
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark, unlike Encoding.UTF8. One instance is
        /// kept so that identity checks against it hold.
        /// </summary>
        public static Encoding UTF8WithoutBOM
        {
            get
            {
                if (mUTF8WithoutBOM == null)
                    mUTF8WithoutBOM = new UTF8Encoding(false);

                return mUTF8WithoutBOM;
            }
        }

        /// <summary>
        /// The arguments mean big-endian byte order, with a byte-order mark emitted when writing.
        /// </summary>
        public static Encoding UTF32BE
        {
            get
            {
                if (mUTF32BE == null)
                    mUTF32BE = new UTF32Encoding(true, true);

                return mUTF32BE;
            }
        }

        /// <summary>
        /// A missing, unreadable or empty file yields no data. That maps to EncodingType.None and
        /// therefore to a null result rather than an exception.
        /// </summary>
        public static Encoding GetEncoding(
            string fileName)
        {
            byte[] data = GetDataForEncodingDetectionFromFile(fileName);

            return GetEncodingFromType(GetEncodingType(data));
        }

        /// <summary>
        /// The stream is wrapped in a StreamReader that is disposed afterwards, which also closes
        /// the caller's stream. A stream whose Length is unavailable throws inside, and the result
        /// ends up null.
        /// </summary>
        public static Encoding GetEncoding(
            Stream stream)
        {
            byte[] data = GetDataForEncodingDetectionFromStream(stream);

            return GetEncodingFromType(GetEncodingType(data));
        }

        /// <summary>
        /// Turns the enum back into the name that GetEncodingFromType(string) accepts. Any value
        /// not listed maps to the NONE name.
        /// </summary>
        public static string GetEncodingTypeString(EncodingType type)
        {
            switch (type)
            {
                case EncodingType.None:
                    return TEXT_ENCODING_NONE;
                case EncodingType.Ansi:
                    return TEXT_ENCODING_ANSI;
                case EncodingType.Ascii:
                    return TEXT_ENCODING_ASCII;
                case EncodingType.Utf7:
                    return TEXT_ENCODING_UTF7;
                case EncodingType.Utf8:
                    return TEXT_ENCODING_UTF8;
                case EncodingType.Utf8WithBom:
                    return TEXT_ENCODING_UTF8_WITH_BOM;
                case EncodingType.Utf16LittleEndian:
                    return TEXT_ENCODING_UTF16_LITTLE_ENDIAN;
                case EncodingType.Utf16BigEndian:
                    return TEXT_ENCODING_UTF16_BIG_ENDIAN;
                case EncodingType.Utf32LittleEndian:
                    return TEXT_ENCODING_UTF32_LITTLE_ENDIAN;
                case EncodingType.Utf32BigEndian:
                    return TEXT_ENCODING_UTF32_BIG_ENDIAN;
                default:
                    return TEXT_ENCODING_NONE;
            }
        }

        /// <summary>
        /// A byte-order mark takes precedence over content analysis; null data gives None.
        /// </summary>
        public static EncodingType GetEncodingType(byte[] data)
        {
            if (data == null)
                return EncodingType.None;

            EncodingType type = GetEncodingFromBOM(data, data.Length);

            if (type != EncodingType.None)
                return type;

            return GetEncodingFromContent(data);
        }

        /// <summary>
        /// Sorted by display name under the current culture.
        /// </summary>
        public static List<EncodingUserInfo> GetSystemEncodings()
        {
            List<EncodingUserInfo> encodings = EncodingUserInfo.GetEncodings();
            encodings.Sort(new EncodingNameComparer());

            return encodings;
        }

        /// <summary>
        /// Matches case-insensitively against six names only; ANSI, UTF8BOM and the UTF-32 names
        /// are not in this set. A null name throws NullReferenceException from ToUpper.
        /// </summary>
        public static bool IsPredefinedEncoding(string encodingName)
        {
            string encodingNameUpper = encodingName.ToUpper();

            if (encodingNameUpper.Equals(TEXT_ENCODING_NONE.ToUpper()) ||
                encodingNameUpper.Equals(TEXT_ENCODING_ASCII.ToUpper()) ||
                encodingNameUpper.Equals(TEXT_ENCODING_UTF16_BIG_ENDIAN.ToUpper()) ||
                encodingNameUpper.Equals(TEXT_ENCODING_UTF16_LITTLE_ENDIAN.ToUpper()) ||
                encodingNameUpper.Equals(TEXT_ENCODING_UTF7.ToUpper()) ||
                encodingNameUpper.Equals(TEXT_ENCODING_UTF8.ToUpper()))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the same six names that IsPredefinedEncoding accepts, in the order in which they
        /// lead the list from GetEncodingValues.
        /// </summary>
        public static string[] GetPredefinedEncodings()
        {
            return new string[] {
                TEXT_ENCODING_NONE,
                TEXT_ENCODING_ASCII,
                TEXT_ENCODING_UTF16_BIG_ENDIAN,
                TEXT_ENCODING_UTF16_LITTLE_ENDIAN,
                TEXT_ENCODING_UTF7,
                TEXT_ENCODING_UTF8
            };
        }

        /// <summary>
        /// Predefined names come first, followed by each system encoding's WebName ordered by
        /// EncodingName. That ordering replaces the display-name order returned by
        /// GetSystemEncodings.
        /// </summary>
        public static string[] GetEncodingValues()
        {
            List<string> sValues = new List<string>();
            sValues.AddRange(GetPredefinedEncodings());

            var encodings = GetSystemEncodings().Select(ei => ei.GetEncoding()).OrderBy(e => e.EncodingName);
            foreach (Encoding encoding in encodings)
                sValues.Add(encoding.WebName);

            return sValues.ToArray();
        }

        /// <summary>
        /// The name is upper-cased before matching, so "utf8" and "UTF8" both give the BOM-less
        /// UTF-8 instance. Null, empty and NONE give null. Any other unlisted name goes to
        /// Encoding.GetEncoding, which throws ArgumentException when the platform does not know it.
        /// </summary>
        public static Encoding GetEncodingFromType(string type)
        {
            if (type == null || type == string.Empty)
                return null;

            switch (type.ToUpper())
            {
                case TEXT_ENCODING_NONE:
                    return null;
                case TEXT_ENCODING_ANSI:
                    return DefaultEncoding;
                case TEXT_ENCODING_ASCII:
                    return Encoding.ASCII;
                case TEXT_ENCODING_UTF16_BIG_ENDIAN:
                    return Encoding.BigEndianUnicode;
                case TEXT_ENCODING_UTF16_LITTLE_ENDIAN:
                    return Encoding.Unicode;
                case TEXT_ENCODING_UTF7:
                    return Encoding.UTF7;
                case TEXT_ENCODING_UTF8:
                    return UTF8WithoutBOM;
                case TEXT_ENCODING_UTF8_WITH_BOM:
                    return Encoding.UTF8;
                case TEXT_ENCODING_UTF32_LITTLE_ENDIAN:
                    return Encoding.UTF32;
                case TEXT_ENCODING_UTF32_BIG_ENDIAN:
                    return UTF32BE;
                default:
                    return Encoding.GetEncoding(type);
            }
        }

        /// <summary>
        /// Ansi maps to Encoding.Default here. Values outside the listed cases throw the generic
        /// exception built by CreateException, whose message carries the enum name.
        /// </summary>
        public static Encoding GetEncodingFromType(EncodingType type)
        {
            switch (type)
            {
                case EncodingType.None:
                    return null;
                case EncodingType.Ansi:
                    return Encoding.Default;
                case EncodingType.Ascii:
                    return Encoding.ASCII;
                case EncodingType.Utf16BigEndian:
                    return Encoding.BigEndianUnicode;
                case EncodingType.Utf16LittleEndian:
                    return Encoding.Unicode;
                case EncodingType.Utf7:
                    return Encoding.UTF7;
                case EncodingType.Utf8:
                    return UTF8WithoutBOM;
                case EncodingType.Utf8WithBom:
                    return Encoding.UTF8;
                case EncodingType.Utf32BigEndian:
                    return UTF32BE;
                case EncodingType.Utf32LittleEndian:
                    return Encoding.UTF32;
                default:
                    throw CreateException(type.ToString());
            }
        }

        /// <summary>
        /// Encoding does not overload ==, so each comparison tests instance identity. Only these
        /// exact instances match; any other encoding, even one that behaves the same, falls through
        /// to its WebName. DefaultEncoding is tested first, so it is always reported as ANSI.
        /// </summary>
        public static string GetTypeFromEncoding(Encoding encoding)
        {
            if (encoding == null)
                return TEXT_ENCODING_NONE;

            if (encoding == DefaultEncoding)
                return TEXT_ENCODING_ANSI;
            if (encoding == Encoding.ASCII)
                return TEXT_ENCODING_ASCII;
            if (encoding == Encoding.BigEndianUnicode)
                return TEXT_ENCODING_UTF16_BIG_ENDIAN;
            if (encoding == Encoding.Unicode)
                return TEXT_ENCODING_UTF16_LITTLE_ENDIAN;
            if (encoding == Encoding.UTF7)
                return TEXT_ENCODING_UTF7;
            if (encoding == UTF8WithoutBOM)
                return TEXT_ENCODING_UTF8;
            if (encoding == Encoding.UTF8)
                return TEXT_ENCODING_UTF8_WITH_BOM;

            return encoding.WebName;
        }

        /// <summary>
        /// Each mask keeps the top 1 to 5 bits of a byte, and the result is compared with the
        /// matching pattern below to classify UTF-8 lead and continuation bytes.
        /// </summary>
        const byte BITS_1_MASK = 0x80;
        const byte BITS_2_MASK = 0xC0;
        const byte BITS_3_MASK = 0xE0;
        const byte BITS_4_MASK = 0xF0;
        const byte BITS_5_MASK = 0xF8;

        const byte BYTE_0xxxxxxx = 0x00;
        const byte BYTE_10xxxxxx = 0x80;
        const byte BYTE_110xxxxx = 0xC0;
        const byte BYTE_1110xxxx = 0xE0;
        const byte BYTE_11110xxx = 0xF0;

        /// <summary>
        /// Used for positions past the end of the buffer. Because 0x00 is not a continuation byte,
        /// a multibyte sequence cut off at the end of the data makes the UTF-8 check fail.
        /// </summary>
        const byte BYTE_EMPTY = 0x00;

        /// <summary>
        /// GetTypeFromEncoding produces these names and GetEncodingFromType(string) accepts them.
        /// They must stay uppercase, because the lookup upper-cases its input before matching.
        /// </summary>
        public const string TEXT_ENCODING_NONE = "NONE";
        internal const string TEXT_ENCODING_ANSI = "ANSI";
        internal const string TEXT_ENCODING_ASCII = "ASCII";
        internal const string TEXT_ENCODING_UTF16_BIG_ENDIAN = "BIGENDIAN";
        internal const string TEXT_ENCODING_UTF16_LITTLE_ENDIAN = "UNICODE";
        internal const string TEXT_ENCODING_UTF32_BIG_ENDIAN = "UTF32BE";
        internal const string TEXT_ENCODING_UTF32_LITTLE_ENDIAN = "UTF32LE";
        internal const string TEXT_ENCODING_UTF7 = "UTF7";
        internal const string TEXT_ENCODING_UTF8 = "UTF8";
        internal const string TEXT_ENCODING_UTF8_WITH_BOM = "UTF8BOM";

        /// <summary>
        /// Upper bound, in bytes, on how much of a file or stream is examined.
        /// </summary>
        const int MAX_CHECK_SIZE = 8192;

        static Exception CreateException(string encodingName)
        {
            return new Exception(string.Format(
                "Encoding error {0}", encodingName));
        }

        /// <summary>
        /// Both a false File.Exists and any exception while opening or reading give null.
        /// </summary>
        static byte[] GetDataForEncodingDetectionFromFile(string fileName)
        {
            try
            {
                if (!File.Exists(fileName))
                    return null;

                using (StreamReader reader = new StreamReader(fileName))
                {
                    return GetDataForEncodingDetection(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        static byte[] GetDataForEncodingDetectionFromStream(
            Stream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return GetDataForEncodingDetection(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads from BaseStream before the reader has buffered anything, so the raw bytes,
        /// including any BOM, are returned. The length is the stream length capped at
        /// MAX_CHECK_SIZE: a 20000-byte file gives 8192 bytes and a 100-byte file gives 100. A zero
        /// length gives null.
        /// </summary>
        static byte[] GetDataForEncodingDetection(StreamReader reader)
        {
            int dataLength = (int)Math.Min(reader.BaseStream.Length, MAX_CHECK_SIZE);

            if (dataLength == 0)
                return null;

            byte[] data = new byte[dataLength];
            reader.BaseStream.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// UTF-32 little-endian is tested before UTF-16 little-endian because both start with FF
        /// FE. So FF FE 00 00 gives Utf32LittleEndian, while FF FE 41 00 gives Utf16LittleEndian.
        /// Null data, or fewer than two bytes, gives None.
        /// </summary>
        public static EncodingType GetEncodingFromBOM(
            byte[] data, int dataLength)
        {
            if (data == null || dataLength < 2)
                return EncodingType.None;

            if (dataLength == 2)
            {
                if (IsUtf16BigEndianBOM(data))
                    return EncodingType.Utf16BigEndian;

                if (IsUtf16LittleEndianBOM(data))
                    return EncodingType.Utf16LittleEndian;
            }

            if (dataLength == 3)
            {
                if (IsUtf7BOM(data))
                    return EncodingType.Utf7;

                if (IsUtf8BOM(data))
                    return EncodingType.Utf8WithBom;
            }

            if (dataLength >= 4 && IsUtf32LittleEndianBOM(data))
                return EncodingType.Utf32LittleEndian;

            if (dataLength >= 4 && IsUtf32BigEndianBOM(data))
                return EncodingType.Utf32BigEndian;

            if (IsUtf16LittleEndianBOM(data))
                return EncodingType.Utf16LittleEndian;

            if (IsUtf16BigEndianBOM(data))
                return EncodingType.Utf16BigEndian;

            if (dataLength >= 3 && IsUtf8BOM(data))
                return EncodingType.Utf8WithBom;

            if (IsUtf7BOM(data))
                return EncodingType.Utf7;

            return EncodingType.None;
        }

        /// <summary>
        /// Checks the three fixed UTF-7 signature bytes, then one of four allowed fourth bytes.
        /// Data shorter than four bytes never matches.
        /// </summary>
        static bool IsUtf7BOM(byte[] data)
        {
            if (data.Length < 4 || data[0] != 0x2B || data[1] != 0x2F || data[2] != 0x76)
                return false;

            return data[3] == 0x38 || data[3] == 0x39 ||
                data[3] == 0x2B || data[3] == 0x2F;
        }

        static bool IsUtf8BOM(byte[] data)
        {
            return data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
        }

        static bool IsUtf16BigEndianBOM(byte[] data)
        {
            return data[0] == 0xFE && data[1] == 0xFF;
        }

        static bool IsUtf16LittleEndianBOM(byte[] data)
        {
            return data[0] == 0xFF && data[1] == 0xFE;
        }

        static bool IsUtf32BigEndianBOM(byte[] data)
        {
            return data[0] == 0x00 && data[1] == 0x00 &&
                data[2] == 0xFE && data[3] == 0xFF;
        }

        static bool IsUtf32LittleEndianBOM(byte[] data)
        {
            return data[0] == 0xFF && data[1] == 0xFE &&
                data[2] == 0x00 && data[3] == 0x00;
        }

        /// <summary>
        /// Only UTF-8 is recognized from content; anything else gives None.
        /// </summary>
        static EncodingType GetEncodingFromContent(byte[] data)
        {
            if (data == null || data.Length == 0)
                return EncodingType.None;

            if (IsUtf8Content(data, data.Length))
                return EncodingType.Utf8;

            return EncodingType.None;
        }

        /// <summary>
        /// Walks the data lead byte by lead byte: 11110xxx needs three continuation bytes, 1110xxxx
        /// two, 110xxxxx one and 0xxxxxxx none. Any other byte in lead position, including a stray
        /// continuation byte, returns false. Example: for C3 A9 41, C3 is a two-byte lead and A9 a
        /// continuation, so i moves to 2; 41 is ASCII; the loop ends having seen a multibyte
        /// sequence and returns true.
        /// </summary>
        static bool IsUtf8Content(byte[] data, int dataLength)
        {
            // Stays true until a multibyte sequence is accepted, so data that is pure ASCII is not
            // reported as UTF-8.
            bool mismatchValue = true;
            int i = 0;
            while (i < dataLength)
            {
                byte b = data[i];
                byte b1 = (i + 1 >= dataLength) ?
                    BYTE_EMPTY : data[i + 1];
                byte b2 = (i + 2 >= dataLength) ?
                    BYTE_EMPTY : data[i + 2];
                byte b3 = (i + 3 >= dataLength) ?
                    BYTE_EMPTY : data[i + 3];

                if (Is11110xxx(b))
                {
                    if (!Is10xxxxxx(b1) || !Is10xxxxxx(b2) || !Is10xxxxxx(b3))
                        return false;

                    i += 4;
                    mismatchValue = false;
                    continue;
                }

                if (Is1110xxxx(b))
                {
                    if (!Is10xxxxxx(b1) || !Is10xxxxxx(b2))
                        return false;

                    i += 3;
                    mismatchValue = false;
                    continue;
                }

                if (Is110xxxx(b))
                {
                    if (!Is10xxxxxx(b1))
                        return false;

                    i += 2;
                    mismatchValue = false;
                    continue;
                }

                if (Is0xxxxxxx(b))
                {
                    i += 1;
                    continue;
                }

                return false;
            }

            if (mismatchValue)
                return false;

            return true;
        }

        static bool Is11110xxx(byte b)
        {
            return (b & BITS_5_MASK) == BYTE_11110xxx;
        }

        static bool Is1110xxxx(byte b)
        {
            return (b & BITS_4_MASK) == BYTE_1110xxxx;
        }

        static bool Is110xxxx(byte b)
        {
            return (b & BITS_3_MASK) == BYTE_110xxxxx;
        }

        static bool Is10xxxxxx(byte b)
        {
            return (b & BITS_2_MASK) == BYTE_10xxxxxx;
        }

        static bool Is0xxxxxxx(byte b)
        {
            return (b & BITS_1_MASK) == BYTE_0xxxxxxx;
        }

        /// <summary>
        /// When the system default code page is UTF-8, a new BOM-less UTF-8 instance is returned,
        /// which writes no byte-order mark.
        /// </summary>
        static Encoding GetDefaultEncoding()
        {
            if (Encoding.Default.CodePage == Encoding.UTF8.CodePage)
                return new UTF8Encoding(false);

            return Encoding.Default;
        }

        static Encoding mDefaultEncoding;
        static Encoding mUTF8WithoutBOM;
        static Encoding mUTF32BE;
    }
}
