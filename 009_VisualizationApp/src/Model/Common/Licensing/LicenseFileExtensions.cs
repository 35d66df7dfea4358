/*
 * Turns a licence into a check result and a feature list. CheckLicense tests, in a fixed order,
 * whether the licence loaded, was reported valid, is within its dates, grants this application,
 * passes the internal domain restriction and allows this app version, returning the first failing
 * result. The version limit is a possibly partial maximum version whose missing parts are treated
 * as unlimited and compared with the entry assembly's version. GetLicensedFeatures maps the
 * licence's feature switches to LicensedFeatures values, falls back to a fixed demo set when demo
 * mode has no licence, and yields nothing for a licence not allowed for this version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security;
using Common.Licensing;

namespace Visualization.App.Model.Common.Licensing
{
    /// <summary>
    /// Extensions for <see cref="LicenseFile"/>.
    /// </summary>
    internal static class LicenseFileExtensions
    {
        /// <summary>
        /// A fresh list is built on every call, so callers may modify it; the demo set leaves out
        /// system configuration reset and mail request, service access, counter reset, forced IOs
        /// and keep-logon.
        /// </summary>
        private static List<LicensedFeatures> GetDemoModeFeatures()
        {
            return new List<LicensedFeatures>
            {
                LicensedFeatures.MultiSession, 
                LicensedFeatures.Trending, 
                LicensedFeatures.TrendingFull, 
                LicensedFeatures.Scheme,
                LicensedFeatures.NotificationMail, 
                LicensedFeatures.SystemConfigurationGet, 
                LicensedFeatures.SystemConfigurationMailSend,
                LicensedFeatures.OpcUaRead, 
                LicensedFeatures.OpcUaWrite, 
                LicensedFeatures.FaultAcknowledge
            };
        }
        
        /// <summary>
        /// Checks whether the license can be used for this version of Visualization.
        /// </summary>
        private static bool CanBeUsedForThisApplicationVersion(this LicenseFile license)
        {
            if (license == null)
            {
                return false;
            }

            LicenseFileVisualization4 visu4License = license.Visualization4;
            if (visu4License == null)
            {
                return false;
            }

            // Resolves to the internal overload taking the Visualization4 section, which holds the
            // version limit.
            return CanBeUsedForThisApplicationVersion(visu4License);
        }
        
        /// <summary>
        /// Checks whether the license can be used for this version of Visualization.
        /// </summary>
        internal static bool CanBeUsedForThisApplicationVersion(this LicenseFileVisualization4 license)
        {
            if (license == null)
            {
                return false;
            }
            
            // A missing or blank MaxVersion means no version limit at all.
            string maxVersionString = license.MaxVersion?.Trim();
            if (string.IsNullOrWhiteSpace(maxVersionString))
            {
                return true;
            }

            Version maxVersion, appVersion;
            try
            {
                // A non-numeric part makes int.Parse throw, which the catch below turns into
                // false.
                maxVersion = ParseVersionString(maxVersionString);
            
                appVersion = Assembly.GetEntryAssembly()?.GetName().Version;
                if (appVersion == null)
                {
                    Logging.Logger.Default().Fatal("License restriction app version was null.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Default().Fatal("Failed to check app version restriction.", ex);
                return false;
            }
            
            return appVersion <= maxVersion;
        }
        
        /// <summary>
        /// Checks the given <see cref="LicenseFile"/>'s validity.
        /// </summary>
        /// <param name="date">Date to check if the license is valid/expired</param>
        public static LicenseResult CheckLicense(this SecureString licenseContent, DateTime date, 
            bool doCheckDomainRestriction, bool doCheckAppVersionRestriction)
        {
            // The reader's isValid output alone decides the Invalid result in the overload below.
            LicenseFile license = FileHandling.ReadLicense(licenseContent, out bool isValid);
            return CheckLicense(license, isValid, date, doCheckDomainRestriction, doCheckAppVersionRestriction);
        }

        /// <summary>
        /// Checks the given <see cref="LicenseFile"/>'s validity.
        /// </summary>
        /// <param name="isValid">Whether the license is considered valid (no changes after signing).</param>
        /// <param name="date">Date to check if the license is valid/expired</param>
        public static LicenseResult CheckLicense(this LicenseFile license, bool isValid, DateTime date, 
            bool doCheckDomainRestriction, bool doCheckAppVersionRestriction)
        {
            if (license == null)
            {
                return LicenseResult.NotLoaded;
            }

            LicenseFileValidity licenseValidity = license.Validity;
            if (licenseValidity == null || !isValid)
            {
                return LicenseResult.Invalid;
            }

            // Both bounds are inclusive: a date equal to DateOfIssue or DateOfExpiry is still
            // valid, anything before or after is Expired.
            if (date < licenseValidity.DateOfIssue || date > licenseValidity.DateOfExpiry)
            {
                return LicenseResult.Expired;
            }

            LicenseFileVisualization4 visu4License = license.Visualization4;
            if (visu4License == null || !(bool)visu4License.Visu4)
            {
                return LicenseResult.ValidNoVisuPermission;
            }

            // The domain check runs before the version check and also refreshes the cached machine
            // details whenever it is requested.
            if (doCheckDomainRestriction && !DomainRestrictionUtil.CheckDomainRestriction(license))
            {
                return LicenseResult.ValidNotAllowed;
            }

            if (doCheckAppVersionRestriction && !license.CanBeUsedForThisApplicationVersion())
            {
                return LicenseResult.ValidIncompatibleVersion;
            }

            return LicenseResult.Valid;
        }
        
        /// <summary>
        /// Gets a list of licensed features as given by the given software license.
        /// </summary>
        internal static List<LicensedFeatures> GetLicensedFeatures(this LicenseFileVisualization4 softwareLicense, 
            bool isDemoMode = false)
        {
            // A licence with demo mode set uses the licence's own switches; the demo list applies
            // only when no licence is given.
            var retVal = new List<LicensedFeatures>();
            if (!isDemoMode && softwareLicense == null)
            {
                return retVal;
            }

            if (isDemoMode && softwareLicense == null)
            {
                return GetDemoModeFeatures();
            }
            
            // An out-of-range version unlocks no features, even though the licence itself may
            // still be valid.
            if (!CanBeUsedForThisApplicationVersion(softwareLicense))
            {
                return retVal;
            }

            if ((bool)softwareLicense.MultiSession)
            {
                retVal.Add(LicensedFeatures.MultiSession);
            }

            if ((bool)softwareLicense.Trending)
            {
                retVal.Add(LicensedFeatures.Trending);
            }

            if ((bool)softwareLicense.TrendingFull)
            {
                retVal.Add(LicensedFeatures.TrendingFull);
            }

            if ((bool)softwareLicense.Scheme)
            {
                retVal.Add(LicensedFeatures.Scheme);
            }

            if ((bool)softwareLicense.NotificationMail)
            {
                retVal.Add(LicensedFeatures.NotificationMail);
            }

            if ((bool)softwareLicense.SystemConfigurationGet)
            {
                retVal.Add(LicensedFeatures.SystemConfigurationGet);
            }
            
            if ((bool)softwareLicense.SystemConfigurationReSet)
            {
                retVal.Add(LicensedFeatures.SystemConfigurationReSet);
            }

            if ((bool)softwareLicense.SystemConfigurationMailSend)
            {
                retVal.Add(LicensedFeatures.SystemConfigurationMailSend);
            }

            if ((bool)softwareLicense.SystemConfigurationMailRequestLast)
            {
                retVal.Add(LicensedFeatures.SystemConfigurationMailRequestLast);
            }

            if ((bool)softwareLicense.OpcuAsRead)
            {
                retVal.Add(LicensedFeatures.OpcUaRead);
            }

            if ((bool)softwareLicense.OpcuAsWrite)
            {
                retVal.Add(LicensedFeatures.OpcUaWrite);
            }

            if ((bool)softwareLicense.ServiceAccess)
            {
                retVal.Add(LicensedFeatures.ServiceAccess);
            }

            if ((bool)softwareLicense.FaultAcknowledge)
            {
                retVal.Add(LicensedFeatures.FaultAcknowledge);
            }

            if ((bool)softwareLicense.ReSetCounters)
            {
                retVal.Add(LicensedFeatures.ReSetCounters);
            }

            if ((bool) softwareLicense.ForceIOs)
            {
                retVal.Add(LicensedFeatures.ForceIOs);
            }

            if ((bool) softwareLicense.KeepLogon)
            {
                retVal.Add(LicensedFeatures.KeepLogon);
            }

            // Shrinks capacity to the number of unlocked features, since the list is kept by
            // callers.
            retVal.TrimExcess();
            return retVal;
        }
        
        /// <summary>
        /// Parses the string representation of a version, which may be incomplete, into a <see cref="Version"/> object.
        /// <para>Missing parts are set to <see cref="int.MaxValue"/>.</para>
        /// </summary>
        private static Version ParseVersionString(string maxVersionString)
        {
            // Parts absent from the string stay at int.MaxValue, so "3" becomes
            // 3.2147483647.2147483647 and accepts every 3.x release.
            int major = int.MaxValue, minor = int.MaxValue, build = int.MaxValue;

            string[] versionTokens = maxVersionString.Split('.');
            for (int i = 0; i < versionTokens.Length; i++)
            {
                int tokenValue = int.Parse(versionTokens[i], NumberStyles.Integer, CultureInfo.InvariantCulture);
                
                // Only the first three parts are used; a fourth part is parsed for validity but
                // otherwise ignored.
                switch (i)
                {
                    case 0:
                        major = tokenValue;
                        break;
                    case 1:
                        minor = tokenValue;
                        break;
                    case 2:
                        build = tokenValue;
                        break;
                }
            }

            return new Version(major, minor, build);
        }
    }
}
