/*
 * Collects options for an embedded database connection and renders them as a semicolon-separated
 * connection string in ToString. Setting IsTemporary to true replaces FileName with a new unique
 * temporary path. So in an object initializer, a FileName set after IsTemporary wins and one set
 * before it is lost.
 */
namespace Common.Util {
    using System.Text;
    using System;
    using System.IO;
    using Logging;

    public sealed class LiteDbConnectionString {
        private bool _IsTemporary;

        public LiteDbConnectionString() { }
        public LiteDbConnectionString(string fileName, bool isReadOnly = true , bool isShared = false)
        {
            FileName = fileName;
            IsReadOnly = isReadOnly;
            IsShared = isShared;
        }
        public bool IsReadOnly {get; set;}
        public bool IsMemory {get; set;}
        public bool IsTemporary {
            get {
                return _IsTemporary;
            }
            set {
                _IsTemporary = value;
                // Each set to true makes a new file name. Setting false leaves FileName as it is.
                if (_IsTemporary) {
                    FileName = GetTemporaryFilePath();
                }
            }
        }
        public bool IsShared {get; set;}
        public string? FileName {get; set;}
        public string? Password {get; set;}
        public long InitialSizeKb {get; set;}
        public bool DoUpgrade {get; set;}

        public static string GetTemporaryFilePath() {
            var directory = DirectoryUtil.GetTemporaryFileDirectory();
            if (!Directory.Exists(directory)) {
                bool isProtected = false;
                // If the permission-aware creation reports failure and the directory still doesn't
                // exist, a plain CreateDirectory is tried. Its exceptions propagate.
                if (!DirectoryUtil.TryCreateDirectoryWithPermissions(directory , out isProtected) && !Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }
            }
            // A new GUID per call keeps temporary files from colliding.
            return Path.Combine(directory , $"{Guid.NewGuid()}.temp");
        }

        override public string ToString() {
            var sb = new StringBuilder();
            sb.Append("filename=");
            // Memory mode wins over FileName, and with neither set ToString throws. For example,
            // new LiteDbConnectionString("a.db") renders filename="a.db"; connection=direct;
            // readonly=true; upgrade=false; collation=en-US/None.
            if (IsMemory) {
                sb.Append(":memory:; ");
            }
            else if (!String.IsNullOrWhiteSpace(FileName)) {
                sb.Append("\"").Append(FileName).Append("\"; ");
            }
            else {
                throw new InvalidOperationException("Cannot create a file database without a file name.");
            }

            sb.Append("connection=").Append(IsShared ?  "shared" : "direct").Append("; ");

            if (!String.IsNullOrWhiteSpace(Password)) {
                sb.Append("password=").Append(Password).Append("; ");
            }

            if (InitialSizeKb > 0) {
                sb.Append("initial size=").Append(InitialSizeKb).Append(" KB; ");
            }

            sb.Append("readonly=").Append(IsReadOnly ?  "true" : "false").Append("; ");

            sb.Append("upgrade=").Append(DoUpgrade ?  "true" : "false").Append("; ");

            sb.Append("collation=en-US/None");

            return sb.ToString();
        }

    }
}
