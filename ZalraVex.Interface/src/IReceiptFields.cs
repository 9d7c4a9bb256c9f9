/*
 * Two calls that exchange receipt fields with a given XmlElement.
 */
using System.Xml;

namespace ZalraVex.Interface
{
    public interface IReceiptFields
    {
        void setReceipt(XmlElement elem);
        void getReceiptFieldsAsXml(XmlElement elem);
    }
}
