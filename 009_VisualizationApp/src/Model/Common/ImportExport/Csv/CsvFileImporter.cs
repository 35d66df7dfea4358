/*
 * Reads delimited text from a file or a seekable stream and splits each line into fields. The
 * file-path constructors first scan the content to choose between semicolon and comma as the
 * column separator and, for semicolon files, between point and comma as the decimal separator.
 * They then count the lines, rewinding to the start after each pass, and wrap the stream in a
 * read-ahead reader that serves the Next and Peek methods. Disposing detaches the line handler and
 * closes the reader and any file stream opened here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Streams;
using Common.Util;
using Logging;

namespace Visualization.App.Model.Common.ImportExport.Csv
{
    internal class CsvFileImporter : ICsvFileImporter
    {
        /// <summary>
        /// Detection stops once the two characters' confirmed-line counts add up to this many.
        /// </summary>
        private const int REQUIRED_CONFIRMATIONS_FOR_FORMAT_DETECTION = 20;
        private const int ENCODING_WINDOWS_1250 = 1250;

        private readonly string _FilePath;
        private readonly char _SeparatorChar;
        private readonly bool _CanContainQuotedValues;
        private readonly Encoding _DefaultEncoding;
        private FileStream? _FileStream;
        private ReadAheadStreamReader? _StreamReader;
        private bool _Disposed;
        private readonly log4net.ILog _Logger;

        public CsvFileImporter(string filePath, Encoding defaultEncoding)
        {
            // Checked first, so a missing file throws before any stream is opened.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Specified file to import cannot be found", filePath);
            }

            _Logger = Logger.Default();
            _FilePath = filePath;
            _DefaultEncoding = defaultEncoding;
            // FileShare.ReadWrite lets other processes keep the file open for reading or writing
            // while it is imported.
            _FileStream = new FileStream(_FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Must run before the line count, because both passes read the stream and each leaves
            // it rewound to the start.
            DetectCultureFromFileContent(_FileStream);

            // The enum value is cast directly to the character used for splitting, so Separator
            // members must carry the character code as their value.
            _SeparatorChar = (char) Separator;
            TotalLines = CountTotalLinesAndResetStream(_FileStream);
            // The true argument turns on byte-order-mark detection, and defaultEncoding is used
            // only when no mark is found.
            var streamReader = new StreamReader(_FileStream, defaultEncoding, true);
            _StreamReader = new ReadAheadStreamReader(streamReader);
            // Each line the reader reports is forwarded to the virtual OnStreamReadLine hook.
            _StreamReader.OnReadLine += OnStreamReaderReadLine;
        }

        public CsvFileImporter(string filePath, Separator separator = Separator.Semicolon)
            : this(filePath, Encoding.GetEncoding(ENCODING_WINDOWS_1250))
        {
            // Runs after the chained constructor, so this argument (semicolon by default) replaces
            // the detected column separator, while the detected decimal separator stays.
            Separator = separator;
            _SeparatorChar = (char) separator;
        }

        /// <summary>
        /// The file path is empty here, so DetectCultureFromFileContent returns at once. The given
        /// separator is kept and DecimalSeparator keeps its default value. Only this constructor
        /// can turn on quote-aware splitting.
        /// </summary>
        public CsvFileImporter(Stream stream, Separator separator = Separator.Semicolon, bool checkForQuotesValues = false, Encoding? encoding = null)
        {
            Separator = separator;
            _SeparatorChar = (char) separator;
            _CanContainQuotedValues = checkForQuotesValues;
            _Logger = Logger.Default();
            _FilePath = string.Empty;
            _DefaultEncoding = encoding ?? Encoding.GetEncoding(ENCODING_WINDOWS_1250);

            DetectCultureFromFileContent(stream);
            _SeparatorChar = (char) Separator;
            TotalLines = CountTotalLinesAndResetStream(stream);
            var streamReader = new StreamReader(stream, _DefaultEncoding, true);
            _StreamReader = new ReadAheadStreamReader(streamReader);
            _StreamReader.OnReadLine += OnStreamReaderReadLine;
        }

        /// <summary>
        /// With the stream constructor the path is empty, so this gives an empty name.
        /// </summary>
        public string FileName => Path.GetFileName(_FilePath);

        public string FilePath => FileUtils.GetAbsolutePathOnly(_FilePath);

        /// <summary>
        /// Counted once at construction and including blank lines. A last line without a trailing
        /// newline still counts, so both "a\nb\n" and "a\nb" give 2.
        /// </summary>
        public long TotalLines { get; }

        public Separator Separator { get; private set; }

        public DecimalSeparator DecimalSeparator { get; private set; }

        /// <summary>
        /// Consumes one line. At end of stream SplitEntry gives null, even though the return type
        /// is not marked nullable.
        /// </summary>
        public IReadOnlyList<string> NextEntry()
        {
            string? line = _StreamReader!.ReadLine(doForceStream: false);
            return SplitEntry(line);
        }


        /// <summary>
        /// Splits the next line the same way NextEntry does, but leaves it unread.
        /// </summary>
        public IReadOnlyList<string> PeekNextEntry()
        {
            string? line = _StreamReader!.PeekLine();
            return SplitEntry(line);
        }

        public string NextLine()
        {
            return _StreamReader!.ReadLine(doForceStream: false);
        }

        public string PeekNextLine()
        {
            return _StreamReader!.PeekLine();
        }

        /// <summary>
        /// Repeat calls do nothing. The handler is removed before the reader is closed, and both
        /// references are cleared even when called with disposing false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_StreamReader is not null)
                {
                    _StreamReader.OnReadLine -= OnStreamReaderReadLine;
                    _StreamReader.Close();
                    _StreamReader.Dispose();
                }

                _FileStream?.Close();
                _FileStream?.Dispose();
            }

            _StreamReader = null;
            _FileStream = null;

            _Disposed = true;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private long CountTotalLinesAndResetStream(Stream stream)
        {
            // leaveOpen keeps the shared stream usable after this temporary reader is disposed. A
            // bufferSize of -1 selects the default size.
            using (var streamReader = new StreamReader(stream, _DefaultEncoding, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
            {
                long count = 0;
                while (streamReader.ReadLine() is not null)
                {
                    count += 1;
                }

                // The reader has read ahead through its buffer, so the stream must be rewound for
                // the main reader to start at the first byte.
                stream.Seek(0L, SeekOrigin.Begin);
                return count;
            }
        }

        private void DetectCultureFromFileContent(Stream stream)
        {
            // Detection needs a file path, so stream-based instances log an error and keep their
            // preset separators.
            if (string.IsNullOrWhiteSpace(_FilePath))
            {
                _Logger.Error("Filename not set!");
                return;
            }

            if (TryDetectColumnSeparator(stream, _DefaultEncoding, out Separator separator))
            {
                Separator = separator;
            }
            else
            {
                _Logger.Warn("Failed to detect used CSV column separator. Setting it to semicolon");
                Separator = Separator.Semicolon;
            }

            // The column-separator pass consumed part of the stream, so decimal detection has to
            // restart from the top.
            stream.Seek(0, SeekOrigin.Begin);

            // Only semicolon files are tested for the decimal character, because in comma files
            // the comma is already taken as the column separator.
            if (Separator == Separator.Semicolon)
            {
                if (TryDetectDecimalSeparator(stream, _DefaultEncoding, out DecimalSeparator decimalSeparator))
                {
                    DecimalSeparator = decimalSeparator;
                }
                else
                {
                    _Logger.Warn("Failed to detect used CSV decimal separator character. Setting it to decimal point.");
                    DecimalSeparator = DecimalSeparator.Point;
                }
            }
            else
            {
                DecimalSeparator = DecimalSeparator.Point;
            }

            stream.Seek(0, SeekOrigin.Begin);
        }

        private static bool TryDetectColumnSeparator(Stream stream, Encoding encoding, out Separator separator)
        {
            if (TryDetectDominatingCharacter(stream, encoding, REQUIRED_CONFIRMATIONS_FOR_FORMAT_DETECTION, ';', ',', out char detectedChar))
            {
                separator = detectedChar == ';' ? Separator.Semicolon : Separator.Comma;
                return true;
            }

            separator = default;
            return false;
        }

        private static bool TryDetectDecimalSeparator(Stream stream, Encoding encoding, out DecimalSeparator separator)
        {
            // Counts every '.' and ',' on the line, including those in text fields, not just those
            // inside numbers.
            if (TryDetectDominatingCharacter(stream, encoding, REQUIRED_CONFIRMATIONS_FOR_FORMAT_DETECTION, '.', ',', out char detectedChar))
            {
                separator = detectedChar == '.' ? DecimalSeparator.Point : DecimalSeparator.Comma;
                return true;
            }

            separator = default;
            return false;
        }

        /// <summary>
        /// Count how many times character <paramref name="c1"/> occurs in a line, than compare it to another character (<paramref name="c2"/>).
        /// Reading stops as soon as <paramref name="requiredConfirmations"/> has been reached; the character with more confirmed lines wins.
        /// </summary>
        private static bool TryDetectDominatingCharacter(Stream stream, Encoding encoding, int requiredConfirmations, char c1, char c2, out char result)
        {
            bool detected = false;
            int confirmedLinesForC1 = 0;
            int confirmedLinesForC2 = 0;
            using var streamReader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            string? line;
            // Reading ends when the required total of confirmations is reached or at end of
            // stream, whichever comes first.
            while (!detected && (line = streamReader.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                int count1 = 0;
                int count2 = 0;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (c == c1)
                    {
                        count1++;
                    }
                    else if (c == c2)
                    {
                        count2++;
                    }
                }

                // Lines containing neither character cast no vote.
                if (count1 == 0 && count2 == 0)
                {
                    continue;
                }

                // A line votes for the character it contains more of. A tie casts no vote.
                if (count1 > count2)
                {
                    // A vote counts only if its character is leading or level. A vote for the
                    // trailing character resets both counters, so one counter is always zero and
                    // the winner needs an unbroken run. For example, votes c1, c1, c2 end at 0 and
                    // 0, and a further c2 vote makes c2 1.
                    if (confirmedLinesForC1 >= confirmedLinesForC2)
                    {
                        confirmedLinesForC1 += 1;
                    }
                    else
                    {
                        confirmedLinesForC1 = 0;
                        confirmedLinesForC2 = 0;
                    }
                }
                else if (count1 < count2)
                {
                    if (confirmedLinesForC2 >= confirmedLinesForC1)
                    {
                        confirmedLinesForC2 += 1;
                    }
                    else
                    {
                        confirmedLinesForC1 = 0;
                        confirmedLinesForC2 = 0;
                    }
                }

                // Because one counter is always zero, this sum is the leader's run length, so
                // detection needs 20 agreeing votes in a row.
                if (confirmedLinesForC2 + confirmedLinesForC1 >= requiredConfirmations)
                {
                    detected = true;
                }
            }

            // At end of stream a shorter run still decides. If no vote survived, the result is
            // false and the output character is '\0'.
            if (confirmedLinesForC1 > confirmedLinesForC2)
            {
                result = c1;
                detected = true;
            }
            else if (confirmedLinesForC2 > confirmedLinesForC1)
            {
                result = c2;
                detected = true;
            }
            else
            {
                result = '\0';
                detected = false;
            }

            return detected;
        }


        private void OnStreamReaderReadLine(string line)
        {
            // Passes the line and the reader to the hook that derived classes override.
            OnStreamReadLine(line, _StreamReader!);
        }

        private IReadOnlyList<string>? SplitEntry(string? line)
        {
            if (line is null)
            {
                return null;
            }

            // Leading and trailing NUL characters are stripped before the blank check, so a line
            // made only of NULs counts as blank.
            line = line.TrimStart('\0').TrimEnd('\0');
            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line gives an empty list instead of null, so callers can tell a blank
                // line from end of stream.
                return Array.Empty<string>();
            }

            if (!_CanContainQuotedValues)
            {
                // Plain split with no quote handling. "a;b;" gives three fields, the last one
                // empty.
                return line.Split(_SeparatorChar);
            }

            return SplitLineWithQuotedValues(line, _SeparatorChar);
        }

        /// <summary>
        /// Example with ';': the input "x;y";z opens quoting at the first quote, appends the inner
        /// ';', closes at the next quote and splits on the last ';', giving x;y and z. The input
        /// "a""b" gives a"b, because a quote straight after a closing quote is appended and reopens
        /// quoting.
        /// </summary>
        private static IReadOnlyList<string> SplitLineWithQuotedValues(string line, char separatorChar)
        {
            var values = new List<string>();

            StringBuilder word = new StringBuilder();
            bool insideQuotes = false;
            bool closedQuote = false;

            foreach (char currentChar in line.ToCharArray())
            {
                bool isQuote = currentChar == '"';
                bool afterClosingQuote = closedQuote;
                closedQuote = false;
                // A quote opens quoting only at the very start of a field. A quote found mid-field
                // is kept as text. Enclosing quotes are dropped from the value. A doubled quote
                // inside quotes stands for one quote character.
                if (isQuote && afterClosingQuote)
                {
                    word.Append(currentChar);
                    insideQuotes = true;
                }
                else if (isQuote && !insideQuotes && word.Length == 0)
                {
                    insideQuotes = true;
                }
                else if (isQuote && insideQuotes)
                {
                    insideQuotes = false;
                    closedQuote = true;
                }
                else if (!insideQuotes && currentChar == separatorChar)
                {
                    values.Add(word.ToString());
                    word.Clear();
                }
                else
                {
                    word.Append(currentChar);
                }
            }

            // A trailing empty field is dropped, so "a;" gives only a, unlike the plain split.
            if (word.Length > 0)
            {
                values.Add(word.ToString());
            }

            return values;
        }

        /// <summary>
        /// Empty by default. Derived classes receive each line that the read-ahead reader reports
        /// through its OnReadLine event.
        /// </summary>
        protected virtual void OnStreamReadLine(string line, ReadAheadStreamReader streamReader)
        {
        }
    }
}
