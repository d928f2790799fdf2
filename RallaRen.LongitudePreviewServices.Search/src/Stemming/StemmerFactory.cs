/*
 * Creates a stemmer for the current SharePoint site's regional locale. The locale's culture, then
 * each parent culture in turn, is matched against the language subkeys under the content index key
 * in the local machine registry. The first StemmerClass value found is used as a COM class ID, and
 * the created object is wrapped in a Stemmer. If no culture in the chain matches,
 * StemmerDoesNotExistException is thrown.
 */
using System;
using System.Globalization;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.Logging.SharePoint;
using Microsoft.Win32;

namespace RallaRen.LongitudePreviewServices.Search.Stemming
{
    public class StemmerFactory
    {
        public static IStemmer GetStemmer()
        {
            var logger = new ASLogManager().GetLogger(typeof(StemmerFactory));
            var stemmerCLSID = GetStemmerGuid();
            logger.Debug(string.Format("Stemmer CLSID is: {0}.",
                                       stemmerCLSID.ToString("B")));
            return new Stemmer((ICOMStemmer)Activator.CreateInstance(Type.GetTypeFromCLSID(stemmerCLSID)));
        }

        private static Guid GetStemmerGuidByCulture(CultureInfo cultureInfo)
        {
            var localeLanguagesKeyName = @"SYSTEM\CurrentControlSet\Control\ContentIndex\Language";

            using (var localeLanguagesKey = Registry.LocalMachine.OpenSubKey(localeLanguagesKeyName, false))
            {
                // Each subkey stands for one language. The first whose Locale value equals the
                // culture's LCID wins, and Guid.Empty is returned when none matches.
                foreach (var stemmerKeyName in localeLanguagesKey.GetSubKeyNames())
                {
                    using (var stemmerKey = localeLanguagesKey.OpenSubKey(stemmerKeyName))
                    {
                        if (cultureInfo.LCID == (int)stemmerKey.GetValue("Locale"))
                        {
                            return new Guid((string)stemmerKey.GetValue("StemmerClass"));
                        }
                    }
                }
            }

            return Guid.Empty;
        }

        private static Guid GetStemmerGuid()
        {
            var logger = new ASLogManager().GetLogger(typeof(StemmerFactory));
            // The starting culture comes from SPContext.Current, so this needs a current
            // SharePoint request context.
            var cultureInfo = new CultureInfo((int)Microsoft.SharePoint.SPContext.Current.RegionalSettings.LocaleId);
            var stemmerGuid = Guid.Empty;

            // Tries the site culture and then its parents one at a time until a stemmer is found
            // or the invariant culture is reached, so a regional culture such as de-AT is tried
            // before its neutral language de.
            while (stemmerGuid == Guid.Empty && cultureInfo != CultureInfo.InvariantCulture)
            {
                logger.Info(string.Format("Trying to get stemmer by LCID = {0}", cultureInfo.LCID));
                stemmerGuid = GetStemmerGuidByCulture(cultureInfo);
                cultureInfo = cultureInfo.Parent;
            }

            if (stemmerGuid == Guid.Empty)
            {
                throw new StemmerDoesNotExistException(
                    string.Format("Cannot find any stemmer for LocaleID = {0}",
                                  Microsoft.SharePoint.SPContext.Current.RegionalSettings.LocaleId));
            }
            return stemmerGuid;
        }
    }
}
