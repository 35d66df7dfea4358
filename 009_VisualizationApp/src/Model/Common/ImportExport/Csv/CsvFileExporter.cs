/*
 * Writes delimited text lines to a file it creates or to a caller-supplied stream, one line per
 * call. Every write path (rows, empty lines and plain strings) ends in WriteToStream, which
 * appends a line terminator through a single StreamWriter. That writer is the state the methods
 * share. Dispose flushes and closes it and then the file stream. Both fields are then null, so any
 * later write or Flush fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Logging;

#nullable enable
namespace Visualization.App.Model.Common.ImportExport.Csv
{
    internal class CsvFileExporter : ICsvFileExporter, IDisposable
    {
        #region MEMBERS

        private readonly string _FilePath;

        private readonly char _Separator;

        private FileStream? _FileStream;

        private StreamWriter? _StreamWriter;

        private bool _IsDisposed;

        #endregion

        #region CONSTRUCTOR

        public CsvFileExporter(string filePath, Encoding encoding, Separator separator = Separator.Semicolon, bool overrideExisting = true)
        {
            _FilePath = filePath;
            // Only Comma maps to ','; every other Separator value, including Semicolon, yields
            // ';'.
            _Separator = separator == Separator.Comma ? ',' : ';';

            string? dirName = Path.GetDirectoryName(Path.GetFullPath(filePath));
            // Create truncates an existing file, while CreateNew makes the FileStream constructor
            // throw IOException if the file already exists.
            var fileMode = overrideExisting ? FileMode.Create : FileMode.CreateNew;

            bool createdDirSuccessfully = DirectoryUtil.TryCreateDirectoryWithPermissions(dirName, out _);
            // FileShare.None keeps other handles from opening the file until this exporter is
            // disposed.
            _FileStream = new FileStream(_FilePath, fileMode, FileAccess.Write, FileShare.None);
            _StreamWriter = new StreamWriter(_FileStream, encoding);
        }

        public CsvFileExporter(string filePath, Separator separator = Separator.Semicolon, bool overrideExisting = true)
            : this(filePath, Encoding.UTF8, separator, overrideExisting)
        { }

        /// <summary>
        /// No FileStream is held here, so disposing the StreamWriter also closes the caller's
        /// stream, and no file path is kept for FileName or FilePath.
        /// </summary>
        public CsvFileExporter(Stream stream, Separator separator = Separator.Semicolon)
        {
            _FilePath = string.Empty;
            _Separator = separator == Separator.Comma ? ',' : ';';

            _StreamWriter = new StreamWriter(stream, Encoding.UTF8);
        }

        #endregion

        #region PROPERTIES

        public string FileName => Path.GetFileName(_FilePath);

        public string FilePath => global::Common.Util.FileUtils.GetAbsolutePathOnly(_FilePath);

        #endregion

        #region PUBLIC METHODS

        public void Write(IReadOnlyCollection<string> entry) => Write((IEnumerable<string>)entry);

        public void Write(string[] entry) => Write((IEnumerable<string>)entry);

        public void Write(IReadOnlyCollection<IReadOnlyCollection<string>> entries)
        {
            // Each inner collection becomes one line, in the outer collection's order.
            for (int i = 0; i < entries.Count; i++) { Write(entries.ElementAt(i)); }
        }

        public void WriteEmptyLine() => WriteToStream(string.Empty);

        public void WritePlainString(in string content) => WriteToStream(content);

        public void WritePlainString(in StringBuilder buffer)
            => WriteToStream(buffer.ToString());

        public void Flush()
        {
            _StreamWriter!.Flush();
        }

        #endregion

        #region PRIVATE METHODS
        
        /// <summary>
        /// Parts are written as given, with no quoting or escaping, so callers must pass parts that
        /// contain neither the separator nor line breaks. Example: ["a","b","c"] with ';' builds
        /// "a;b;c;", and removing the trailing separator gives "a;b;c". An empty entry yields an
        /// empty line.
        /// </summary>
        private void Write(IEnumerable<string> entry)
        {
            var stringBuffer = new StringBuilder();
            foreach (var part in entry)
            {
                stringBuffer.Append(part);
                stringBuffer.Append(_Separator);
            }

            // clear last separator
            if (stringBuffer.Length > 0) { stringBuffer.Remove(stringBuffer.Length - 1, 1); }
            WriteToStream(stringBuffer.ToString());
        }

        /// <summary>
        /// This is the single point where text reaches the writer, so an override can redirect or
        /// alter each line for every public write method.
        /// </summary>
        protected virtual void WriteToStream(in string line) => _StreamWriter!.WriteLine(line);

        #endregion

        #region DISPOSE

        /// <summary>
        /// _IsDisposed turns repeated calls into no-ops, and the fields are cleared even when
        /// disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_IsDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        _StreamWriter?.Flush();
                        _StreamWriter?.Close();
                        _StreamWriter?.Dispose();
                    }
                    finally
                    {
                        // Closed even when flushing fails (e.g. a full disk), so the locked file is released.
                        _FileStream?.Close();
                        _FileStream?.Dispose();
                    }
                }

                _StreamWriter = null;
                _FileStream = null;

                _IsDisposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region INTERFACE IMPLEMENTATIONS

        void ICsvFileExporter.WritePlainString(in string content) => WritePlainString(content);

        void ICsvFileExporter.WritePlainString(in StringBuilder buffer) => WritePlainString(buffer);
        
        #endregion
    }
}
