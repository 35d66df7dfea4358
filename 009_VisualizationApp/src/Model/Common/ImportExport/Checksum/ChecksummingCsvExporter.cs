/*
 * CSV exporter that hashes each line it writes and, when disposed, appends an encrypted checksum
 * block framed by header and footer lines. The WriteToStream override is the only path into the
 * hash, so everything written through it before the block is covered and the block itself is not.
 * ChecksummingMode is read when WriteHashSection runs, and Dispose triggers that if no earlier
 * call did.
 */
using System.IO;
using System.Text;
using Common.Licensing;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Common.ImportExport.Checksum
{
    class ChecksummingCsvExporter : CsvFileExporter
    {
        /// <summary>
        /// AppendInvalid mixes an extra string into the hash so the stored checksum does not match
        /// the content; None writes no block at all.
        /// </summary>
        public ChecksumMode ChecksummingMode { get; set; } = ChecksumMode.Append;
        private readonly Checksum _Checksum;

        bool _IsDisposed;
        bool _IsHashAdded;


        public ChecksummingCsvExporter(string filePath,
            Encoding encoding,
            Separator separator = Separator.Semicolon,
            bool overrideExisting = true) : base(filePath, encoding, separator, overrideExisting)
        {
            this._Checksum = new Checksum();
        }

        public ChecksummingCsvExporter(string filePath, Separator separator = Separator.Semicolon, bool overrideExisting = true) : base(
            filePath, separator, overrideExisting)
        {
            this._Checksum = new Checksum();
        }


        public ChecksummingCsvExporter(Stream stream, Separator separator = Separator.Semicolon) : base(stream,
            separator)
        {
            this._Checksum = new Checksum();
        }
        
        internal void WriteHashSection() {
            if (_IsHashAdded)
            {
                return;
            }

            if (ChecksummingMode == ChecksumMode.None)
            {
                return;
            }

            if(ChecksummingMode == ChecksumMode.AppendInvalid)
            {
                string modifiedString = "InvalidChecksumMode";
                _Checksum.AddToHash(modifiedString);
            }

            // The flag is set before writing, so a second call, including the one from Dispose,
            // never writes another block.
            _IsHashAdded = true;
            var protectedString = Checksum.ProtectHash(_Checksum.GetHashAndReset());
            // These base writes bypass the hashing override; the leading blank line would be
            // ignored by AddToHash anyway.
            base.WriteToStream(string.Empty);
            var header = CertificateHandling.GetHeaderString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
            base.WriteToStream(header);
            base.WriteToStream(protectedString);
            var footer = CertificateHandling.GetFooterString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
            base.WriteToStream(footer);
        }

        /// <summary>
        /// The line is written first and then hashed; for example, "a; b" contributes "a;b" to the
        /// hash.
        /// </summary>
        protected override void WriteToStream(in string line)
        {
            base.WriteToStream(line);
            this._Checksum.AddToHash(line);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_IsDisposed)
                {
                    try
                    {
                        // The nested finally blocks release the hash and still run base.Dispose
                        // even if writing the block throws.
                        WriteHashSection();
                    }
                    finally
                    {
                        _IsDisposed = true;
                        _Checksum.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        public enum ChecksumMode
        {
            None, Append, AppendInvalid
        }
    }
}
