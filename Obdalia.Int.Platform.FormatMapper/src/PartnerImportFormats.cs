using System;
using System.Xml;
using System.IO;
using System.Text;

namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// Parser for partner imports: builds a flat list of account IDs and names on top of the
	/// address import handling.
	/// </summary>
	public class PartnerImportFormats : AddressImportFormats
	{
		public PartnerImportFormats()
			: base() 
		{ 
		}
		
		public PartnerImportFormats(TcFrameworkInterface Owner)
			: base(Owner)
		{
		}

		/// <summary>
		/// Returns true when the account column or the name column of the given transaction has a
		/// non-empty calculated value. Columns 0 and 2 are assumed to hold them.
		/// </summary>
		public override bool TransactionHasData(int iTxnIndex)
		{
			try
			{
				SetTransactionIndex(iTxnIndex);
				// Only value positions 0 and 2 are checked. A transaction with data only in other
				// columns counts as empty and is dropped.
				for (int i = 0; i < this[oFile.FormatIndex].Values.Count; i++)
				{
					// Check data if column is tagged as Account or Name columns only
					if (i == 0 || i == 2)
					{	
						try
						{
							// Not required = blank or null
							if (this[oFile.FormatIndex].GetStrCalcResults(this[oFile.FormatIndex].Values[i].ParamIndex).Length > 0)
							{
								return true;
							}
						}
						catch (FormatMapperException Ex)
						{
							// The token ID and calculation string are added so that a failing
							// column can be traced. The inner exception is kept.
							throw new FormatMapperException(string.Format("{0}, Token {1}, CalcStr {2}: {3}", "TransactionHasData", this[oFile.FormatIndex].Values[i].ID, this[oFile.FormatIndex].Values[i].CalcStr, Ex.Message), Ex);
						}
						catch (Exception Ex)
						{
							throw new FormatMapperException(string.Format("{0}, Token {1}, CalcStr {2}: {3}", "TransactionHasData", this[oFile.FormatIndex].Values[i].ID, this[oFile.FormatIndex].Values[i].CalcStr, Ex.Message));
						}
					}
				}
				// Both checked columns were blank, or there were fewer than one value.
				return false;
			}
			catch (FormatMapperException)
			{
				// Rethrown as is so the token context added above is not wrapped again.
				throw;
			}
			catch (Exception e)
			{
				throw new FormatMapperException(string.Format("{0}: {1}", "TransactionHasData", e.Message));
			}
		}

		/// <summary>
		/// Parses the framework data into a Partners node when the base parse returns nothing.
		/// </summary>
		public override XmlNode ParseFrameworkData(XmlNode Data)
		{
			// When the base address parse gives a result, it takes priority and partner
			// structuring is skipped.
			XmlNode rtnValue;

			// Do we need to process formats first?
			if ((rtnValue = base.ParseFrameworkData(Data)) != null)
			{
				return rtnValue;
			}
			
			// Structure data for partners
			MemoryStream oStream = new MemoryStream();
			// Built in memory, then loaded into an XmlDocument so callers get a node rather than
			// text.
			XmlTextWriter oWriter = new XmlTextWriter(oStream, Encoding.UTF8);

			// Start delimited root node
			oWriter.WriteStartElement("Partners");

			// FormatIndex must be set before MapFile and TransactionHasData, because both read
			// values through oFile.FormatIndex.
			for (int i = 0; i < Count; i++)
			{
				oFile.FormatIndex = i; // We need the ability to get the file index 
				// single file txn
				for (int iTransIndex = 0, iTransCount = ((AddressImportFormat)this.Format[i]).MapFile(); iTransIndex < iTransCount; iTransIndex++)
				{
					if (this.TransactionHasData(iTransIndex))
					{
						// Start of Partner element
						oWriter.WriteStartElement("Partners");
						// Value index 0 is written as AccountID and index 2 as Name, the same
						// columns TransactionHasData checks.
						WriteXmlValue(oWriter, "AccountID", PARTNER_ACCOUNT_ID);
						WriteXmlValue(oWriter, "Name", PARTNER_SHIPTO_NAME);
						oWriter.WriteEndElement();
					}
				}
			}

			// End of root node
			oWriter.WriteEndElement();
			// Flush is needed before the position is reset, or buffered output would be missing
			// from the stream.
			oWriter.Flush();

			// Reset stream to allow reading
			oStream.Position = 0;

			// Return the node of Partners
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(oStream);
			oStream = null;
			oWriter = null;

			// With no partner rows the result is still an empty Partners root element.
			return oDoc.FirstChild;
		}
	}
}
