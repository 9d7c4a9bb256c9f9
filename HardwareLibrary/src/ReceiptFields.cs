/*
 * Holds the store and footer text printed on receipts and moves it to and from XML attributes.
 * setReceipt and getReceiptFieldsAsXml use the same attribute names, so the ten text fields
 * survive a round trip. The three flags are reset by clear but are not read or written by either
 * XML method.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Xml;
using ZalraVex.Interface;

namespace HardwareLibrary
{
    /// <summary>
    /// ClassInterfaceType.None exposes the class to COM only through the interfaces it implements,
    /// here IReceiptFields.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ReceiptFields : IReceiptFields
    {
        private const string LICENSE_NAME = "LicenseName";
        public string LicenseName { get; set; }

        private const string STORE_NAME = "StoreName";
        public string StoreName { get; set; }

        private const string MERCHANT_NUMBER = "MerchantNumber";
        public string MerchantNumber { get; set; }

        private const string STORE_ADDRESS = "StoreAddress";
        /// <summary>
        /// Read and written under the attribute name "StoreAddress", without the 1.
        /// </summary>
        public string StoreAddress1 { get; set; }

        private const string STORE_ADDRESS2 = "StoreAddress2";
        public string StoreAddress2 { get; set; }

        private const string CITY = "City";
        /// <summary>
        /// Read and written under the attribute name "City".
        /// </summary>
        public string CityStateZip { get; set; }

        private const string STORE_PHONE = "StorePhone";
        public string StorePhone { get; set; }

        private const string FOOTER1 = "Footer1";
        public string Footer1 { get; set; }

        private const string FOOTER2 = "Footer2";
        public string Footer2 { get; set; }

        private const string FOOTER3 = "Footer3";
        public string Footer3 { get; set; }

        private const string USE_TIPS = "UseTips";
        public bool UseTips { get; set; }

        private const string USE_FEES = "UseFees";
        public bool UseFees { get; set; }

        private const string USE_LEVEL2 = "UseLevel2";
        public bool UseLevel2 { get; set; }

        /// <summary>
        /// Resets the text fields to empty strings rather than null and turns all three flags off.
        /// </summary>
        public void clear()
        {
            LicenseName = "";
            StoreName = "";
            MerchantNumber = "";
            StoreAddress1 = "";
            StoreAddress2 = "";
            CityStateZip = "";
            StorePhone = "";
            Footer1 = "";
            Footer2 = "";
            Footer3 = "";
            UseTips = false;
            UseFees = false;
            UseLevel2 = false;
        }

        /// <summary>
        /// Overwrites each of the ten text fields from elem; the three flags keep their values.
        /// </summary>
        public void setReceipt(XmlElement elem)
        {
            LicenseName = elem.GetField(LICENSE_NAME);
            StoreName = elem.GetField(STORE_NAME);
            MerchantNumber = elem.GetField(MERCHANT_NUMBER);
            StoreAddress1 = elem.GetField(STORE_ADDRESS);
            StoreAddress2 = elem.GetField(STORE_ADDRESS2);
            CityStateZip = elem.GetField(CITY);
            StorePhone = elem.GetField(STORE_PHONE);
            Footer1 = elem.GetField(FOOTER1);
            Footer2 = elem.GetField(FOOTER2);
            Footer3 = elem.GetField(FOOTER3);
        }
        /// <summary>
        /// Writes the ten text fields into elem as attributes through StaticMethods.SetAttribute,
        /// using the same names setReceipt reads.
        /// </summary>
        public void getReceiptFieldsAsXml(XmlElement elem)
        {
            StaticMethods.SetAttribute(elem, LICENSE_NAME, LicenseName);
            StaticMethods.SetAttribute(elem, STORE_NAME, StoreName);
            StaticMethods.SetAttribute(elem, MERCHANT_NUMBER, MerchantNumber);
            StaticMethods.SetAttribute(elem, STORE_ADDRESS, StoreAddress1);
            StaticMethods.SetAttribute(elem, STORE_ADDRESS2, StoreAddress2);
            StaticMethods.SetAttribute(elem, CITY, CityStateZip);
            StaticMethods.SetAttribute(elem, STORE_PHONE, StorePhone);
            StaticMethods.SetAttribute(elem, FOOTER1, Footer1);
            StaticMethods.SetAttribute(elem, FOOTER2, Footer2);
            StaticMethods.SetAttribute(elem, FOOTER3, Footer3);
        }
    }
}
