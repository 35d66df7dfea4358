/*
 * File-system helpers for finding a free numbered file name, hashing files, hex formatting, and
 * converting and checking paths. NextAvailableFilename turns a taken path into a "-{0}" pattern,
 * lets GetNextFilename search the disk for the first free index, then replaces characters that are
 * invalid in the name or directory. The validity checks inspect only the string and the logical
 * drives, never whether the target exists.
 */
namespace Common.Util {
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;



    public static class FileUtils {
        private const string NUMBER_PATTERN = "-{0}";



        public static string NextAvailableFilename(string path) {
            // Null, empty or blank paths are returned unchanged
            if (String.IsNullOrWhiteSpace(path)) {
                return path;
            }

            string nextAvailableFilename;
            if (!File.Exists(path))
                nextAvailableFilename = path;
            // If path has extension then insert the number pattern just before the extension and return next filename
            else if (Path.HasExtension(path))
                nextAvailableFilename = GetNextFilename(path.Insert(path.LastIndexOf(Path.GetExtension(path) , StringComparison.InvariantCultureIgnoreCase) , NUMBER_PATTERN));
            // Otherwise just append the pattern to the path and return next filename
            else
                nextAvailableFilename = GetNextFilename(path + NUMBER_PATTERN);

            string actualPath = Path.GetDirectoryName(nextAvailableFilename) ?? String.Empty;
            var fileName = Path.GetFileNameWithoutExtension(nextAvailableFilename);
            var extension = Path.GetExtension(nextAvailableFilename);

            foreach (var invalidFileChar in Path.GetInvalidFileNameChars()) {
                fileName = fileName.Replace(invalidFileChar, '_');
            }

            foreach (var invalidPathChar in Path.GetInvalidPathChars()) {
                actualPath = actualPath.Replace(invalidPathChar, '_');
            }

            var isFullyQualified = Path.IsPathFullyQualified(actualPath);
            var actualPathArray = actualPath.ToCharArray();

            // Only the first colon of a fully qualified path survives, as the drive separator.
            // Later colons, and all colons in a relative path, become underscores, so "C:\a:b"
            // gives "C:\a_b".
            for (int i = 0; i < actualPathArray.Length; i++) {
                if (actualPathArray[i] == ':') {
                    if (isFullyQualified) {
                        isFullyQualified = false;
                    }
                    else {
                        actualPathArray[i] = '_';
                    }
                }
            }

            actualPath = new string(actualPathArray);

            return Path.Combine(actualPath , fileName + extension);
        }



        // Based on https://stackoverflow.com/a/15264807/181087
        private static string GetNextFilename(string pattern) {
            // Formatting with index 1 proves the pattern has a placeholder. An unchanged string
            // means it has none.
            var next = String.Format(CultureInfo.InvariantCulture , pattern , 1);
            if (next == pattern)
                throw new ArgumentException("The pattern must include an index place-holder" , nameof(pattern));

            if (!File.Exists(next))
                return next;

            // max doubles while that index is taken, then a binary search runs between the last
            // taken index (min) and the first free one (max). With -1 to -5 taken, 2 and 4 exist
            // and 8 is free; pivot 6 is free and pivot 5 is taken, so -6 is returned. The search
            // assumes the taken indexes run unbroken from 1.
            int min = 1, max = 2;

            while (File.Exists(String.Format(CultureInfo.InvariantCulture , pattern , max))) {
                min = max;
                max *= 2;
            }

            while (max != min + 1) {
                var pivot = (max + min) / 2;
                if (File.Exists(String.Format(CultureInfo.InvariantCulture , pattern , pivot)))
                    min = pivot;
                else
                    max = pivot;
            }

            return String.Format(CultureInfo.InvariantCulture , pattern , max);
        }



        /// <summary>
        /// Returns the 64-byte SHA-512 digest of the file's contents, or null when the file does
        /// not exist.
        /// </summary>
        public static byte[]? GetFileHash(string file) {
            if (!File.Exists(file))
                return null;

            using var fileStream = File.OpenRead(file);
            using var hasher = SHA512.Create();
            return hasher.ComputeHash(fileStream);
        }



        public static string BytesToHexString(byte[] bytes) {
            if (bytes == null)
                return "";

            string sBytes = "";

            // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff". Null gives
            // an empty string.
            foreach (byte cByte in bytes) {
                sBytes += cByte.ToString("x2" , CultureInfo.InvariantCulture);
            }
            return sBytes;
        }



        /// <summary>
        /// Both paths are made absolute and compared as URIs, so the result has forward slashes and
        /// URI escaping. The reference counts as a directory only with a trailing separator: from
        /// "C:\a\", "C:\a\b\c.txt" gives "b/c.txt", but from "C:\a" it gives "a/b/c.txt".
        /// </summary>
        public static string MakeRelative(string filePath, string referencePath) {
            string fullFilePath = Path.GetFullPath(filePath);
            string fullReferencePath = Path.GetFullPath(referencePath);

            var file = new Uri(fullFilePath);
            var reference = new Uri(fullReferencePath);
            return reference.MakeRelativeUri(file).ToString();
        }



        public static string GetFullyQualifiedPath(string file, string basePath) {
            // A relative file resolves against basePath if that is a directory, otherwise against
            // its parent directory. File.GetAttributes throws when basePath doesn't exist.
            if (!Path.IsPathFullyQualified(file)) {
                var attr = File.GetAttributes(basePath);
                return Path.GetFullPath(file , attr.HasFlag(FileAttributes.Directory) ? basePath : Path.GetDirectoryName(basePath));
            }

            return file;
        }



        public static string? GetAbsolutePathOnly(string pathAndFileName) {
            // Returns the absolute directory with a trailing separator, so "C:\x\y.txt" gives
            // "C:\x\". It returns null when GetDirectoryName returns null, as for a root.
            string? directoryName = Path.GetDirectoryName(pathAndFileName);
            if (directoryName != null) {
                return Path.GetFullPath(directoryName) + Path.DirectorySeparatorChar;
            }
            else {
                return null;
            }
        }



        /// <summary>
        /// Rejects empty text, invalid characters, any extension (so "C:\data.v2" fails) and
        /// unrooted paths. The root must also be one of the logical drives, such as "C:\".
        /// </summary>
        public static bool IsValidDirectory(string? path) {
            bool rc = false;

            if ( String.IsNullOrWhiteSpace(path) ) {
                return rc;
            }

            try {
                var invalidCharacters = Path.GetInvalidPathChars();
                if ( path.IndexOfAny(invalidCharacters) != -1 ) {
                    return rc;
                }

                if ( Path.HasExtension(path)) {
                    return rc;
                }

                if ( !Path.IsPathRooted(path) ) {
                    return rc;
                }

                var fullPath = Path.GetFullPath(path);

                // An ArgumentNullException is thrown if path is null. 
                // An ArgumentException is thrown if path contains one or more of the invalid characters defined in GetInvalidPathChars. 
                // Possible exceptions thrown: 
                //      System.IO.IOException,  
                //      System.Security.SecurityException,  
                //      System.ArgumentException,  
                //      System.ArgumentNullException 
                // All file paths, both absolute and relative, are subject to these checks. 
                // If the current path is empty, this method returns false. If the current path contains invalid characters, returns false, but doesn't throw an exception.

                var root = Path.GetPathRoot(path);
                if ( !Environment.GetLogicalDrives().Contains(root) ) {
                    return rc;
                }
            }
            catch ( Exception ) {
                return rc;
            }

            return true;
        }

        /// <summary>
        /// Runs the same checks as IsValidDirectory, except that the path must end in a file name
        /// with an extension and no invalid file-name characters.
        /// </summary>
        public static bool IsValidFilePath(string? path) {
            bool rc = false;

            if ( String.IsNullOrWhiteSpace(path) ) {
                return rc;
            }

            try {
                var invalidCharacters = Path.GetInvalidPathChars();
                if ( path.IndexOfAny(invalidCharacters) != -1 ) {
                    return rc;
                }

                var fileName = Path.GetFileName(path);
                if ( String.IsNullOrEmpty(fileName) ) {
                    return rc;
                }

                if ( !Path.HasExtension(path)) {
                    return rc;
                }

                var invalidFileNameCharacters = Path.GetInvalidFileNameChars();
                if ( fileName.IndexOfAny(invalidFileNameCharacters) != -1 ) {
                    return rc;
                }

                if ( !Path.IsPathRooted(path) ) {
                    return rc;
                }

                var fullPath = Path.GetFullPath(path);
                var root = Path.GetPathRoot(path);
                if ( !Environment.GetLogicalDrives().Contains(root) ) {
                    return rc;
                }
            }
            catch ( Exception ) {
                return rc;
            }

            return true;
        }
    }
}
