/*
 * CSV importer that hashes every line it reads until the checksum header appears, then collects
 * the block up to its footer and compares it with the encrypted hash of the preceding lines.
 * ChecksumState is set to Valid or Invalid only when a header line is met; otherwise it keeps its
 * default value. After the block, the reader's Disable is called.
 */
using System.Text;
using Common.Licensing;
using Common.Streams;
using Visualization.App.Model.Common.ImportExport.Csv;

namespace Visualization.App.Model.Common.ImportExport.Checksum
{
    class ChecksummingCsvImporter : CsvFileImporter
    {
        public ChecksumState ChecksumState { get; private set; }
        private readonly string _ChecksumHeaderString;
        private readonly Checksum _Checksum;

        /// <summary>
        /// Once this is set, later lines are no longer hashed.
        /// </summary>
        bool _IsChecksumReached;
        bool _IsDisposed;


        public ChecksummingCsvImporter(string filePath, Encoding defaultEncoding) : base(filePath,
            defaultEncoding)
        {
            this._Checksum = new Checksum();
            this._ChecksumHeaderString = CertificateHandling.GetHeaderString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
        }

        public ChecksummingCsvImporter(string filePath, Separator separator = Separator.Semicolon) : base(filePath,
            separator)
        {
            this._Checksum = new Checksum();
            this._ChecksumHeaderString = CertificateHandling.GetHeaderString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
        }

        public ChecksummingCsvImporter(System.IO.Stream stream, Separator separator = Separator.Semicolon) : base(stream,
            separator)
        {
            this._Checksum = new Checksum();
            this._ChecksumHeaderString = CertificateHandling.GetHeaderString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
        }

        /// <summary>
        /// The header line is neither hashed nor stored. The exporter's blank line before it does
        /// reach AddToHash, which ignores blanks, so both sides hash the same content.
        /// </summary>
        protected override void OnStreamReadLine(string line, ReadAheadStreamReader reader)
        {
            if(line == _ChecksumHeaderString)
            {
                _IsChecksumReached = true;
                try
                {
                    StringBuilder strb = new StringBuilder();
                    bool footerFound = false;
                    string entry;
                    string footer = CertificateHandling.GetFooterString(ChecksummingDefinitions.CHECKSUM_REGION_NAME);
                    // Reading continues until the footer or end of input, so a missing footer
                    // still verifies whatever lines followed the header.
                    do
                    {
                        entry = reader.ReadLine(true);
                        if (entry == footer)
                        {
                            footerFound = true;
                        } else if(entry != null) {
                            // Newlines go only between lines, so a one-line block equals the
                            // single string the exporter wrote.
                            if(strb.Length != 0)
                            {
                                strb.AppendLine();
                            }
                            strb.Append(entry);
                        }
                    } while(!footerFound && entry != null);
                    var foundHash = strb.ToString();
                    ChecksumState = VerifyChecksum(foundHash) ? ChecksumState.Valid : ChecksumState.Invalid;
                }
                catch(System.Exception ex)
                {
                    // Any error while reading or verifying is logged and treated as Invalid
                    // instead of propagating.
                    Logging.Logger.Default().Error("Failed to verify CSV import checksum.", ex);
                    ChecksumState = ChecksumState.Invalid;
                }
                reader.Disable();
            } else if (!_IsChecksumReached)
            {
                _Checksum.AddToHash(line);
            }
        }


        bool VerifyChecksum(in string foundChecksum)
        {
            var calculatedChecksum = Checksum.ProtectHash(_Checksum.GetHashAndReset());
            // Uses exact ordinal string equality; an empty computed value never counts as a match.
            return !string.IsNullOrEmpty(calculatedChecksum) && calculatedChecksum == foundChecksum;
        }

        protected override void Dispose(bool disposing)
        {
            if (!_IsDisposed)
            {
                _IsDisposed = true;
                _Checksum.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
