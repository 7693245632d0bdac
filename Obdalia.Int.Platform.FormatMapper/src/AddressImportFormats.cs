/*
 * Specializes Formats for address imports, where each format is an AddressImportFormat and the
 * fixed PARTNER_ constants pick entries in the active format's Values list. ReadFile reads the
 * whole file using the first format's separator, finds which format matches, and maps the file
 * with it. TransactionHasData selects a transaction and tests whether any listed address field is
 * non-empty. ParseFrameworkData, unless the base class returns a result first, maps every format
 * in turn and writes each transaction with data as an Addresses element into a new XmlDocument.
 * The active format is held in oFile.FormatIndex, which these methods set before reading values.
 */
using System;
using System.IO;
using System.Xml;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    ///     Address Import Formats
    /// </summary>
    public class AddressImportFormats : Formats
    {
        #region Constants

        /// <summary>
        /// Each constant is a position in the active format's Values list, used with Values[i] or
        /// GetTransactionValue; no constant is defined for 11.
        /// </summary>
        public const int PARTNER_ACCOUNT_ID = 0;
        public const int PARTNER_DISPLAY_NAME = 1;
        public const int PARTNER_SHIPTO_NAME = 2;
        public const int PARTNER_SHIPTO_ADDRESS1 = 3;
        public const int PARTNER_SHIPTO_ADDRESS2 = 4;
        public const int PARTNER_SHIPTO_CITY = 5;
        public const int PARTNER_SHIPTO_STATE = 6;
        public const int PARTNER_SHIPTO_ZIP = 7;
        public const int PARTNER_SHIPTO_COUNTRY = 8;
        public const int PARTNER_INCOME_GL_ACCOUNT = 9;
        public const int PARTNER_EXPENSES_GL_ACCOUNT = 10;
        public const int PARTNER_SHIPTO_CODE = 12;
        public const int PARTNER_SHIPTO_QUAL = 13;
        public const int PARTNER_SHIPTO_ADDRESS3 = 14;
        public const int PARTNER_SHIPTO_ADDRESS4 = 15;

        #endregion

        public AddressImportFormats() : base()
        {
        }

        public AddressImportFormats(TcFrameworkInterface Owner) : base(Owner)
        {
        }

        public override Format Add(string FormatType)
        {
            // Every format added is an AddressImportFormat, and the casts in ReadFile and
            // ParseFrameworkData rely on that.
            AddressImportFormat oFormat = new AddressImportFormat(this);
            oFormats.Add(oFormat);
            return oFormat;
        }

        /// <summary>
        ///     Reads a file.
        /// </summary>
        /// <param name="sFileName">Including File Extension</param>
        /// <returns>1=Mapped, 0=No Data, -1=Format Identifier not found</returns>
        public int ReadFile(string sFileName)
        {
            // Each call replaces the previous File, so earlier mapped data is no longer reachable
            // through oFile.
            oFile = new File();

            // Read First Part of File in Default Format
            oFile.FileType = Format[0].FileSep;
            // The format is not known yet, so the first format's separator and delimiter are used
            // to read the whole file; at least one format must be loaded.
            oFile.FieldDelimiter = Format[0].FieldDelimiter;

            // Full path to file
            oFile.FileName = sFileName;

            // Map Entire File so we can find the format
            oFile.ReadFile();

            // Reset Format Id
            oFile.FormatIndex = -1;

            // Get Format Id
            int sReturn = FindFormat();
            // When no format matches, -1 is returned and FormatIndex stays at -1.
            if (sReturn == -1)
            {
                return sReturn;
            }

            // Set Format Id so we can map to the correct format object
            oFile.FormatIndex = sReturn;

            // Map File to Format
            return ((AddressImportFormat)Format[sReturn]).MapFile();
        }

        /// <summary>
        /// Thin wrapper over GetTransactionValue, with a PARTNER_ constant as the index.
        /// </summary>
        public string GetPartnerValue(int iIndex)
        {
            return GetTransactionValue(iIndex);
        }

        public void SetPartnerIndex(int iIndex)
        {
            SetTransactionIndex(iIndex);
        }

        /// <summary>
        /// Selects the transaction, then walks the value positions of the active format but
        /// evaluates only the listed address fields, returning true at the first non-empty result.
        /// For example, if only City (5) has text, positions 0 to 4 evaluate empty and the method
        /// returns true at 5. A format with fewer values only has the positions that exist checked.
        /// </summary>
        public override bool TransactionHasData(int iTxnIndex)
        {
            int i;

            try
            {
                SetTransactionIndex(iTxnIndex);
                for (i = 0; i <= this[oFile.FormatIndex].Values.Count - 1; i++)
                {
                    switch (i)
                    {
                        case PARTNER_ACCOUNT_ID:
                        case PARTNER_DISPLAY_NAME:
                        case PARTNER_SHIPTO_NAME:
                        case PARTNER_SHIPTO_ADDRESS1:
                        case PARTNER_SHIPTO_ADDRESS2:
                        case PARTNER_SHIPTO_CITY:
                        case PARTNER_SHIPTO_STATE:
                        case PARTNER_SHIPTO_ZIP:
                        case PARTNER_SHIPTO_COUNTRY:
                        case PARTNER_SHIPTO_CODE:
                        case PARTNER_SHIPTO_ADDRESS3:
                        case PARTNER_SHIPTO_ADDRESS4:
                            // A failure in one field is rethrown with that value's ID and CalcStr;
                            // a FormatMapperException is kept as the inner exception, while other
                            // exceptions contribute only their message.
                            try
                            {
                                if (this[oFile.FormatIndex].GetStrCalcResults(this[oFile.FormatIndex].Values[i].ParamIndex).Length > 0)
                                {
                                    return true;
                                }
                            }
                            catch (FormatMapperException e)
                            {
                                throw new FormatMapperException(string.Format("{0}, Token {1}, CalcStr {2}: {3}", "TransactionHasData", this[oFile.FormatIndex].Values[i].ID, this[oFile.FormatIndex].Values[i].CalcStr, e.Message), e);
                            }
                            catch (Exception ex)
                            {
                                throw new FormatMapperException(string.Format("{0}, Token {1}, CalcStr {2}: {3}", "TransactionHasData", this[oFile.FormatIndex].Values[i].ID, this[oFile.FormatIndex].Values[i].CalcStr, ex.Message));
                            }
                            break;
                    }
                }

                return false;
            }
            catch (FormatMapperException)
            {
                // FormatMapperExceptions from the inner handlers pass through unchanged, so the
                // message gets its context only once; other errors are wrapped with the method
                // name.
                throw;
            }
            catch (Exception ex)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "TransactionHasData", ex.Message));
            }

        }

        public override bool AddSpecificFormatData(ParameterParser paramParser)
        {
            // The // path finds the first PartnerFormat under any PartnerFormats element; if there
            // is none, nothing is added and the result is success.
            XmlNode iNode = oFormatDoc.SelectSingleNode("//PartnerFormats/PartnerFormat");
            if (iNode == null)
                return true;

            return AddressImportFormatMapReader.AddFormatData(this, oFormat, iNode, paramParser);
        }

        public override XmlNode ParseFrameworkData(XmlNode Data)
        {
            // PartnerImportFormats instances get only the base behaviour, without the Addresses
            // output below.
            if (this is PartnerImportFormats)
            {
                return base.ParseFrameworkData(Data);
            }

            XmlNode oData;
            int i;
            int j;
            int iPartnerCount;

            // A non-null result from the base class is returned as it is, and no address XML is
            // built.
            oData = base.ParseFrameworkData(Data);
            if (oData != null)
                return oData;

            MemoryStream Writer = new MemoryStream();
            XmlTextWriter oWriter = new XmlTextWriter(Writer, System.Text.Encoding.UTF8);

            // The outer element and each transaction's element are both named Addresses.
            oWriter.WriteStartElement("Addresses");
            for (i = 0; i < Count; i++)
            {
                // Each format in turn is made the active one, and MapFile's return value is used
                // as its transaction count.
                oFile.FormatIndex = i;
                iPartnerCount = ((AddressImportFormat)Format[i]).MapFile();
                for (j = 0; j < iPartnerCount; j++)
                {
                    // TransactionHasData also sets the transaction index, so the WriteXmlValue
                    // calls that follow read this transaction's values.
                    if (TransactionHasData(j))
                    {
                        oWriter.WriteStartElement("Addresses");
                        WriteXmlValue(oWriter, "AccountID", PARTNER_ACCOUNT_ID);
                        WriteXmlValue(oWriter, "AddressCode", PARTNER_SHIPTO_CODE);
                        WriteXmlValue(oWriter, "DisplayName", PARTNER_DISPLAY_NAME);
                        WriteXmlValue(oWriter, "Name", PARTNER_SHIPTO_NAME);
                        WriteXmlValue(oWriter, "AddressLine1", PARTNER_SHIPTO_ADDRESS1);
                        WriteXmlValue(oWriter, "AddressLine2", PARTNER_SHIPTO_ADDRESS2);
                        WriteXmlValue(oWriter, "AddressLine3", PARTNER_SHIPTO_ADDRESS3);
                        WriteXmlValue(oWriter, "AddressLine4", PARTNER_SHIPTO_ADDRESS4);
                        WriteXmlValue(oWriter, "City", PARTNER_SHIPTO_CITY);
                        WriteXmlValue(oWriter, "State", PARTNER_SHIPTO_STATE);
                        WriteXmlValue(oWriter, "ZipCode", PARTNER_SHIPTO_ZIP);
                        WriteXmlValue(oWriter, "Country", PARTNER_SHIPTO_COUNTRY);
                        oWriter.WriteEndElement();
                    }
                }
            }

            oWriter.WriteEndElement();
            oWriter.Flush();

            // The stream is rewound so XmlDocument.Load reads from the start of the written XML.
            Writer.Position = 0;

            XmlDocument iDoc = new XmlDocument();
            iDoc.Load(Writer);

            Writer = null;
            oWriter = null;

            // Without a WriteStartDocument call no XML declaration is written, so FirstChild is
            // the outer Addresses element.
            return iDoc.FirstChild;
        }

        /// <summary>
        /// A null or empty value writes no element, so a field appears in the output only when it
        /// has text.
        /// </summary>
        protected void WriteXmlValue(XmlWriter Writer, string ElementName, int FieldId)
        {
            string vValue = GetTransactionValue(FieldId);
            if (!(string.IsNullOrEmpty(vValue)))
            {
                Writer.WriteElementString(ElementName, vValue);
            }
        }

    }
}
