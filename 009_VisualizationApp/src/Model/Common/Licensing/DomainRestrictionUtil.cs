/*
 * Decides whether a licence whose user id ends in the internal company mail suffix may run on this
 * machine, by comparing the machine's domain, the Windows account name and the directory email
 * against fixed internal values. Every check first gathers live machine details, merges them with
 * a copy cached in an encrypted XML file under the app data directory, and rewrites that file when
 * the merge changes it. Licences for any other user skip the comparisons and pass, but the cache
 * is still refreshed first. Failures while querying, reading or writing are logged and become
 * missing values rather than exceptions.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Common.Licensing;
using Common.Util;
using Logging;
using Visualization.App.Model.Common.ImportExport.Util;

namespace Visualization.App.Model.Common.Licensing
{
    /// <summary>
    /// INTERNAL USE ONLY!
    /// </summary>
    internal class DomainRestrictionUtil
    {
        /// <summary>
        /// Single cache location shared by the load and save methods, so both always touch the same
        /// file in the application's data directory.
        /// </summary>
        private static readonly string COMPUTER_INFO_FILE_PATH = Path.Combine(Communication.Common.Caching.CacheDirectoryUtil.AppDataDir, "comp.tmp");

        /// <summary>
        /// The same key both encrypts and decrypts the cache; changing it makes an existing file
        /// undecryptable, which the loader treats as no cache, after which the next check
        /// overwrites it.
        /// </summary>
        private const string COMPUTER_INFO_KEY = "PLACEHOLDER_COMPUTER_INFO_KEY_32";

        /// <summary>
        /// Domain restriction check.
        /// </summary>
        /// <param name="licenseFile">License file to perform the check upon.</param>
        /// <returns><see langword="true"/> if all checks are valid.</returns>
        public static bool CheckDomainRestriction(LicenseFile licenseFile)
        {
            // A null licence is rejected before any machine query or cache write happens.
            if (licenseFile == null)
            {
                Logger.Default().Error("License was unexpected null.");
                return false;
            }

            ComputerInfo nowComputerInfo = GetComputerInfo();
            ComputerInfo cacheComputerInfo = LoadCachedComputerInfoFile();
            // All three restriction checks below read this merged record, not the live one, so
            // what ends up in it depends on how Merge combines the live and cached values.
            ComputerInfo updatedComputerInfo = nowComputerInfo.Merge(cacheComputerInfo);
            
            // A missing or unreadable cache loads as null, which counts as a difference here, so
            // the first check on a machine always writes the file.
            if (cacheComputerInfo != updatedComputerInfo)
            {
                Logger.Default().Debug("[CheckDomainRestriction] Updating cached computer information.");
                SaveComputerInfoToFile(updatedComputerInfo);
            }
            
            // Runs after the cache update, so the cache is refreshed for every licence; a null
            // user or id becomes an empty string, which fails the suffix test and so passes the
            // restriction. Trailing spaces are ignored and case does not matter.
            if (!(licenseFile.User?.Id ?? string.Empty).TrimEnd().EndsWith("@belsavia.com", StringComparison.OrdinalIgnoreCase))
            {
                // license not for belsavia.com
                return true;
            }

            try
            {
                // Exact, case-sensitive match after trimming; a domain that could not be
                // determined is null, becomes empty and fails.
                if (!string.Equals(updatedComputerInfo.ComputerDomainName?.Trim() ?? string.Empty, "intranet.belsavia.lc", StringComparison.Ordinal))
                {
                    Logger.Default().Error("License restriction check 1 - not identical.");
                    return false;
                }

                // Leading whitespace is ignored, but the domain prefix must match
                // case-sensitively.
                if (!(updatedComputerInfo.WindowsIdentityName ?? string.Empty).TrimStart().StartsWith("INTRANET\\", StringComparison.Ordinal))
                {
                    Logger.Default().Error("License restriction check 2 - not identical.");
                    return false;
                }
                
                string userPrincipalEmail = updatedComputerInfo.UserPrincipalEmail ?? string.Empty;
                // A blank email does not fail this check; only a non-blank address with a
                // different suffix does.
                if (!string.IsNullOrWhiteSpace(userPrincipalEmail) &&
                    !userPrincipalEmail.TrimEnd().EndsWith("@belsavia.com", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Default().Error("License restriction check 3 - not identical.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Default().Fatal("Failed to perform license domain check.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each value is only set when its query succeeds, so failed lookups leave that property at
        /// whatever ComputerInfo starts with.
        /// </summary>
        private static ComputerInfo GetComputerInfo()
        {
            var computerInfo = new ComputerInfo();
            
            if (TryGetComputerDomain(out string domain))
            {
                computerInfo.ComputerDomainName = domain;
            }

            if (TryGetWindowsIdentity(out string windowsIdentity))
            {
                computerInfo.WindowsIdentityName = windowsIdentity;
            }

            if (TryGetUserPrincipalEmail(out string userPrincipal))
            {
                computerInfo.UserPrincipalEmail = userPrincipal;
            }

            return computerInfo;
        }

        /// <summary>
        /// Returns null for a missing file and for any read, decryption or XML failure alike, so
        /// callers cannot tell those cases apart.
        /// </summary>
        private static ComputerInfo LoadCachedComputerInfoFile()
        {
            try
            {
                if (!File.Exists(COMPUTER_INFO_FILE_PATH))
                {
                    return null;
                }
                
                // FileShare.ReadWrite lets the read proceed while another handle has the file open
                // for writing.
                using (var fs = new FileStream(COMPUTER_INFO_FILE_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8, false))
                {
                    string fileContent = sr.ReadToEnd();
                    string decryptedFileContent = AesOperation.DecryptString(key: COMPUTER_INFO_KEY, cipherText: fileContent);

                    XDocument xmlDoc = XDocument.Parse(decryptedFileContent);
                    
                    return xmlDoc.FromXDocument<ComputerInfo>();
                }
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[LoadCachedComputerInfoFile] An error occurred.", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Serializes with XmlSerializer, encrypts with the shared key and replaces the whole file;
        /// any error is only logged, so the domain check continues with the in-memory record.
        /// </summary>
        private static void SaveComputerInfoToFile(ComputerInfo computerInfo)
        {
            if (computerInfo == null)
            {
                return;
            }

            try
            {
                using (var sw = new Utf8StringWriter())
                {
                    var serializer = new XmlSerializer(typeof(ComputerInfo));
                    
                    serializer.Serialize(sw, computerInfo);
                    sw.Flush();

                    string serializedString = sw.ToString();
                    string encryptedFileContent = AesOperation.EncryptString(key: COMPUTER_INFO_KEY, plainText: serializedString);
                    File.WriteAllText(COMPUTER_INFO_FILE_PATH, encryptedFileContent, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[SaveComputerInfoToFile] An error occurred.", ex);
            }
        }
        
        /// <summary>
        /// The first query returns true with whatever DomainName yields, including an empty string,
        /// so the directory-based fallback only runs when the property read throws.
        /// </summary>
        private static bool TryGetComputerDomain(out string domainName)
        {
            // 'Domain.GetComputerDomain' is slow, so we use a different approach.

            try
            {
                IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                domainName = ipGlobalProperties.DomainName;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[TryGetComputerDomain] Failed to get computer domain. Trying fallback method.", ex);
                domainName = null;
            }

            try
            {
                // A machine not joined to a domain raises ActiveDirectoryObjectNotFoundException
                // here, which is logged as a warning rather than an error.
                Domain compDomain = Domain.GetComputerDomain();
                domainName = compDomain.Name;
                return true;
            }
            catch (ActiveDirectoryObjectNotFoundException ex)
            {
                Logger.Default().Warn($"[TryGetComputerDomain] Failed to get computer domain: {ex.Message}");
                domainName = null;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[TryGetComputerDomain] Failed to get computer domain.", ex);
                domainName = null;
                return false;
            }
        }
        
        private static bool TryGetWindowsIdentity(out string windowsIdentity)
        {
            try
            {
                WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
                windowsIdentity = currentIdentity.Name;

                return true;
            }
            catch (SecurityException ex)
            {
                Logger.Default().Warn($"[TryGetWindowsIdentity] Failed to get windows identity: {ex.Message}");
                windowsIdentity = null;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[TryGetWindowsIdentity] Failed to get windows identity.", ex);
                windowsIdentity = null;
                return false;
            }
        }

        private static bool TryGetUserPrincipalEmail(out string userPrincipal)
        {
            try
            {
                // query current user principal
                UserPrincipal currentPrincipal = UserPrincipal.Current;
                // A user without an email still counts as success with an empty string, which
                // later passes check 3 as blank.
                string currentPrincipalEmail = currentPrincipal.EmailAddress ?? string.Empty;

                // use email as user principal
                userPrincipal = currentPrincipalEmail;
                return true;
            }
            catch (PrincipalServerDownException ex)
            {
                // An unreachable directory server is expected off the internal network, hence only
                // a warning.
                Logger.Default().Warn($"[TryGetUserPrincipalEmail] Failed to get user principal: {ex.Message}");
                userPrincipal = null;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Default().Error("[TryGetUserPrincipalEmail] Failed to get user principal.", ex);
                userPrincipal = null;
                return false;
            }
        }
    }
}
