using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZalraVex.Interface
{
    public static class StaticMethods
    {
        // 13 to 19 digits, which may be split by single spaces or dashes.
        private static readonly Regex AccountCandidate = new Regex(@"(?<!\d)\d(?:[ -]?\d){12,18}(?!\d)");

        /// <summary>
        /// The parameters document of a request; blank text gives an empty Params root.
        /// </summary>
        public static XmlDocument BuildParamsDocument(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(string.IsNullOrWhiteSpace(xml) ? "<Params/>" : xml);
            return doc;
        }

        /// <summary>
        /// The first child element of that name, created when there is none; null for no parent.
        /// </summary>
        public static XmlElement GetElement(XmlElement parent, string name)
        {
            if (parent == null)
            {
                return null;
            }
            var element = parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == name);
            return element ?? (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
        }

        public static void SetAttribute(XmlElement elem, string name, string value)
        {
            elem.SetAttribute(name, value ?? string.Empty);
        }

        /// <summary>
        /// The attribute's value, empty when it is missing.
        /// </summary>
        public static string GetField(this XmlElement elem, string name)
        {
            return elem.GetAttribute(name);
        }

        /// <summary>
        /// True when the text holds a run of 13 to 19 digits that passes the Luhn check.
        /// </summary>
        public static bool IsASuspectedAccount(string text)
        {
            return !string.IsNullOrEmpty(text) && AccountCandidate.Matches(text).Cast<Match>().Any(m => PassesLuhn(m.Value));
        }

        /// <summary>
        /// Masks every suspected account number in the text but for its last four digits.
        /// </summary>
        public static void SmartMask(ref string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            text = AccountCandidate.Replace(text, m =>
            {
                if (!PassesLuhn(m.Value))
                {
                    return m.Value;
                }
                var digits = new string(m.Value.Where(char.IsDigit).ToArray());
                return new string('*', digits.Length - 4) + digits.Substring(digits.Length - 4);
            });
        }

        private static bool PassesLuhn(string candidate)
        {
            var digits = candidate.Where(char.IsDigit).Select(c => c - '0').Reverse().ToArray();
            var sum = 0;
            for (var i = 0; i < digits.Length; i++)
            {
                var d = i % 2 == 1 ? digits[i] * 2 : digits[i];
                sum += d > 9 ? d - 9 : d;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// The EMV cardholder verification method by its code.
        /// </summary>
        public static string GetFriendlyCVM(int cvmCode)
        {
            switch (cvmCode)
            {
                case 0: return "Fail CVM";
                case 1: return "Plaintext Offline PIN";
                case 2: return "Online PIN";
                case 3: return "Plaintext Offline PIN and Signature";
                case 4: return "Enciphered Offline PIN";
                case 5: return "Enciphered Offline PIN and Signature";
                case 6: return "Signature";
                case 7: return "No CVM Required";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Makes null empty and cuts the text to maxLength characters.
        /// </summary>
        public static void Validatestring(ref string value, int maxLength)
        {
            value = value ?? string.Empty;
            if (value.Length > maxLength)
            {
                value = value.Substring(0, maxLength);
            }
        }

        public static string getVTSUrl(eReportingEndpoint endpoint)
        {
            switch (endpoint)
            {
                case eReportingEndpoint.preview:
                    return "https://vts-preview.mivono.example";
                case eReportingEndpoint.local:
                    return "http://localhost:8811";
                case eReportingEndpoint.dev:
                    return "https://vts-dev.mivono.example";
                case eReportingEndpoint.staging:
                    return "https://vts-staging.mivono.example";
                default:
                    return "https://vts.mivono.example";
            }
        }

        public static bool IsBase64String(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length % 4 != 0 || !Regex.IsMatch(text, "^[A-Za-z0-9+/]*={0,2}$"))
            {
                return false;
            }
            try
            {
                Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops the characters that no path may hold.
        /// </summary>
        public static string SanitizePath(string path)
        {
            return new string(path.Where(c => !Path.GetInvalidPathChars().Contains(c)).ToArray());
        }
    }
}
