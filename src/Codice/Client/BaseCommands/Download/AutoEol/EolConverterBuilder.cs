using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download.AutoEol
{
    /// <summary>
    /// Picks the converter for the text encoding. A BOM decides when present, otherwise the pattern
    /// of zero bytes within the first 1000 bytes.
    /// </summary>
    internal class EolConverterBuilder
    {
        internal static IEolConverter GetEolConverter(
            byte[] data,
            int dataLength,
            EolConversion conversion)
        {

            if (TryGetConverterFromBom(data, dataLength, conversion, out IEolConverter converter))
            {
                return converter;
            }
            return GetConverterFromContent(data, dataLength, conversion);
        }

        static bool TryGetConverterFromBom(
            byte[] data,
            int dataLength,
            Client.Common.EolConversion eolConversion,
            out IEolConverter converter)
        {
            EncodingType encodingType = EncodingManager.GetEncodingFromBOM(data, dataLength);

            if (encodingType == EncodingType.None)
            {
                converter = null;
                return false;
            }

            // A recognised BOM other than UTF-16 or UTF-32 gets the single-byte converter.
            switch (encodingType)
            {
                case EncodingType.Utf16BigEndian:
                    converter = new Utf16Converter(eolConversion, true);
                    return true;
                case EncodingType.Utf16LittleEndian:
                    converter = new Utf16Converter(eolConversion, false);
                    return true;
                case EncodingType.Utf32BigEndian:
                    converter = new Utf32Converter(eolConversion, true);
                    return true;
                case EncodingType.Utf32LittleEndian:
                    converter = new Utf32Converter(eolConversion, false);
                    return true;
                default:
                    converter = new SingleByteEolConverter(eolConversion);
                    return true;
            }
        }

        static IEolConverter GetConverterFromContent(
            byte[] data,
            int dataLength,
            EolConversion eolConversion)
        {
            // We check if there are any lonely 0 bytes, if it isn't the case
            // we can assume it is a single byte encoding.
            // 1000 bytes max to check into the data.

            int[] zerosDistribution = GetZerosDistribution(data, dataLength);

            // The distribution of the zeros can reveal us the encoding:
            // UTF-16: 0 0 X 0 ( BE )
            // UTF-16: 0 X 0 0 ( LE )
            // UTF-32: 0 0 0 X ( BE )
            // UTF-32: X 0 0 0 ( LE )

            IEolConverter converter = GetConverterFromZerosDistribution(
                zerosDistribution, eolConversion);

            // Null means zeros fell in conflicting positions, so fall back to a weighted guess.
            if (converter != null)
            {
                return converter;
            }

            // Couldn't find a clear pattern, for the moment we will find for a real BE/LE capable encoding
            // with no BOM in it (should be really weird) and guess using the same system and fallback to
            // a known encoding in case this is not possible (UTF-16 majority, Single Byte if not).
            return GetBestEolConverterCanditateFromZerosDistribution(zerosDistribution, eolConversion);
        }

        static int[] GetZerosDistribution(byte[] data, int dataLength)
        {
            int[] zerosDistribution = new int[4];

            // 1000 bytes max to check into the data.
            int end = (dataLength <= MAX_LENGTH_TO_CHECK) ? dataLength - 1 : MAX_LENGTH_TO_CHECK;

            for (int index = 0; index < end; index++)
            {
                if (data[index] != 0)
                {
                    continue;
                }

                // Counts zeros by position modulo 4. Little-endian UTF-16 ASCII such as "A\0B\0"
                // puts them in slots 1 and 3.
                zerosDistribution[(index % 4)]++;
            }

            return zerosDistribution;
        }

        static IEolConverter GetConverterFromZerosDistribution(
            int[] zerosDistribution,
            EolConversion eolConversion)
        {
            // These specific bytes are:
            // - non 0 in the first position: UTF-16 BE / UTF-32 BE
            // - non 0 in the second position UTF-16 LE / UTF-32 LE
            if (zerosDistribution[0] > 0)
            {
                if (zerosDistribution[1] == 0 && zerosDistribution[3] == 0)
                {
                    return new Utf16Converter(eolConversion, true);
                }

                if (zerosDistribution[3] == 0)
                {
                    return new Utf32Converter(eolConversion, true);
                }

                return null;
            }

            // Mirror case for little-endian. Slots 0 and 2 clear gives UTF-16, only slot 0 clear
            // gives UTF-32.
            if (zerosDistribution[3] > 0)
            {
                if (zerosDistribution[0] == 0 && zerosDistribution[2] == 0)
                {
                    return new Utf16Converter(eolConversion, false);
                }

                if (zerosDistribution[0] == 0)
                {
                    return new Utf32Converter(eolConversion, false);
                }
                return null;
            }

            // Zeros only in slot 1, with slots 0, 2 and 3 clear, count as little-endian UTF-16.
            if (zerosDistribution[1] > 0)
            {
                if (zerosDistribution[0] == 0 && zerosDistribution[2] == 0)
                {
                    return new Utf16Converter(eolConversion, false);
                }

                return null;
            }

            if (zerosDistribution[2] > 0)
            {
                if (zerosDistribution[1] == 0 && zerosDistribution[3] == 0)
                {
                    return new Utf16Converter(eolConversion, true);
                }

                return null;
            }
            // No zeros in the scanned range at all.
            return new SingleByteEolConverter(eolConversion);
        }

        /// <summary>
        /// Reached only when zeros sit in mixed slots, so at least one count is nonzero.
        /// </summary>
        static IEolConverter GetBestEolConverterCanditateFromZerosDistribution(
            int[] zeros,
            EolConversion eolConversion)
        {
            // In this method we need to avoid the specific bytes defined in the previous
            // method: non trivial in the first position and second position

            if (zeros[0] == zeros[1] && zeros[1] == zeros[2] && zeros[2] == zeros[3])
            {
                return new SingleByteEolConverter(eolConversion);
            }

            int min = System.Math.Min(zeros[0], System.Math.Min(zeros[1],
                System.Math.Min(zeros[2], zeros[3])));
            int max = System.Math.Max(zeros[0], System.Math.Max(zeros[1],
                System.Math.Max(zeros[2], zeros[3])));

            // One slot with more than four times the sparsest slot's zeros is treated as
            // single-byte data. For example, counts 1,3,3,5 give 4 < 5.
            if (min * 4 < max)
            {
                return new SingleByteEolConverter(eolConversion);
            }

            // Slot 0 lowest and slot 3 highest means little-endian. It is UTF-32 when slot 2 has
            // over twice slot 1: counts 10,12,30,40 give 24 < 30.
            if (zeros[0] == min && zeros[3] == max)
            {
                if (zeros[1] * 2 < zeros[2])
                {
                    return new Utf32Converter(eolConversion, false);
                }
                return new Utf16Converter(eolConversion, false);
            }

            // Mirror case: slot 3 lowest and slot 0 highest means big-endian, with the same
            // doubling test on slots 1 and 2.
            if (zeros[3] == min && zeros[0] == max)
            {
                if (zeros[2] * 2 < zeros[1])
                {
                    return new Utf32Converter(eolConversion, true);
                }
                return new Utf16Converter(eolConversion, true);
            }

            // The two following elses are to decide which one is in the middle BE / LE
            if (zeros[0] == min || zeros[2] == min)
            {
                return new Utf16Converter(eolConversion, false);
            }
            return new Utf16Converter(eolConversion, true);
        }

        private const int MAX_LENGTH_TO_CHECK = 1000;
    }
}
