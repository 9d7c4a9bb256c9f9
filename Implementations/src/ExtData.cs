/*
 * Parses extended response data, a run of XML elements without a single root, into typed fields
 * such as amounts, EMV values, cardholder name and batch number. ParseExtData wraps the text in a
 * Document element, then reads each expected tag through GetElement, which creates an empty
 * element for a missing tag so every read yields text. Blank numbers fall back to defaults, and
 * the cardholder name is reordered from a slash-separated form.
 */
namespace Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Amounts are decimals and default to 0 when blank; CVM defaults to -1 and ProgramType to 0
    /// when unparsable.
    /// </summary>
    public class ExtData
    {
        public string BillingName { get; set; }

        public int EntryMethod { get; set; }

        public decimal CashBackAmount { get; set; }

        public decimal AmountDue { get; set; }

        public decimal MerchantFee { get; set; }

        public decimal TaxAmount { get; set; }

        public decimal TipAmount { get; set; }

        public string ExpDate { get; set; }

        public int EcrRefNum { get; set; }

        public string SignatureStatusNum { get; set; }

        public string TC { get; set; }

        public string TVR { get; set; }

        public string AID { get; set; }

        public string TSI { get; set; }

        public string ATC { get; set; }

        public string AppLab { get; set; }

        public string Apppn { get; set; }

        public int CVM { get; set; }

        public string Token { get; set; }

        public string CardBin { get; set; }

        public string BatchNum { get; set; }

        public int ProgramType { get; set; }

        public string EdcType { get; set; }

        public static ExtData ParseExtData(string extData)
        {
            // Wrapping supplies one root, so input like "<TipAmount>1.50</TipAmount><TC>AB</TC>"
            // loads; malformed markup makes LoadXml throw XmlException, which is not caught here.
            string completeXml = "<Document>" + extData + "</Document>";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(completeXml);
            var root = xmlDoc.DocumentElement;
            var returnVal = new ExtData();
            var nameOnCardParts = new List<string>();
            // When the whole payload has no text, every field keeps its default and BillingName
            // ends up empty.
            if (!string.IsNullOrWhiteSpace(root?.InnerText))
            {
                // A present but non-numeric value makes int.Parse or decimal.Parse throw. Only
                // blank values fall back to 0. Decimal parsing uses the invariant culture.
                returnVal.EntryMethod = !string.IsNullOrWhiteSpace(GetElement(root, "PLEntryMode").InnerText) ? int.Parse(GetElement(root, "PLEntryMode").InnerText) : 0;
                returnVal.CashBackAmount = !string.IsNullOrWhiteSpace(GetElement(root, "CashBackAmout").InnerText) ? decimal.Parse(GetElement(root, "CashBackAmout").InnerText, CultureInfo.InvariantCulture) : 0;
                returnVal.TipAmount = !string.IsNullOrWhiteSpace(GetElement(root, "TipAmount").InnerText) ? decimal.Parse(GetElement(root, "TipAmount").InnerText, CultureInfo.InvariantCulture) : 0;
                returnVal.AmountDue = !string.IsNullOrWhiteSpace(GetElement(root, "AmountDue").InnerText) ? decimal.Parse(GetElement(root, "AmountDue").InnerText, CultureInfo.InvariantCulture) : 0;
                returnVal.MerchantFee = !string.IsNullOrWhiteSpace(GetElement(root, "MerchantFee").InnerText) ? decimal.Parse(GetElement(root, "MerchantFee").InnerText, CultureInfo.InvariantCulture) : 0;
                returnVal.TaxAmount = !string.IsNullOrWhiteSpace(GetElement(root, "TaxAmount").InnerText) ? decimal.Parse(GetElement(root, "TaxAmount").InnerText, CultureInfo.InvariantCulture) : 0;
                var parsedValue = 0;
                // Unlike the amounts above, ProgramType uses TryParse, so missing or non-numeric
                // text gives 0 instead of throwing.
                returnVal.ProgramType = int.TryParse(GetElement(root, "ProgramType").InnerText, out parsedValue) ? parsedValue : 0;
                // Splits the name on '/', so "LAST/FIRST" gives two parts and a missing tag gives
                // one empty part.
                nameOnCardParts = GetElement(root, "PLNameOnCard").InnerText.Split('/').ToList();
                returnVal.ExpDate = GetElement(root, "ExpDate").InnerText;
                returnVal.SignatureStatusNum = GetElement(root, "SignStatusNum").InnerText;
                returnVal.TC = GetElement(root, "TC").InnerText;
                returnVal.TVR = GetElement(root, "TVR").InnerText;
                returnVal.AID = GetElement(root, "AID").InnerText;
                returnVal.TSI = GetElement(root, "TSI").InnerText;
                returnVal.ATC = GetElement(root, "ATC").InnerText;
                returnVal.AppLab = GetElement(root, "APPLAB").InnerText;
                returnVal.Apppn = GetElement(root, "APPPN").InnerText;
                returnVal.Token = GetElement(root, "Token").InnerText;
                returnVal.CardBin = GetElement(root, "CARDBIN").InnerText;
                returnVal.EdcType = GetElement(root, "EDCTYPE").InnerText;
                returnVal.SignatureStatusNum = GetElement(root, "SignStatusNum").InnerText;
                var parsedCvm = 0;
                // CVM uses -1 for missing or non-numeric text, which keeps it distinct from a
                // parsed CVM of 0.
                returnVal.CVM = int.TryParse(GetElement(root, "CVM").InnerText, out parsedCvm) ? parsedCvm : -1;
                returnVal.BatchNum = GetElement(root, "BatchNum").InnerText;
            }

            // Two or more parts are swapped and joined with a space: "LAST/FIRST" becomes "FIRST
            // LAST"; parts after the second are dropped, so "A/B/C" gives "B A".
            if (nameOnCardParts.Count > 1)
            {
                returnVal.BillingName = string.Format("{0} {1}", nameOnCardParts[1], nameOnCardParts[0]);
            }

            // A single part, such as "FIRST" or the empty text of a missing tag, is used as it
            // stands.
            if (nameOnCardParts.Count == 1)
            {
                returnVal.BillingName = nameOnCardParts[0];
            }

            // Split always returns at least one part, so this case arises only when the payload
            // was blank and the list stayed empty.
            if (nameOnCardParts.Count == 0)
            {
                returnVal.BillingName = string.Empty;
            }

            return returnVal;
        }

        /// <summary>
        /// Overload that creates the element when it is missing.
        /// </summary>
        public static XmlElement GetElement(XmlElement root, string nodeName)
        {
            return GetElement(root, nodeName, true);
        }

        /// <summary>
        /// Looks first at root itself, then at the first element with that tag at any depth in
        /// document order, and otherwise, when createIt is true, appends a new empty child with no
        /// namespace and returns it. Creation changes the document, so a later lookup of the same
        /// tag finds the created element. A null root, a miss with createIt false, or any exception
        /// gives null.
        /// </summary>
        public static XmlElement GetElement(XmlElement root, string nodeName, bool createIt)
        {
            try
            {
                if (root == null)
                {
                    return null;
                }

                if (root.Name.Equals(nodeName))
                {
                    return root;
                }

                XmlNodeList nodeList = root.GetElementsByTagName(nodeName);
                if (nodeList.Count > 0)
                {
                    return (XmlElement)nodeList.Item(0);
                }

                if (createIt)
                {
                    // The created element has no text, so its InnerText reads as an empty string.
                    XmlElement newElement = root.OwnerDocument.CreateElement(string.Empty, nodeName, string.Empty);
                    root.AppendChild(newElement);
                    return newElement;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
