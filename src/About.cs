/*
 * Holds the software, firmware and hardware version strings in shared static fields and compares
 * the software version with the firmware version. InitialVersion clears the firmware and hardware
 * strings and resets the result to UnKnownError. FWVersion and HWVersion must be assigned before
 * CheckVersion runs. CheckVersion reports its outcome both as a bool and in
 * SWFWVersionCheckResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SWriter
{
    class About
    {
        public static string SWVersion = "V 1.30 (20240422)";
        public static string FWVersion = "";
        public static string HWVersion = "";
        public static bool FWHWVersionMatch= false;

        public static VersionCheckResult SWFWVersionCheckResult= VersionCheckResult.UnKnownError;
        public enum VersionCheckResult
        {
            Pass,
            SWVersionAbnormal,
            FWVersionAbnormal,
            HWVersionAbnormal,
            FWVersionNotMatch,
            SWVersionNotMatch,
            UnKnownError
        }

    

        public static void InitialVersion()
        {
            FWVersion = "";
            HWVersion = "";
            FWHWVersionMatch = false;
            SWFWVersionCheckResult =VersionCheckResult.UnKnownError;
        }
        /// <summary>
        /// Drops any "(…)" suffix and validates all three strings. It then compares only the first
        /// three characters of the software and firmware numbers; the hardware version is validated
        /// but never compared.
        /// </summary>
        public static bool CheckVersion()
        {
            try
            {
                // The reset means an exception caught below leaves the result at UnKnownError
                // rather than a stale value.
                SWFWVersionCheckResult =VersionCheckResult.UnKnownError;

                string sw = SWVersion.Contains("(") ? SWVersion.Split('(')[0] : SWVersion;
                string fw = FWVersion.Contains("(") ? FWVersion.Split('(')[0] : FWVersion;
                string hw = HWVersion.Contains("(") ? HWVersion.Split('(')[0] : HWVersion;

                // The empty check short-circuits before Remove(0, 1), which would throw on an
                // empty string.
                if (SWVersion == "" || !DataProcess.IsDouble(sw.Remove(0, 1)))
                {
                    SWFWVersionCheckResult = VersionCheckResult.SWVersionAbnormal;
                    return false;
                }
                else if (FWVersion == "" || !DataProcess.IsDouble(fw.Remove(0, 1)))
                {
                    SWFWVersionCheckResult = VersionCheckResult.FWVersionAbnormal;
                    return false;
                }
                else if (HWVersion == "" || !DataProcess.IsDouble(hw.Remove(0, 1)))
                {
                    SWFWVersionCheckResult = VersionCheckResult.HWVersionAbnormal;
                    return false;
                }

                // For "V 1.30 (20240422)": splitting gives "V 1.30 ", trimming gives "1.30", and
                // Substring gives "1.3", so firmware "V1.35" also passes. Fewer than three
                // remaining characters makes Substring throw, which ends in the catch.
                sw = sw.Trim(new char[] { 'V' }).Trim(new char[] { 'v' }).Trim().Substring(0, 3);
                fw = fw.Trim(new char[] { 'V' }).Trim(new char[] { 'v' }).Trim().Substring(0, 3);
                

                if (sw == fw)
                {
                    SWFWVersionCheckResult = VersionCheckResult.Pass;
                    return true;
                }
                else if (Convert.ToDouble(sw, CultureInfo.InvariantCulture) > Convert.ToDouble(fw, CultureInfo.InvariantCulture))
                {
                    SWFWVersionCheckResult = VersionCheckResult.FWVersionNotMatch;
                }
                else if (Convert.ToDouble(sw, CultureInfo.InvariantCulture) < Convert.ToDouble(fw, CultureInfo.InvariantCulture))
                {
                    SWFWVersionCheckResult = VersionCheckResult.SWVersionNotMatch;
                }
                
                return false;
            }
            catch { return false; }
        }
    }
}
