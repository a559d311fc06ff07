using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Represents a text file as a collection of lines for difference comparison.
    /// This class implements IFileDiffComparable to enable comparison of text files
    /// using various comparison methods (raw, ignore whitespace, etc.).
    /// </summary>
    /// <remarks>
    /// The TextFile handles the encoding preamble and line ending variations
    /// (LF, CRLF, CR). It supports modification operations such as insertion,
    /// deletion, and replacement of lines while maintaining consistency with
    /// the configured comparison method.
    /// </remarks>
    public class TextFile : IFileDiffComparable, IDiffComparable
    {
        /// <summary>
        /// Gets or sets the encoding used to decode the file's binary content into text.
        /// Setting a new encoding will update all lines in the file.
        /// </summary>
        public System.Text.Encoding Encoding
        {
            get
            {
                return mEncoding;
            }
            set
            {
                // Reference comparison: assigning the same instance leaves the lines untouched.
                if (mEncoding == value)
                {
                    return;
                }

                mEncoding = value;
                // Lines keep their already decoded text. The new encoding changes only the bytes
                // GetRawContent and SaveAs produce.
                foreach (TextLine line in mLines)
                {
                    line.SetEncoding(mEncoding);
                }
            }
        }

        /// <summary>
        /// Gets or sets the comparison method used when comparing this file with others.
        /// Updates the comparison method of all lines.
        /// </summary>
        public ComparisonMethodTypes ComparisonMethod
        {
            get
            {
                return mComparisonMethod;
            }
            set
            {
                if (mComparisonMethod == value)
                {
                    return;
                }

                mComparisonMethod = value;
                // Each line resets its cached comparison hash, so later Equals calls use the new
                // method.
                foreach (TextLine line in mLines)
                {
                    line.SetComparisonMethodType(mComparisonMethod);
                }
            }
        }

        // Public Methods ---------------------------------------------------

        /// <summary>
        /// Gets the file size in bytes.
        /// </summary>
        public int Size
        {
            get
            {
                // Byte length of the file as read by BinaryReadComplete. It stays 0 for files
                // built in memory and edits never update it.
                return mSize;
            }
        }

        /// <summary>
        /// Gets the total number of lines in the file.
        /// </summary>
        public int NumElements
        {
            get
            {
                return mLines.Count;
            }
        }

        /// <summary>
        /// Retrieves the raw binary content, optionally including the encoding preamble,
        /// of the line at the specified index.
        /// </summary>
        public virtual byte[] GetRawContent(int index, bool includeEncodingPreamble)
        {
            // An index past the end gives null. The preamble is added whenever requested, whatever
            // the line index.
            if (index < mLines.Count)
            {
                return mLines[index].GetRawContent(
                    includeEncodingPreamble,
                    string.Empty);
            }

            return null;
        }

        /// <summary>
        /// Retrieves the string content of the line at the specified index.
        /// </summary>
        public virtual string GetString(int index)
        {
            if (index >= mLines.Count || index < 0)
            {
                return null;
            }

            TextLine line = mLines[index];
            if (line == null)
            {
                return null;
            }

            return line.Content;
        }

        /// <summary>
        /// Gets the combined content of a range of lines, including forced EOL characters where needed.
        /// </summary>
        public virtual string GetContent(int startIndex, int endIndex)
        {
            StringBuilder mergedFile = new StringBuilder();
            for (int i = startIndex; i < endIndex; ++i)
            {
                string content = GetString(i);
                mergedFile.Append(content);
                // No ending is forced after the last line of the range, so it keeps whatever
                // ending it has.
                if (i != endIndex - 1)
                {
                    mergedFile.Append(GetForcedEolForFileLine(this, i));
                }
            }

            return mergedFile.ToString();
        }

        /// <summary>
        /// When line is 0, line + 1 must exist, because its text is read below. Callers only pass
        /// lines that have a successor.
        /// </summary>
        private static string GetForcedEolForFileLine(
            TextFile file,
            int line)
        {
            if (TextLine.HasEol(file.GetString(line)))
            {
                return string.Empty;
            }

            if (line != 0)
            {
                // The missing ending is copied from the previous line. If that line has none
                // either, the result is empty and the two lines join.
                return TextLine.GetEolFromString(file.GetString(line - 1));
            }

            string text = file.GetString(line + 1);
            // The first line takes the next line's ending, or Environment.NewLine when that line
            // has none.
            if (!TextLine.HasEol(text))
            {
                return Environment.NewLine;
            }

            return TextLine.GetEolFromString(text);
        }

        /// <summary>
        /// Gets an element of the file.
        /// </summary>
        /// <param name="index">Line number to get</param>
        public object GetElement(int index)
        {
            if (index < mLines.Count)
            {
                return mLines[index];
            }
            else
            {
                // Past the end this returns an empty string, not a TextLine, so callers must not
                // cast the result blindly.
                return "";
            }
        }

        /// <summary>
        /// Gets the number of leading whitespace characters removed from the given line.
        /// Only applies when using comparison methods that ignore whitespace; otherwise returns 0.
        /// </summary>
        public int GetTrimmedWhiteSpacesCount(int line)
        {
            if (mComparisonMethod != ComparisonMethodTypes.IgnoreWhiteSpaces &&
                mComparisonMethod != ComparisonMethodTypes.IgnoreEolWhiteSpaces)
            {
                return 0;
            }

            // Counts the leading whitespace characters trimmed by TrimStart. An index past the end
            // gives 0, because the element is "".
            return GetElement(line).ToString().Length -
                GetElement(line).ToString().TrimStart().Length;
        }

        /// <summary>
        /// Appends a new line to the end of the file.
        /// </summary>
        /// <param name="line">Line content to add</param>
        /// <returns>Index of the newly added line</returns>
        public int AddLine(string line)
        {
            mLines.Add(new TextLine(line, mComparisonMethod, mEncoding));
            return mLines.Count - 1;
        }

        /// <summary>
        /// Appends the content of an existing TextLine to the end of the file.
        /// </summary>
        /// <param name="line">TextLine instance to append</param>
        /// <returns>Index of the newly added line</returns>
        public int AddLine(TextLine line)
        {
            // Only the text is copied. The new line uses this file's comparison method and
            // encoding and carries no cached words.
            mLines.Add(new TextLine(
                line.Content, mComparisonMethod, mEncoding));
            return mLines.Count - 1;
        }

        /// <summary>
        /// Inserts a new line at the specified position, pushing subsequent lines down.
        /// If position equals the current number of lines, the line is appended (same as AddLine).
        /// </summary>
        /// <param name="position">Zero-based index where to insert the line</param>
        /// <param name="line">Content to insert</param>
        public void InsertLine(int position, string line)
        {
            TextLine newLine = new TextLine(
                line, mComparisonMethod, mEncoding);
            if (position == mLines.Count)
            {
                AddLine(line);
                return;
            }

            // List.Insert throws for a position beyond Count.
            mLines.Insert(position, newLine);
        }

        /// <summary>
        /// Replaces the line at the specified position with new content.
        /// </summary>
        public void ReplaceLine(int position, string line)
        {
            mLines[position] = new TextLine(
                line, mComparisonMethod, mEncoding);
        }

        /// <summary>
        /// Replaces a range of lines with new content from a StringCollection.
        /// Automatically handles insertions and removals when the replacement
        /// set has a different length than the target range.
        /// </summary>
        public void ReplaceRange(
            int initialPosition,
            int endPosition,
            StringCollection lines)
        {
            // endPosition is inclusive, so the range 2..4 is three lines.
            int numLines = endPosition - initialPosition + 1;
            int i;
            // With at least as many strings as lines, the range is overwritten and the extra
            // strings are inserted after it. For example, 2..4 with five strings overwrites 2–4
            // and inserts at 5 and 6.
            if (numLines <= lines.Count)
            {
                i = 0;
                for (; i < numLines; i++)
                {
                    mLines[initialPosition++] = new TextLine(
                        lines[i], mComparisonMethod, mEncoding);
                }

                for (; i < lines.Count; i++)
                {
                    mLines.Insert(initialPosition++, new TextLine(
                        lines[i], mComparisonMethod, mEncoding));
                }
                return;
            }

            i = 0;
            // With fewer strings, only the first lines.Count lines of the range are overwritten
            // first.
            for (; i < lines.Count; i++)
            {
                mLines[initialPosition++] = new TextLine(
                    lines[i], mComparisonMethod, mEncoding);
            }

            for (; i < numLines; i++)
            {
                mLines.RemoveAt(initialPosition);
            }
        }

        /// <summary>
        /// Removes the line at the specified zero-based index, shifting all subsequent lines up by one position.
        /// </summary>
        /// <param name="position">Zero-based index of the line to remove</param>
        public void RemoveLine(int position)
        {
            mLines.RemoveAt(position);
        }

        /// <summary>
        /// Removes multiple lines starting at the specified index, shifting all subsequent lines up by numLines positions.
        /// </summary>
        /// <param name="position">Zero-based index of the first line to remove</param>
        /// <param name="numLines">Number of consecutive lines to remove</param>
        public void RemoveLines(int position, int numLines)
        {
            // Removing at the same index each time works because each removal shifts the next line
            // into that slot.
            for (int i = 0; i < numLines; ++i)
            {
                mLines.RemoveAt(position);
            }
        }

        /// <summary>
        /// Initializes a new empty text file with the specified encoding.
        /// No lines are loaded.
        /// </summary>
        /// <param name="encoding">Encoding to use for line content</param>
        public TextFile(System.Text.Encoding encoding)
        {
            mEncoding = encoding;
        }

        /// <summary>
        /// Initializes a new empty text file with the given comparison and encoding settings.
        /// </summary>
        public TextFile(ComparisonMethodTypes comparisonMethod, System.Text.Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;
        }

        /// <summary>
        /// Initializes a text file by loading content from disk using the given comparison method and encoding.
        /// </summary>
        public TextFile(
            string fileName,
            ComparisonMethodTypes comparisonMethod,
            System.Text.Encoding encoding)
        {
            mComparisonMethod = comparisonMethod;
            mEncoding = encoding;
            // The file is read inside the constructor, so I/O exceptions surface from
            // construction.
            BinaryReadComplete(fileName);
        }

        /// <summary>
        /// Cancels the current read operation.
        /// </summary>
        public void Cancel()
        {
            mbCanceled = true;
        }

        /// <summary>
        /// Determines whether this file is identical to another IDiffComparable.
        /// First compares sizes and line counts, then performs a full line-by-line comparison.
        /// </summary>
        /// <param name="other">The other file to compare with</param>
        /// <returns>True if files are identical; otherwise false</returns>
        public virtual bool Equals(IDiffComparable other)
        {
            if (this == other)
            {
                return true;
            }

            TextFile textFile = other as TextFile;
            if (textFile == null)
            {
                return false;
            }

            // Size is the raw byte length, so files of different length are unequal even under
            // methods that ignore some characters. Files built in memory both report 0.
            if (textFile.Size != Size)
            {
                return false;
            }

            if (textFile.NumElements != NumElements)
            {
                return false;
            }

            if (textFile.NumElements == 0 && NumElements == 0)
            {
                return true;
            }

            for (int i = 0; i < NumElements; ++i)
            {
                // Line equality compares hash codes of each line's comparable content.
                if (!mLines[i].Equals(textFile.mLines[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private byte[] GetEncodingPreamble()
        {
            if (mEncoding != null)
            {
                return mEncoding.GetPreamble();
            }

            // With no encoding there is no preamble to skip when loading.
            return new byte[0];
        }

        /// <summary>
        /// Loads the entire file from disk, parsing it into lines using the current encoding and comparison settings.
        /// </summary>
        public void BinaryReadComplete(string fileName)
        {
            // FileShare.ReadWrite allows opening a file that another process has open for writing.
            FileStream stream = new FileStream(
                fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BufferedStream readerStream = new BufferedStream(
                stream, 4 * 1024 * 1024);

            try
            {
                mSize = (int)stream.Length;
                // The preamble is consumed before parsing so it never shows up in the first line's
                // text.
                ProcessEncodingPreamble(readerStream);

                byte[] lineBuffer = new byte[LINE_BUFFER_INITIAL_SIZE];
                int linePosition = 0;
                int readedByte;
                while ((readedByte = readerStream.ReadByte()) != -1)
                {
                    // On cancel, completed lines stay loaded and the partial line is dropped.
                    if (mbCanceled)
                    {
                        return;
                    }

                    // Every byte, end-of-line bytes included, goes into the line, so each line's
                    // text carries its own ending.
                    AppendByteToLine((byte)readedByte, linePosition++, ref lineBuffer);

                    linePosition = ProcessEndOfLine(
                        readedByte, linePosition, readerStream, ref lineBuffer);
                    // -1 means the stream ended while an ending was being handled, and the final
                    // line has already been added.
                    if (linePosition == -1)
                    {
                        return;
                    }
                }

                // A file that ends with an ending leaves nothing pending, so no empty last line is
                // added. An empty file gives zero lines.
                if (linePosition == 0)
                {
                    return;
                }

                AddLine(new TextLine(
                    lineBuffer, linePosition, mComparisonMethod, mEncoding));
            }
            finally
            {
                readerStream.Close();
                stream.Close();
            }
        }

        private void AppendByteToLine(
            byte readedByte, int position, ref byte[] lineBuffer)
        {
            if (position >= lineBuffer.Length)
            {
                // The buffer doubles in size: 2048, 4096, 8192 and so on.
                lineBuffer = ReDim(lineBuffer);
            }

            lineBuffer[position] = readedByte;
        }

        private void ProcessEncodingPreamble(BufferedStream br)
        {
            byte[] encodingPreamble = GetEncodingPreamble();
            if (encodingPreamble.Length == 0)
            {
                return;
            }

            for (int i = 0; i < encodingPreamble.Length; ++i)
            {
                int ret = br.ReadByte();
                if (ret == -1)
                {
                    // If the stream ends partway through the preamble, the bytes already read stay
                    // consumed.
                    return;
                }
                if (((byte)ret) != encodingPreamble[i])
                {
                    // On a mismatch the stream rewinds to 0, so a file without the preamble keeps
                    // its first bytes.
                    br.Position = 0L;
                    return;
                }
            }
        }

        /// <summary>
        /// Called after each byte is appended, with linePosition as the line's byte count so far.
        /// It returns the new count, 0 after a line was added, or -1 at end of stream. Parity of
        /// the count separates single-byte endings from two-byte UTF-16 ones.
        /// </summary>
        private int ProcessEndOfLine(
            int readedByte,
            int linePosition,
            BufferedStream br,
            ref byte[] lineBuffer)
        {
            int nextByte;
            switch (readedByte)
            {
                case '\n':
                    // An even count means the LF sat at an odd offset, as in UTF-16 big-endian 00
                    // 0A, so the line ends here.
                    if ((linePosition % 2) == 0)
                    {
                        AddLine(new TextLine(
                            lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }

                    nextByte = br.ReadByte();
                    // An LF at an even offset followed by 00 is read as UTF-16 little-endian 0A
                    // 00, and both bytes stay in this line.
                    if (nextByte == 0)
                    {
                        AppendByteToLine((byte)nextByte, linePosition++, ref lineBuffer);
                        AddLine(new TextLine(
                            lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }
                    else
                    {
                        AddLine(new TextLine(
                            lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        if (nextByte == -1)
                        {
                            return -1;
                        }
                        // Any other byte starts the next line and is passed through this method
                        // again, since it may itself be an ending.
                        AppendByteToLine((byte)nextByte, 0, ref lineBuffer);
                        return ProcessEndOfLine(nextByte, 1, br, ref lineBuffer);
                    }

                case '\r':
                    nextByte = br.ReadByte();
                    if (nextByte == -1)
                    {
                        AddLine(new TextLine(
                            lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return -1;
                    }

                    // CR LF ends the line with both bytes kept.
                    if (nextByte == '\n')
                    {
                        AppendByteToLine((byte)nextByte, linePosition++, ref lineBuffer);
                        AddLine(new TextLine(
                            lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        return 0;
                    }
                    else if (nextByte != 0)
                    {
                        // A lone CR ends the line, and the next byte starts the next line.
                        AddLine(new TextLine(
                            lineBuffer, linePosition, mComparisonMethod, mEncoding));
                        AppendByteToLine((byte)nextByte, 0, ref lineBuffer);
                        return ProcessEndOfLine(nextByte, 1, br, ref lineBuffer);
                    }
                    else
                    {
                        // isUnicode is true when the CR sat at an odd offset, as in big-endian 00
                        // 0D. In that case the following 00 belongs to the next character and is
                        // held back.
                        bool isUnicode = (linePosition % 2) == 0;
                        if (!isUnicode)
                        {
                            AppendByteToLine((byte)nextByte, linePosition++, ref lineBuffer);
                        }

                        int nextByte2 = br.ReadByte();
                        // With no LF after the CR, the line ends there. A held-back 00 and this
                        // byte start the next line.
                        if (nextByte2 != '\n')
                        {
                            AddLine(new TextLine(
                                lineBuffer, linePosition, mComparisonMethod, mEncoding));

                            if (nextByte2 == -1)
                            {
                                return -1;
                            }

                            linePosition = 0;
                            if (isUnicode)
                            {
                                AppendByteToLine((byte)nextByte, linePosition++, ref lineBuffer);
                            }

                            AppendByteToLine((byte)nextByte2, linePosition++, ref lineBuffer);
                            return ProcessEndOfLine(nextByte2, linePosition, br, ref lineBuffer);
                        }
                        else if (isUnicode)
                        {
                            // Big-endian CR LF, 00 0D 00 0A, ends up entirely in this line.
                            AppendByteToLine((byte)nextByte, linePosition++, ref lineBuffer);
                            AppendByteToLine((byte)nextByte2, linePosition++, ref lineBuffer);

                            AddLine(new TextLine(
                                lineBuffer, linePosition, mComparisonMethod, mEncoding));
                            return 0;
                        }
                        else
                        {
                            // Little-endian CR LF is 0D 00 0A 00, so the fourth byte is read here
                            // and kept if present.
                            AppendByteToLine((byte)nextByte2, linePosition++, ref lineBuffer);
                            int nextByte3 = br.ReadByte();
                            if (nextByte3 != -1)
                            {
                                AppendByteToLine(
                                    (byte)nextByte3, linePosition++, ref lineBuffer);
                            }

                            AddLine(new TextLine(
                                lineBuffer, linePosition, mComparisonMethod, mEncoding));
                            return 0;
                        }
                    }

                default:
                    return linePosition;
            }
        }

        /// <summary>
        /// Doubles the size of the line buffer when needed during reading bytes of the file.
        /// </summary>
        private byte[] ReDim(byte[] initialArray)
        {
            byte[] largeArray = new byte[initialArray.Length * 2];
            Array.Copy(initialArray, largeArray, initialArray.Length);
            return largeArray;
        }

        /// <summary>
        /// Saves the lines to disk, adding the encoding preamble before the first line
        /// and skipping deleted lines.
        /// </summary>
        public void SaveAs(string fileName)
        {
            // FileMode.Create truncates any existing file.
            using (FileStream fs = new FileStream(
                fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                for (int i = 0; i < mLines.Count; ++i)
                {
                    TextLine line = mLines[i];
                    if (line == null)
                    {
                        continue;
                    }

                    // Deleted lines are not written, but GetForcedEolForFileLine still reads them
                    // when choosing a neighbour's ending.
                    if (line.IsDeleted)
                    {
                        continue;
                    }

                    // The last line never gets a forced ending, so a file that ended without one
                    // stays that way.
                    string forcedEol = i < (mLines.Count - 1) ?
                        GetForcedEolForFileLine(this, i) : string.Empty;
                    byte[] content = line.GetRawContent(i == 0, forcedEol);
                    fs.Write(content, 0, content.Length);
                }
            }
        }

        public const int LINE_BUFFER_INITIAL_SIZE = 2048;

        int mSize;
        List<TextLine> mLines = new List<TextLine>();

        ComparisonMethodTypes mComparisonMethod;
        System.Text.Encoding mEncoding;
        bool mbCanceled;
    }
}
