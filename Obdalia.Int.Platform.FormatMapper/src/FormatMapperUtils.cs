/*
 * Decides whether a lookup name is one of a fixed set of ship-to or buying-party lookup names.
 * Names are compared after removing digits, punctuation and spaces and upper-casing the rest.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    public static class FormatMapperUtils
    {
        /// <summary>
        /// Filled on first use, under a lock on the list itself.
        /// </summary>
        private static List<string> listAddressLookups = new List<string>();
        
        /// <summary>
        /// For example, "Ship To Codes" becomes SHIPTOCODES, so spacing, case, digits and the
        /// listed punctuation do not affect a match.
        /// </summary>
        private static string NormalizeString(string Text)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var c in Text)
            {
                if ("1234567890!@#$%^&*()`~-=_+[]{}\\|;:'\"<>,.?/ ".IndexOf(c) == -1)
                    sb.Append(c);
            }

            return sb.ToString().ToUpper();
        }
        public static bool IsAddressLookup(string LookupName)
        {
            lock (listAddressLookups)
            {
                // Several entries normalize to the same text; for example, both Ship To
                // Translation spellings give SHIPTOTRANSLATION, so they only add repeat entries.
                if (listAddressLookups.Count == 0)
                {
                    listAddressLookups.Add(NormalizeString("ShipTo Translation"));
                    listAddressLookups.Add(NormalizeString("Ship To Code Conversion"));
                    listAddressLookups.Add(NormalizeString("Buying Party Translation"));
                    listAddressLookups.Add(NormalizeString("Ship to Translation"));
                    listAddressLookups.Add(NormalizeString("Ship To Code"));
                    listAddressLookups.Add(NormalizeString("Ship to Code Translation"));
                    listAddressLookups.Add(NormalizeString("Ship To Translation"));
                    listAddressLookups.Add(NormalizeString("Ship To Location DC or Store - Export out of TM"));
                    listAddressLookups.Add(NormalizeString("Ship To Codes"));
                }
            }

            return listAddressLookups.Contains(NormalizeString(LookupName));
        }
    }
    
}
