/*
 * Declares the CSV writing and reading contracts and the separators they use. The exporter writes
 * rows or raw text and flushes. The importer reads or peeks entries and lines and reports the
 * file's separators and line count.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Visualization.App.Model.Common.ImportExport.Csv
{
    /// <summary>
    /// The column separator; the value is the separating character.
    /// </summary>
    internal enum Separator
    {
        /// <summary>
        /// Casting a member to char gives the character itself; for example,
        /// (char)Separator.Semicolon is ';'.
        /// </summary>
        Semicolon = ';',
        Comma = ','
    }

    internal enum DecimalSeparator
    {
        Point = '.',
        Comma = ','
    }

    internal interface ICsvFileExporter
    {
        string FileName { get; }

        string FilePath { get; }

        void Write(IReadOnlyCollection<string> entry);

        void Write(params string[] entry);

        void Write(IReadOnlyCollection<IReadOnlyCollection<string>> entries);

        void WriteEmptyLine();

        void WritePlainString(in string content);

        void WritePlainString(in StringBuilder buffer);

        void Flush();
    }

    /// <summary>
    /// Disposable, so the caller releases the importer after reading.
    /// </summary>
    internal interface ICsvFileImporter : IDisposable
    {
        string FileName { get; }

        string FilePath { get; }

        long TotalLines { get; }

        Separator Separator { get; }

        DecimalSeparator DecimalSeparator { get; }

        IReadOnlyList<string> NextEntry();

        IReadOnlyList<string> PeekNextEntry();

        string NextLine();

        string PeekNextLine();
    }
}
