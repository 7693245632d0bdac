/*
 * Holds tabular data as rows of cells and moves it between text and memory: it parses comma-, tab-
 * or user-delimited text, fixed-length records cut by column widths, XML into an XmlNode and JSON
 * into a JToken, and writes rows back out as delimited or fixed-length lines. Parsing starts with
 * BufferFile, which fills osBuffer from FileName or keeps text set through BufferIn, after which
 * the parser walks the shared cursor oiCurrentPos through it. Writers either stream each row to
 * the file named by FileName or, when that name starts with '|', append bytes to oaBuffer with
 * FileSize as its fill count and copy the result into Data. Transactions are ranges of row indexes
 * kept in oTrans, and oiTransIndex picks the current one whose start, end and item position the
 * Tran properties read and write.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.FormatMapper
{
	/// <summary>
	/// Extends Rows, so this.Row, Count, Add and Remove act on the same row list that the readers
	/// fill and the writers walk.
	/// </summary>
	public class File : Rows
	{
		/// <summary>
		/// Path used by BufferFile and the writers; setting DataNode, JData, BufferIn or BufferOut
		/// empties it.
		/// </summary>
		protected string sFileName = "";
		protected XmlNode oDataNode = null;
		protected JToken _oJData;
		public int FormatIndex = 0;
		public bool StripSpecialCharacters = true;
		public bool EncapsulateCharacters = true;
		public bool OverWriteFile = true;
		/// <summary>
		/// Only its first character is used, as the separator for UserDelimited files; an empty
		/// string throws when that type is read or written.
		/// </summary>
		public string FieldDelimiter = "";
		public FileType FileType = FileType.Undefined;
		public SystemType SystemType = SystemType.Windows;
		public string Data =  "";
		/// <summary>
		/// Chosen from FileType by ReadFile or SetupSepChar; the value 0 turns off separator
		/// handling in ReadFileVarLength.
		/// </summary>
		protected char ocSepChar;
		/// <summary>
		/// When it opens a delimited field, separators inside that field are kept as text; on
		/// output it is doubled inside values. The value 0 turns quoting off when reading.
		/// </summary>
		protected char ocEnCapChar = '"';
		/// <summary>
		/// Holds the text length in characters after BufferFile, but the number of bytes filled in
		/// oaBuffer while writing to a '|' target.
		/// </summary>
		protected int oiFileSize = 0;
		/// <summary>
		/// Read cursor shared by all parsers; BufferFile resets it to 0 and each parser moves it
		/// forward through osBuffer.
		/// </summary>
		protected int oiCurrentPos = 0;
		protected int oiCurrentRow = 0;
		/// <summary>
		/// Output bytes for '|' targets, sized from MaxSize and grown as rows are appended; the
		/// web-service writers set it back to null when they finish.
		/// </summary>
		protected byte[] oaBuffer = null;
		protected string osBuffer = null;
		protected Trans oTrans = new Trans();
		/// <summary>
		/// Index of the current transaction in oTrans, or -1 when none is current.
		/// </summary>
		protected int oiTransIndex = -1;
		/// <summary>
		/// Built from this instance; the identifier readers return their value through its indexer.
		/// </summary>
		public Cells Cells;
		
		public File() : base()
		{
			Cells = new Cells(this);
		}
		
		/// <summary>
		/// Setting a path also drops any held XmlNode.
		/// </summary>
		public string FileName
		{
			set
			{
				this.sFileName = value;
				this.oDataNode = null;
			}
			get {return this.sFileName;}
		}
		
		public System.Xml.XmlNode DataNode
		{
			// A non-null node empties the path and marks the data as Xml; null changes only the
			// node.
			set 
			{
				this.oDataNode = value; 
				if (value != null)
				{
					this.sFileName = "";
					this.FileType = FileType.Xml;
				}
			}
			get {return this.oDataNode;}
		}

        /// <summary>
        /// Same pattern as DataNode: a non-null token empties the path and marks the data as JSON.
        /// </summary>
        public JToken JData
        {
            set
            {
                _oJData = value;
                if (value != null)
                {
                    this.sFileName = string.Empty;
                    this.FileType = FileType.JSON;
                }
            }
            get
            {
                return _oJData;
            }
        }

        public int FileSize
		{
			set 
			{
                oiFileSize = value;
			}
			get {return oiFileSize;}
		}
		
		/// <summary>
		/// Assigning either buffer empties FileName through its setter, which also drops DataNode.
		/// </summary>
		public byte[] BufferOut
		{
			set
			{
				this.oaBuffer = value;
				this.FileName = "";
			}
			get {return this.oaBuffer;}
		}
		
		public string BufferIn
		{
			set
			{
				this.osBuffer = value;
				this.FileName = "";
			}
			get {return this.osBuffer;}
		}
		
		/// <summary>
		/// Setting throws FormatMapperException when the index is outside the stored transactions.
		/// </summary>
		public int TransIndex
		{
			set {this.SetTransIndex(value);} 
			get {return this.oiTransIndex;}
		}
		
		/// <summary>
		/// The start, end and item setters do nothing when no transaction is current, and the
		/// getters then return -1, -1 and 0.
		/// </summary>
		public int TranStartRow
		{
			set {this.SetStartRow(value);}
			get {return GetStartRow();}
		}

		public int TranEndRow
		{
			set {this.SetEndRow(value);}
			get {return GetEndRow();}
		}
		
		public int TranItemIndex
		{
			set {this.SetItemIndex(value);}
			get {return GetItemIndex();}
		}

		public void RemoveTransaction(int IndexToDelete)
		{
			// Out-of-range indexes are ignored. The transaction's rows leave the row list and
			// every later transaction moves down by the removed count: with ranges 0-2, 3-7 and
			// 8-9, removing index 1 drops five rows and the last range becomes 3-4.
			if (IndexToDelete >= 0 && IndexToDelete < oTrans.Count)
			{
				int iFirstRow = oTrans[IndexToDelete].StartRow;
				int iLastRow  = oTrans[IndexToDelete].EndRow;
				int iRowsToDelete = iLastRow - iFirstRow + 1;
				this.Row.RemoveRange(iFirstRow, iRowsToDelete);
				// When the last transaction is removed and others remain, the current index moves
				// to the one before it. Removing the only one clears it, and removing an earlier
				// one keeps the same transaction current.
				if (IndexToDelete == (oTrans.Count - 1))
				{
					oTrans.Remove(IndexToDelete);
					if (oTrans.Count > 0)
					{
						TransIndex = IndexToDelete - 1;
					}
					else
					{
						oiTransIndex = -1;
					}
				}
				else
				{
					for (int iTrans = IndexToDelete + 1; iTrans < oTrans.Count; iTrans++)
					{
						oTrans[iTrans].StartRow = oTrans[iTrans].StartRow - iRowsToDelete;
						oTrans[iTrans].EndRow   = oTrans[iTrans].EndRow - iRowsToDelete;
					}
					oTrans.Remove(IndexToDelete);
					// When the removed transaction was itself current and not last, the index is
					// left as it is and now names the transaction that followed it.
					if (oiTransIndex > IndexToDelete)
						oiTransIndex--;
				}
			}
		}

		/// <summary>
		/// Walks back from the end and drops rows with no cells or a single empty cell. It stops at
		/// the first row that is not blank, so blank rows in the middle stay. This removes the empty row the
		/// reader adds after a trailing line break.
		/// </summary>
		protected void RemoveBlankRows()
		{
			for (int iRow = this.Count - 1; iRow >= 0; iRow--)
			{
				if (this.Row[iRow].Count > 1 || (this.Row[iRow].Count == 1 && !string.IsNullOrEmpty(this.Row[iRow].CellValue[0])))
					break;
				this.Remove(iRow);
			}
		}

		/// <summary>
		/// Counts CR bytes (13) in the first oiFileSize bytes of oaBuffer, so lines ending in LF
		/// alone are not counted and the byte buffer must already be filled.
		/// </summary>
		protected int RowCount()
		{
			int iCount = 0;
			for (int iPos = 0; iPos < oiFileSize; iPos++)
			{
				if (oaBuffer[iPos] == 13) iCount++;
			}
			return iCount;
		}
		
		/// <summary>
		/// Counts fields on one line of oaBuffer from iStartPos: separators up to the first CR,
		/// plus one. For a,b,c followed by CR with ',' as separator it returns 3; an empty line
		/// still returns 1.
		/// </summary>
		protected int CellCount(int iStartPos)
		{
			int iCount = 0;
			bool bDone;
			int iCurrentPos;
			
			iCurrentPos = iStartPos;
			bDone = false;
			while (iCurrentPos < oiFileSize && !bDone)
			{
				char cChar = (char)oaBuffer[iCurrentPos];
                if (cChar == ocSepChar)
                {
                    iCount++;
                }
                else
                {
                    if (cChar == 13)
                    {
                        break;
                    }
                }
				iCurrentPos++;
			}
			iCount++;
			return iCount;
		}
		
		/// <summary>
		/// Calls Clear, then loads osBuffer from FileName when a path is set; with no path it keeps
		/// whatever osBuffer holds, such as text set through BufferIn. Resetting the cursor and
		/// taking the length here lets each parser start at the beginning. The size is counted in
		/// characters, not bytes.
		/// </summary>
		public void BufferFile()
		{
            Clear();

            if (FileName.Length > 0)
            {
                osBuffer = System.IO.File.ReadAllText(FileName);
                DataNode = null;
            }
            oiCurrentPos = 0;
            oiFileSize = osBuffer.Length;
        }

        /// <summary>
        /// Looks only at the first and last 256 characters: the head must start with '&lt;' after
        /// leading whitespace and the tail must end with '&gt;' after trailing whitespace. For 1000
        /// characters the tail is offsets 744 to 999; for 100 both slices are the whole text. An
        /// empty buffer gives false, as does a tail of 256 whitespace characters.
        /// </summary>
        public bool IsXml()
        {
            int beginIndex = 0;
            const int size = 256;
            int endIndex = Math.Min(osBuffer.Length, size);
            var toBegind = osBuffer.Substring(0, Math.Min(osBuffer.Length, size)).TrimStart();
            beginIndex = Math.Max(0, osBuffer.Length - size);
            endIndex = osBuffer.Length - beginIndex;
            var toEnd = osBuffer.Substring(beginIndex, endIndex).TrimEnd();
            return toBegind.StartsWith("<") && toEnd.EndsWith(">");
        }

        /// <summary>
        /// Same head and tail test as IsXml using '{' and '}', so a top-level JSON array is not
        /// accepted.
        /// </summary>
        public bool IsJSON()
        {
            int beginIndex = 0;
            const int size = 256;
            int endIndex = Math.Min(osBuffer.Length, size);
            var toBegind = osBuffer.Substring(0, Math.Min(osBuffer.Length, size)).TrimStart();
            beginIndex = Math.Max(0, osBuffer.Length - size);
            endIndex = osBuffer.Length - beginIndex;
            var toEnd = osBuffer.Substring(beginIndex, endIndex).TrimEnd();
            return toBegind.StartsWith("{") && toEnd.EndsWith("}");
        }

        /// <summary>
        /// Returns false only when the XML or JSON check fails; an unset type throws, and
        /// FixedLength parses nothing here, only trimming trailing blank rows from what is already
        /// held.
        /// </summary>
        public bool ReadFile()
		{
			switch (FileType)
			{
				case FileType.CommaSeparated:
					ocSepChar = ',';
					this.ReadFileVarLength();
					break;
				case FileType.TabSeparated:
					ocSepChar = '\t';
					this.ReadFileVarLength();
					break;
				case FileType.UserDelimited:
					// An empty FieldDelimiter throws IndexOutOfRangeException here, outside the
					// wrapping done by ReadFileVarLength.
					ocSepChar = FieldDelimiter[0];
					this.ReadFileVarLength();
					break;
				case FileType.Xml:
					this.BufferFile();
					if (!IsXml())
                    {
                        return false;
                    }
					// A null XmlResolver stops the document from resolving external resources
					// while it loads.
					XmlDocument doc = new XmlDocument() { XmlResolver = null};
					// Text supplied through BufferIn is parsed as a string; a path is loaded
					// directly by XmlDocument.
					if (String.IsNullOrEmpty(FileName))
					{
						doc.InnerXml = osBuffer;
					}
					else
					{
						doc.Load(FileName);
					}
					XmlDocumentType xmlType = doc.DocumentType;
					if(xmlType != null)
					{
						doc.RemoveChild(xmlType);
					}
					// Going through the DataNode setter empties FileName and sets FileType to Xml,
					// so the path is no longer held after a file-based read.
					this.DataNode = doc;
					break;
			    case FileType.JSON:
			        BufferFile();
			        if (!IsJSON())
			        {
			            return false;
			        }

			        using (JsonReader jsonReader = new JsonTextReader(new StringReader(osBuffer)))
			        {
			            // DateParseHandling.None keeps strings that look like dates as plain
			            // strings instead of turning them into DateTime values.
			            jsonReader.DateParseHandling = DateParseHandling.None;
			            // Assigned to the field rather than to JData, so FileName and FileType
			            // stay as they were.
			            _oJData = JToken.Load(jsonReader);
			        }

			        break;
				default:
					throw new FormatMapperException("File Type Not Set");
				case FileType.FixedLength:
					break;
			}
			// Runs after every branch that succeeds, including XML and JSON.
			this.RemoveBlankRows();
			return true;
		}

		/// <summary>
		/// Splits osBuffer into rows of trimmed cell values in one pass. bFirstChar marks the start
		/// of a field, and the quote character opens a quoted field only there, so a space before
		/// it keeps the quote as text. While quoted, separators are kept; a quote closes the field
		/// only at the end of the text or before CR, LF or the separator, and any other single
		/// quote is kept. Example: x,"a,b",y gives x, a,b and y.
		/// </summary>
		protected void ReadFileVarLength()
		{
            try
            {
                BufferFile();

                Row CurrentRow;
                StringBuilder buffer = new StringBuilder(oiFileSize);
                bool bIsCapped;
                bool bFirstChar;

                bIsCapped = false;
                bFirstChar = true;
                CurrentRow = this.Add();
                while (oiCurrentPos < oiFileSize)
                {
                    char cChar = osBuffer[oiCurrentPos];
                    if (cChar == ocSepChar && !bIsCapped && ocSepChar != 0)
                    {
                        bFirstChar = true;
                        CurrentRow.AddValue(buffer.ToString().Trim(), 0, 0);
                        buffer.Clear();
                    }
                    else if (cChar == ocEnCapChar && ocEnCapChar != 0 && !bIsCapped && bFirstChar)
                    {
                        bIsCapped = true;
                        bFirstChar = false;
                    }
                    else if (cChar == ocEnCapChar && ocEnCapChar != 0 && bIsCapped && oiCurrentPos == oiFileSize - 1)
                    {
                        bIsCapped = false;
                    }
                    else if (cChar == ocEnCapChar && ocEnCapChar != 0 && bIsCapped && (osBuffer[oiCurrentPos + 1] == '\r' || osBuffer[oiCurrentPos + 1] == '\n'))
                    {
                        bIsCapped = false;
                    }
                    else if (cChar == ocEnCapChar && ocEnCapChar != 0 && bIsCapped && osBuffer[oiCurrentPos + 1] == ocSepChar)
                    {
                        bIsCapped = false;
                    }
                    else if (cChar == ocEnCapChar && ocEnCapChar != 0 && bIsCapped && osBuffer[oiCurrentPos + 1] == ocEnCapChar)
                    {
                        // A doubled quote inside a quoted field becomes one quote; the extra
                        // increment skips the second one.
                        buffer.Append(ocEnCapChar);
                        oiCurrentPos++;
                    }
                    else if (cChar == '\r' || cChar == '\n')
                    {
                        // A line break ends the row even inside an open quote and resets the quote
                        // state for the next row. A blank line gives a row with one empty cell.
                        CurrentRow.AddValue(buffer.ToString().Trim(), 0, 0);
                        CurrentRow = this.Add();
                        buffer.Clear();
                        bFirstChar = true;
                        bIsCapped = false;
                        // CR followed by LF counts as one break; a lone CR or a lone LF each end a
                        // row.
                        if (oiCurrentPos != oiFileSize - 1 && cChar == '\r' && osBuffer[oiCurrentPos + 1] == '\n')
                        {
                            oiCurrentPos++;
                        }
                    }
                    else
                    {
                        buffer.Append(cChar);
                        bFirstChar = false;
                    }
                    oiCurrentPos++;
                }
                // The last field is added only if it has text, so a, at the end of the text
                // without a line break gives one cell, not two.
                if (buffer.Length > 0)
                {
                    CurrentRow.AddValue(buffer.ToString().Trim(), 0, 0);
                }
            }
            catch (FormatMapperException)
            {
                // FormatMapperException passes through unchanged; any other exception is replaced
                // by one carrying this method's name and its message, without the original
                // exception attached.
                throw;
            }
            catch (Exception Exp)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "ReadFileVarLength(string sFileName)", Exp.Message));
            }
		}
		
		/// <summary>
		/// Reads each line as consecutive fields whose widths come from Cols, in column order. With
		/// AllowRaggedLines a field stops at a line break; the cursor moves by the characters
		/// actually copied, and once the line or text ends the remaining columns get empty values.
		/// Example: widths 3 and 4 on the line ab followed by CR LF give ab and an empty value.
		/// </summary>
		public void ReadFileFixedLength(Columns Cols)
		{
            try
            {
                BufferFile();

                Row CurrentRow;
                string sValue = "";

                // The loop also runs when the cursor equals the length, so text ending in LF
                // yields one more row of empty values at the end.
                while (oiCurrentPos <= oiFileSize)
                {
                    CurrentRow = this.Add();
                    int iColCount = Cols.Count;
                    int iCol;
                    int iColSize;
                    bool bDone = false;

                    for (iCol = 0; iCol < iColCount; iCol++)
                    {
                        if (bDone)
                        {
                            CurrentRow.AddValue("", 0, 0);
                        }
                        else
                        {
                            iColSize = Cols[iCol].Size;
                            // The cast needs Cols.Owner to be a Format; otherwise the null result
                            // throws and is wrapped below.
                            sValue = CopyFromBuffer(oiCurrentPos, iColSize, (Cols.Owner as Format).AllowRaggedLines);
                            iColSize = sValue.Length;
                            sValue = sValue.Trim();
                            CurrentRow.AddValue(sValue, 0, 0);
                            oiCurrentPos += iColSize;
                            if (oiCurrentPos >= oiFileSize || osBuffer[oiCurrentPos] == '\r' || osBuffer[oiCurrentPos] == '\n')
                            {
                                bDone = true;
                            }
                        }
                    }
                    // Skips whatever is left of the line, including unread text, up to and then
                    // past the next LF.
                    while (oiCurrentPos < oiFileSize && osBuffer[oiCurrentPos] != '\n')
                    {
                        oiCurrentPos++;
                    }
                    oiCurrentPos++;
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception Exp)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "ReadFileFixedLength(Columns Cols)", Exp.Message));
            }
		}

		/// <summary>
		/// Each line may follow a different layout. The first Columns entry in FormatRows whose
		/// RowID checks all pass is used; lines that match none are skipped and add no row. A
		/// layout with an empty RowIDList matches any line.
		/// </summary>
		public void ReadFileFixedLength(ColumnList FormatRows)
		{
            try
            {
                BufferFile();

                bool bDone;
                int iColIndex;
                int iCol;
                int iColSize;
                int iIDCol;
                string sValue = "";

                while (oiCurrentPos < oiFileSize)
                {
                    Columns SelCol = null;
                    iColIndex = 0;
                    bDone = false;
                    while (iColIndex < FormatRows.Count && !bDone)
                    {
                        SelCol = FormatRows[iColIndex];
                        bool bIDMatch = true;
                        for (iIDCol = 0; iIDCol < SelCol.RowIDList.Count && bIDMatch; iIDCol++)
                        {
                            sValue = "";
                            RowID CurRowID = SelCol.RowIDList[iIDCol];
                            // Position is a 1-based column number: the first Position columns of
                            // the layout are walked from the line start and the last one read is
                            // compared. Example: widths 3 and 5 with Position 2 compare the
                            // characters at offsets 3 to 7. A Position of 0 or below compares an
                            // empty string.
                            if (CurRowID.Position > 0)
                            {
                                int iIDOffset = 0;
                                bool bIDDone = false;
                                for (iCol = 0; iCol < CurRowID.Position; iCol++)
                                {
                                    if (bIDDone)
                                    {
                                        sValue = string.Empty;
                                    }
                                    else
                                    {
                                        iColSize = SelCol.Col[iCol].Size;
                                        sValue = CopyFromBuffer(oiCurrentPos + iIDOffset, iColSize, (FormatRows.Owner as Format).AllowRaggedLines);
                                        iIDOffset = iIDOffset + iColSize;
                                        // A short copy means the line or text ended, so any later
                                        // columns on the way to Position count as empty.
                                        bIDDone = (sValue.Length != iColSize);
                                    }
                                }
                            }
                            // Both sides are trimmed, so padding in the file or in the ID value
                            // does not affect the match.
                            if (sValue.Trim() != CurRowID.Value.Trim())
                            {
                                bIDMatch = false;
                            }
                        }
                        if (bIDMatch)
                        {
                            bDone = true;
                        }
                        else
                        {
                            iColIndex++;
                        }
                    }
                    // The matched line is read with the same rules as the Columns overload: the
                    // copied length moves the cursor and columns after the line end are empty.
                    if (bDone)
                    {
                        Row CurrentRow = Add();
                        bool bLastCol = false;
                        for (iCol = 0; iCol < SelCol.Count; iCol++)
                        {
                            if (bLastCol)
                            {
                                CurrentRow.AddValue("", 0, 0);
                            }
                            else
                            {
                                iColSize = SelCol[iCol].Size;
                                sValue = CopyFromBuffer(oiCurrentPos, iColSize, (FormatRows.Owner as Format).AllowRaggedLines);
                                iColSize = sValue.Length;
                                sValue = sValue.Trim();
                                CurrentRow.AddValue(sValue, 0, 0);
                                oiCurrentPos += iColSize;
                                if (oiCurrentPos >= oiFileSize || osBuffer[oiCurrentPos] == '\r' || osBuffer[oiCurrentPos] == '\n')
                                {
                                    bLastCol = true;
                                }
                            }
                        }
                    }

                    while (oiCurrentPos < oiFileSize && osBuffer[oiCurrentPos] != '\n')
                    {
                        oiCurrentPos++;
                    }
                    oiCurrentPos++;
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception Exp)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "ReadFileFixedLength(ColumnList FormatRows)", Exp.Message));
            }
		}

		/// <summary>
		/// Parses lines the way ReadFileFixedLength(Columns) does, but stops after the row at
		/// iFormatIdentifierRow has been read and returns the value at iFormatIdentifierCell in
		/// that row through Cells. For row 2 it reads three lines.
		/// </summary>
		public string ReadFixedLengthIdentifierStr(Columns Cols, int iFormatIdentifierRow, int iFormatIdentifierCell)
		{
		    string sValue;
            try
            {
                BufferFile();

                Row CurrentRow;
                sValue = "";
                int iColCount;
                int iCol;
                int iColSize;
                int iRowCount = 0;
                while (oiCurrentPos <= oiFileSize)
                {
                    CurrentRow = this.Add();
                    iColCount = Cols.Count;
                    bool bDone = false;
                    for (iCol = 0; iCol < iColCount; iCol++)
                    {
                        if (bDone)
                        {
                            CurrentRow.AddValue("", 0, 0);
                        }
                        else
                        {
                            iColSize = Cols[iCol].Size;
                            sValue = CopyFromBuffer(oiCurrentPos, iColSize, (Cols.Owner as Format).AllowRaggedLines);
                            iColSize = sValue.Length;
                            sValue = sValue.Trim();
                            CurrentRow.AddValue(sValue, 0, 0);
                            oiCurrentPos += iColSize;
                            if (oiCurrentPos >= oiFileSize || osBuffer[oiCurrentPos] == '\n' || osBuffer[oiCurrentPos] == '\r')
                            {
                                bDone = true;
                            }
                        }
                    }
                    while (oiCurrentPos < oiFileSize && osBuffer[oiCurrentPos] != '\n')
                    {
                        oiCurrentPos++;
                    }
                    oiCurrentPos++;
                    iRowCount++;
                    if (iRowCount > iFormatIdentifierRow)
                    {
                        break;
                    }
                }
                return Cells[iFormatIdentifierCell, iFormatIdentifierRow];
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception Exp)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "ReadFixedLengthIdentifierStr(Columns Cols)", Exp.Message));
            }
		}

		/// <summary>
		/// Matches layouts like ReadFileFixedLength(ColumnList) and stops once the row list holds
		/// iFormatIdentifierRow + 1 rows, so the row number counts only lines that matched a
		/// layout. Unlike the other readers, any exception returns an empty string.
		/// </summary>
		public string ReadFixedLengthIdentifierStr(ColumnList FormatRows, int iFormatIdentifierRow, int iFormatIdentifierCell)
		{
            try
            {
                BufferFile();

                bool bDone;
                int iColIndex;
                int iCol;
                int iColSize;
                int iIDCol;
                string sValue = "";

                while (oiCurrentPos < oiFileSize)
                {
                    Columns SelCol = null;
                    iColIndex = 0;
                    bDone = false;
                    while (iColIndex < FormatRows.Count && !bDone)
                    {
                        SelCol = FormatRows[iColIndex];
                        bool bIDMatch = true;
                        for (iIDCol = 0; iIDCol < SelCol.RowIDList.Count && bIDMatch; iIDCol++)
                        {
                            sValue = "";
                            RowID CurRowID = SelCol.RowIDList[iIDCol];
                            if (CurRowID.Position > 0)
                            {
                                int iIDOffset = 0;
                                bool bIDDone = false;
                                for (iCol = 0; iCol < CurRowID.Position; iCol++)
                                {
                                    if (bIDDone)
                                    {
                                        sValue = string.Empty;
                                    }
                                    else
                                    {
                                        iColSize = SelCol.Col[iCol].Size;
                                        sValue = CopyFromBuffer(oiCurrentPos + iIDOffset, iColSize, (FormatRows.Owner as Format).AllowRaggedLines);
                                        iIDOffset = iIDOffset + iColSize;
                                        bIDDone = (sValue.Length != iColSize);
                                    }
                                }
                            }
                            if (sValue.Trim() != CurRowID.Value.Trim())
                            {
                                bIDMatch = false;
                            }
                        }
                        if (bIDMatch)
                        {
                            bDone = true;
                        }
                        else
                        {
                            iColIndex++;
                        }
                    }
                    if (bDone)
                    {
                        Row CurrentRow = Add();
                        bool bLastCol = false;
                        for (iCol = 0; iCol < SelCol.Count; iCol++)
                        {
                            if (bLastCol)
                            {
                                CurrentRow.AddValue("", 0, 0);
                            }
                            else
                            {
                                iColSize = SelCol[iCol].Size;
                                sValue = CopyFromBuffer(oiCurrentPos, iColSize, (FormatRows.Owner as Format).AllowRaggedLines);
                                iColSize = sValue.Length;
                                sValue = sValue.Trim();
                                CurrentRow.AddValue(sValue, 0, 0);
                                oiCurrentPos += iColSize;
                                if (oiCurrentPos >= oiFileSize || osBuffer[oiCurrentPos] == '\r' || osBuffer[oiCurrentPos] == '\n')
                                {
                                    bLastCol = true;
                                }
                            }
                        }
                    }

                    while (oiCurrentPos < oiFileSize && osBuffer[oiCurrentPos] != '\n')
                    {
                        oiCurrentPos++;
                    }
                    oiCurrentPos++;
                    // Moving the cursor to the end ends the outer loop once the wanted row exists.
                    if (oRows.Count >= iFormatIdentifierRow + 1)
                    {
                        oiCurrentPos = oiFileSize;
                    }
                }
                return Cells[iFormatIdentifierCell, iFormatIdentifierRow];
            }
            catch
            {
                return "";
            }
		}

		/// <summary>
		/// Copies up to iCount characters from iStartPos. Reading past the end raises an exception
		/// that is swallowed, so the characters gathered so far are returned: with text abc, start
		/// 1 and count 5 give bc. Callers rely on a result shorter than iCount to detect the end of
		/// a line or of the text.
		/// </summary>
		protected string CopyFromBuffer(int iStartPos, int iCount, bool AllowRaggedLines)
		{
			StringBuilder sValue = new StringBuilder(iCount);

			try
			{
				for (int index = 1; index <= iCount; index++)
				{
					if (AllowRaggedLines && (osBuffer[iStartPos + index - 1] == '\r' || osBuffer[iStartPos + index - 1] == '\n'))
						break;
					sValue.Append(osBuffer[iStartPos + index - 1]);
				}
			}
			catch
			{
			}
			return sValue.ToString();
		}

        protected void WriteToFile(Stream stream, byte[] data, int dataLength)
        {
            stream.Write(data, 0, dataLength);
        }

		/// <summary>
		/// Writes every row as delimited text. A FileName starting with '|' sends the output to
		/// Data through oaBuffer instead of a file, and a name ending in .xml, in any letter case,
		/// gets an XML declaration line first.
		/// </summary>
		public void WriteFileVarLength()
		{
            try
            {
                SetupSepChar();
                if (this.FileName.StartsWith("|"))
                {
                    WriteFileVarLengthWebService();
                }
                else
                {
                    int index;
                    FileStream OutFile = SetupOutFile();
                    if (FileName.ToUpper().EndsWith(".XML"))
                    {
                        WriteXmlHeader(OutFile);
                    }

                    for (index = 0; index < Count; index++)
                        this.WriteVarLengthRow(OutFile, this.Row[index]);
                    OutFile.Close();
                }
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception Exp)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "WriteFileVarLength", Exp.Message));
            }
		}

        /// <summary>
        /// Sizes oaBuffer from MaxSize, resets FileSize, writes the optional header and every row
        /// through the buffer-growing helpers, then decodes the first FileSize bytes as UTF-8 into
        /// Data. The finally block releases oaBuffer, so BufferOut is null afterwards even when an
        /// exception is thrown.
        /// </summary>
        private void WriteFileVarLengthWebService()
        {
            try
            {
                oaBuffer = new byte[MaxSize];
                FileSize = 0;
                int index;
                if (FileName.ToUpper().EndsWith(".XML"))
                {
                    byte[] headerBytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    Array.Resize<byte>(ref oaBuffer, oaBuffer.Length + headerBytes.Length);
                    foreach (var headerByte in headerBytes)
                    {
                        // The header is written byte by byte into the room added for it
                        // beyond the MaxSize estimate.
                        oaBuffer[FileSize] = headerByte;
                        FileSize++;
                    }
                    // The line ending after the header follows SystemType, like every row.
                    WriteReturn();
                }

                for (index = 0; index < Count; index++)
                    this.WriteVarLengthRow(this.Row[index]);
                Data = Encoding.UTF8.GetString(oaBuffer, 0, FileSize);
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception Exp)
            {
                throw new FormatMapperException(string.Format("{0}: {1}", "WriteFileVarLengthWebService", Exp.Message));
            }
            finally
            {
                oaBuffer = null;
            }
        }

        /// <summary>
        /// The buffer holds the header plus two bytes, enough for the longest line ending
        /// WriteReturn can add.
        /// </summary>
        private void WriteXmlHeader(FileStream OutFile)
        {
            const string header = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            byte[] headerBytes = Encoding.UTF8.GetBytes(header);
            int iRowLength = headerBytes.Length;
            var data = new byte[iRowLength + 2];
            Array.Copy(headerBytes, data, iRowLength);
            iRowLength += WriteReturn(data, iRowLength);
            WriteToFile(OutFile, data, iRowLength);
        }

	    /// <summary>
	    /// Other file types leave ocSepChar as it was.
	    /// </summary>
	    private void SetupSepChar()
	    {
	        switch (FileType)
	        {
	            case FileType.CommaSeparated:
	                ocSepChar = ',';
	                break;
	            case FileType.TabSeparated:
	                ocSepChar = '\t';
	                break;
	            case FileType.UserDelimited:
	                ocSepChar = FieldDelimiter[0];
	                break;
	        }
	    }

        /// <summary>
        /// Writes only columns iStartCol through iStartCol + iNumCols - 1 of each row, padded to
        /// fixed widths or delimited, to a file or to Data for '|' names.
        /// </summary>
        public void WriteFileSaveColRange(int iStartCol, int iNumCols,
			bool bRemove, bool bFixedLength)
		{
			try
			{
				SetupSepChar();
				if (this.FileName.StartsWith("|"))
				{
					WriteFileSaveColRangeWebService(iStartCol, iNumCols, bRemove, bFixedLength);
				}
				else
				{
					int index;
					FileStream OutFile = SetupOutFile();
					for (index = 0; index < Count; index++)
						this.WriteColRangeRow(OutFile, this.Row[index],
							iStartCol, iNumCols, bRemove, bFixedLength);

					OutFile.Close();
				}
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception Exp)
			{
                throw new FormatMapperException(string.Format("{0}: {1}", "WriteFileSaveColRange", Exp.Message));
			}
		}

		/// <summary>
		/// Same buffer handling as WriteFileVarLengthWebService, without the XML header.
		/// </summary>
		public void WriteFileSaveColRangeWebService(int iStartCol, int iNumCols,
			bool bRemove, bool bFixedLength)
		{
			try
			{
				oaBuffer = new byte[MaxSize];
				this.FileSize = 0;
				for (int index = 0; index < Count; index++)
				{
					WriteColRangeRow(this.Row[index], iStartCol, iNumCols,
						bRemove, bFixedLength);
				}
				Data = Encoding.UTF8.GetString(oaBuffer, 0, FileSize);
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception Exp)
			{
                throw new FormatMapperException(string.Format("{0}: {1}", "WriteFileSaveColRangeWebService", Exp.Message));
			}
			finally
			{
				oaBuffer = null;
			}
		}

        /// <summary>
        /// Prepares one cell for delimited output. With EncapsulateCharacters on, a value holding
        /// the separator or quote is marked for quoting, one pair of outer quotes is removed, every
        /// remaining quote is doubled, and the result is wrapped in quotes. Example with ',': a,"b"
        /// becomes "a,""b""" and "x" stays "x". The MaxSize cut counts characters after doubling
        /// but before the outer quotes are added.
        /// </summary>
        private string FormatCellValue(Cell cell)
        {
            bool needQuotes = false;
            string sValue = cell.Value;
            string singleQuote = ocEnCapChar.ToString();
            string doubleQuote = singleQuote + singleQuote;

            if (EncapsulateCharacters)
            {
	            needQuotes = sValue.IndexOf(ocSepChar) >= 0 || // Contains Separator character
		            sValue.IndexOf(ocEnCapChar) >= 0; // Contains Encapsulate character

                if (!string.IsNullOrEmpty(sValue) && sValue.Length > 1)
                {
                    if (sValue[0] == ocEnCapChar && sValue[sValue.Length - 1] == ocEnCapChar)
                    {
                        sValue = sValue.Substring(1, sValue.Length - 2);
                    }
                }
	            sValue = sValue.Replace(singleQuote, doubleQuote);
            }

			// Cells that allow formatting characters keep CR, tab and LF; otherwise, when
			// StripSpecialCharacters is set, CR and tab become spaces and LF is removed.
			if (!cell.AllowTextFormattingCharacters && StripSpecialCharacters)
	        {
		        sValue = sValue.Replace('\r', ' ');
		        sValue = sValue.Replace('\t', ' ');
		        sValue = sValue.Replace("\n", "");
	        }

            int strLen = sValue.Length;
            int iMaxLen = cell.MaxSize;
            if ((strLen > iMaxLen) && (iMaxLen > 0))
            {
                sValue = sValue.Substring(0, iMaxLen);
            }

			if (needQuotes)
			{
				sValue = singleQuote + sValue + singleQuote;
			}

			return sValue;
        }

		/// <summary>
		/// Buffer version for '|' targets. The range is inclusive: start 2 and count 3 cover
		/// columns 2, 3 and 4. With bRemove set, a row is written only when at least one cell in
		/// the range has text. Delimited values get a separator after each cell except the last of
		/// the range.
		/// </summary>
		private void WriteColRangeRow(Row CurrentRow, int iStartCol, int iNumCols,
			bool bRemove, bool bFixedLength)
		{
			bool bWrite = true;
			if (bRemove)
			{
				bWrite = false;
				for(int index=iStartCol;index <= iStartCol + iNumCols - 1;index++)
				{
					if(CurrentRow[index].Value.Length != 0)
					{
						bWrite = true;
					}
				}
				if (bWrite)
				{
					for(int index=iStartCol;index <= iStartCol + iNumCols - 1;index++)
					{
						string sValue;
						if (bFixedLength)
						{
							sValue = this.GetFixedLengthValue(CurrentRow[index].Value,
								CurrentRow[index].MaxSize,
								CurrentRow[index].DataType);
						}
						else
						{
							sValue = FormatCellValue(CurrentRow[index]);
							if (index != iStartCol + iNumCols - 1)
								sValue = sValue + ocSepChar.ToString();
						}
                        this.convertStringToByteArrayAndWriteToBuffer(sValue);
					}
					this.WriteReturn();
				}
			}
		}

		/// <summary>
		/// File version of the same row writer. It formats the range first and sums the UTF-8 byte
		/// counts so the row buffer is sized exactly, plus two bytes for the line ending.
		/// </summary>
		private void WriteColRangeRow(FileStream OutFile, Row CurrentRow, int iStartCol, int iNumCols,
			bool bRemove, bool bFixedLength)
		{
			bool bWrite = true;
			string sValue;
			// Indexed by column number, so it is sized to the whole row even though only the range
			// is filled.
			string[] sCellValues = new string[CurrentRow.Count];

			// Build cell buffer
			int iOffset = 0;
			int iRowLength = 0;
			int iBufferLength = 0;
			if (bRemove)
			{
				bWrite = false;
				for(int index=iStartCol;index <= iStartCol + iNumCols - 1;index++)
				{
					if(CurrentRow[index].Value.Length != 0)
					{
						bWrite = true;
					}
				}
				if (bWrite)
				{
					for(int index=iStartCol;index <= iStartCol + iNumCols - 1;index++)
					{
						if (bFixedLength)
						{
							sValue = GetFixedLengthValue(CurrentRow[index].Value,
								CurrentRow[index].MaxSize,
								CurrentRow[index].DataType);
						}
						else
						{
							sValue = FormatCellValue(CurrentRow[index]);
							if (index != iStartCol + iNumCols - 1)
								sValue = sValue + ocSepChar.ToString();
						}
						
						sCellValues[index] = sValue;
						iBufferLength += System.Text.Encoding.UTF8.GetByteCount(sValue);
					}
					// Add LineFeeds and CRs to get correct buffer size
					byte[] writeBuffer = new byte[iBufferLength + 2];
					for(int index=iStartCol;index <= iStartCol + iNumCols - 1;index++)
					{
						byte[] data = System.Text.Encoding.UTF8.GetBytes(sCellValues[index]);
						foreach (byte b in data)
						{
							writeBuffer[iOffset] = b;
							iOffset++;
							iRowLength++;
						}
					}
					iRowLength += this.WriteReturn(writeBuffer, iOffset);

					WriteToFile(OutFile, writeBuffer, iRowLength);
					writeBuffer = null;
				}
			}
		
		}

		/// <summary>
		/// With bHeaderIncluded, row 0 is padded like the data only if every header value fits its
		/// MaxSize; otherwise it is written as a tab-delimited line and the previous separator is
		/// restored.
		/// </summary>
		public void WriteFileFixedLength(bool bHeaderIncluded)
		{
			try
			{
				SetupSepChar();
				if (this.FileName.StartsWith("|"))
				{
					WriteFileFixedLengthWebService(bHeaderIncluded);
				}
				else
				{
					int index;
					int iFirst;
					FileStream OutFile = SetupOutFile();

					iFirst = 0;
					if (bHeaderIncluded)
					{
						iFirst = 1;
						if (WillColHeadersFit(this.Row[0]))
							WriteFixedLengthRow(OutFile, this.Row[0]);
                        else
                        {
                            char temp = ocSepChar;
                            ocSepChar = '\t';
                            WriteVarLengthRow(OutFile, this.Row[0]);
							// restore separator
							ocSepChar = temp;
                        }
					}
					for (index = iFirst; index < Count; index++)
						this.WriteFixedLengthRow(OutFile, this.Row[index]);
					OutFile.Close();
				}
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception Exp)
			{
                throw new FormatMapperException(string.Format("{0}: {1}", "WriteFileFixedLength", Exp.Message));
			}
		}

		/// <summary>
		/// Buffer version of WriteFileFixedLength for '|' targets, filling oaBuffer and copying it
		/// into Data.
		/// </summary>
		private void WriteFileFixedLengthWebService(bool bHeaderIncluded)
		{
			try
			{
				int iBuffLen = this.MaxSize;

				oaBuffer = new byte[iBuffLen];
				FileSize = 0;


				int index;
				int iFirst;

				iFirst = 0;
				if (bHeaderIncluded)
				{
					iFirst = 1;
				    if (WillColHeadersFit(this.Row[0]))
				        WriteFixedLengthRow(this.Row[0]);
                    else
				    {
                        ocSepChar = '\t';
                        WriteVarLengthRow(this.Row[0]);
				    }
				}
				for (index = iFirst; index < Count; index++)
					this.WriteFixedLengthRow(this.Row[index]);
				Data = Encoding.UTF8.GetString(oaBuffer, 0, FileSize);
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception Exp)
			{
                throw new FormatMapperException(string.Format("{0}: {1}", "WriteFileFixedLengthWebService", Exp.Message));
			}
			finally
			{
				oaBuffer = null;
			}
		}

		/// <summary>
		/// Compares each header's length with its cell MaxSize and stops at the first that is
		/// longer. A MaxSize of 0 fails any non-empty header, and Amount with MaxSize 4 does not
		/// fit.
		/// </summary>
		private bool WillColHeadersFit(Row HdrRow)
		{
			int iCol = 0;
			bool bFit = true;

			while (iCol < HdrRow.Count && bFit)
			{
				int iData = HdrRow[iCol].Value.Length;
				int iMax = HdrRow[iCol].MaxSize;
				if (iData > iMax)
				{
					bFit = false;
				}
				else
				{
					iCol++;
				}
			}
			
			return bFit;
		}

		/// <summary>
		/// Two passes: the first formats each cell, adds a separator after all but the last and
		/// sums UTF-8 bytes, the second copies them into a buffer two bytes larger for the line
		/// ending. Example: cells a and é give a, and é, 4 bytes, so a 6-byte buffer.
		/// </summary>
		private void WriteVarLengthRow(FileStream OutFile, Row CurrentRow)
		{
			int iCol;
			string sValue;
			string[] sCellValues = new string[CurrentRow.Count];

			// Build cell buffer
			int iOffset = 0;
			int iRowLength = 0;
			int iBufferLength = 0;
			for (iCol = 0; iCol < CurrentRow.Count; iCol++)
			{
				sValue = FormatCellValue(CurrentRow[iCol]);
				if (iCol != CurrentRow.Count - 1)
					sValue = sValue + ocSepChar.ToString();

				sCellValues[iCol] = sValue;
				iBufferLength += System.Text.Encoding.UTF8.GetByteCount(sValue);
			}
			// Add LineFeeds and CRs to get correct buffer size
			byte[] writeBuffer = new byte[iBufferLength + 2];
			for(iCol=0;iCol<CurrentRow.Count;iCol++)
			{
				byte[] data = System.Text.Encoding.UTF8.GetBytes(sCellValues[iCol]);
				foreach (byte b in data)
				{
					writeBuffer[iOffset] = b;
					iOffset++;
					iRowLength++;
				}
			}
			// Adding the line-ending count means only filled bytes are written; a one-byte ending
			// leaves the spare byte unsent.
			iRowLength += this.WriteReturn(writeBuffer, iOffset);

            WriteToFile(OutFile, writeBuffer, iRowLength);
			writeBuffer = null;
		}

		/// <summary>
		/// Buffer version: each value and separator is appended through
		/// convertStringToByteArrayAndWriteToBuffer, which grows oaBuffer as needed.
		/// </summary>
		private void WriteVarLengthRow(Row CurrentRow)
		{
			for(int iCol=0;iCol<CurrentRow.Count;iCol++)
			{
				string sValue = FormatCellValue(CurrentRow[iCol]);
                convertStringToByteArrayAndWriteToBuffer(sValue);
				if (iCol != CurrentRow.Count - 1)
                    this.convertStringToByteArrayAndWriteToBuffer(ocSepChar.ToString());
			}

			this.WriteReturn();
		}  
		
		/// <summary>
		/// Each cell is padded or cut to its MaxSize with no separators, so for cells with a
		/// MaxSize above zero the line width in characters is the sum of the sizes; multi-byte
		/// UTF-8 characters make the byte count larger.
		/// </summary>
		private void WriteFixedLengthRow(FileStream OutFile, Row CurrentRow)
		{
			byte[] writeBuffer;
			int iRowLength = 0;
			int iOffset = 0;
			int iBufferLength = 0;
			int iCol;
			string sValue;
			
			string[] sCellValues = new string[CurrentRow.Count];
			
			for (iCol = 0; iCol < CurrentRow.Count; iCol++)
			{
				sValue = GetFixedLengthValue(CurrentRow[iCol].Value,
					CurrentRow[iCol].MaxSize,
					CurrentRow[iCol].DataType);
				sCellValues[iCol] = sValue;
				iBufferLength += System.Text.Encoding.UTF8.GetByteCount(sValue);
			}

			// Add LineFeeds and CRs to get correct buffer size
			writeBuffer = new byte[iBufferLength + 2];
			for (iCol = 0; iCol < CurrentRow.Count; iCol++)
			{
                byte[] data = System.Text.Encoding.UTF8.GetBytes(sCellValues[iCol]);
				
				foreach (byte b in data)
				{
					writeBuffer[iOffset] = b;
					iOffset++;
					iRowLength++;
				}
			}
			iRowLength += this.WriteReturn(writeBuffer, iOffset);

            WriteToFile(OutFile, writeBuffer, iRowLength);
			writeBuffer = null;
		}

		private void WriteFixedLengthRow(Row CurrentRow)
		{
			for(int iCol=0;iCol<CurrentRow.Count;iCol++)
			{
				string sValue = GetFixedLengthValue(CurrentRow[iCol].Value,
					CurrentRow[iCol].MaxSize,
					CurrentRow[iCol].DataType);
                convertStringToByteArrayAndWriteToBuffer(sValue);
			}
			this.WriteReturn();
		}
        
        /// <summary>
        /// Encodes the value as UTF-8 and appends it at FileSize. When it will not fit, oaBuffer
        /// grows by about 5% per step, and by at least one byte, until it does: a 100-byte buffer
        /// goes to 105, and a 10-byte buffer to 11 because 10.5 rounds to 10.
        /// </summary>
        private void convertStringToByteArrayAndWriteToBuffer(string sValue)
		{
            byte[] data = Encoding.UTF8.GetBytes(sValue);
			// check length of the file to ensure it is less than buffer
			if (this.oaBuffer.Length < this.FileSize + data.Length)
			{
				while (this.oaBuffer.Length < this.FileSize + data.Length)
				{
					int newLength = Math.Max(this.oaBuffer.Length + 1, Convert.ToInt32(this.oaBuffer.Length * 1.05));
					Array.Resize<byte>(ref this.oaBuffer, newLength);
				}
			}
            foreach (byte b in data)
			{
				this.oaBuffer[this.FileSize] = b;
				this.FileSize++;
			}
		}

		/// <summary>
		/// Prepares one fixed-width value: CR and tab become spaces and LF is removed, then a
		/// longer value is cut to iMaxSize. Shorter values are padded to iMaxSize, with spaces on
		/// the right for data types 0, 1 and 2 and zeros on the left for any other. Example with
		/// size 5: 42 becomes "42   " for type 0 and 00042 for type 3. A size of 0 or less leaves
		/// the value unchanged.
		/// </summary>
		private string GetFixedLengthValue(string sValue, int iMaxSize, int iDataType)
		{
			// Remove Special Characters
			sValue = sValue.Replace('\r', ' ');
			sValue = sValue.Replace('\t', ' ');
			sValue = sValue.Replace("\n", "");

            int strLen = sValue.Length;
            if ( (strLen > iMaxSize) && (iMaxSize > 0) )
            {
                sValue = sValue.Substring(0, iMaxSize);
            }
            else if (strLen < iMaxSize)
            {
                if (iDataType == 0 || iDataType == 1 || iDataType == 2)
                {
                    sValue = sValue.PadRight(iMaxSize);
                }
                else
                {
                    sValue = sValue.PadLeft(iMaxSize, '0');
                }
            }
            return sValue;
		}

		/// <summary>
		/// Windows writes CR LF, Mac writes CR, and Unix writes LF. The bytes go straight into
		/// oaBuffer, which is grown first when fewer than two bytes are free.
		/// </summary>
		private int WriteReturn()
		{
			int iCount = 0;
			// Resizes to exactly two free bytes so both line-ending bytes fit.
			if (oaBuffer.Length < this.FileSize + 2)
				Array.Resize<byte>(ref this.oaBuffer, this.FileSize + 2);
			if (this.SystemType == SystemType.Windows || this.SystemType == SystemType.Mac)
			{
				oaBuffer[this.FileSize] = 13;
				this.FileSize++;
				iCount++;
			}
			if (this.SystemType == SystemType.Windows || this.SystemType == SystemType.Unix)
			{
				oaBuffer[this.FileSize] = 10;
				this.FileSize++;
				iCount++;
			}
			return iCount;
		}
		/// <summary>
		/// Caller-buffer version: it does no resizing, so the caller must leave room for up to two
		/// bytes at iIndex; it returns how many bytes it wrote.
		/// </summary>
		private int WriteReturn(byte[] Buffer, int iIndex)
		{
			int iCount = 0;
			if (this.SystemType == SystemType.Windows || this.SystemType == SystemType.Mac)
			{
				Buffer[iIndex] = 13;
				iIndex++;
				iCount++;
			}
			if (this.SystemType == SystemType.Windows || this.SystemType == SystemType.Unix)
			{
				Buffer[iIndex] = (byte)10;
				iIndex++;
				iCount++;
			}
			return iCount;
		}

		/// <summary>
		/// With OverWriteFile, FileMode.Create empties an existing file; otherwise
		/// FileMode.OpenOrCreate opens it without truncating. Failures become a
		/// FormatMapperException naming the file.
		/// </summary>
		private FileStream SetupOutFile()
		{
			try
			{
				FileInfo fi = new FileInfo(this.FileName);
				DirectoryInfo di = new DirectoryInfo(fi.DirectoryName);
				if(!di.Exists){
					di.Root.CreateSubdirectory(fi.DirectoryName);
				}
				if (OverWriteFile)
					return new FileStream(this.FileName, FileMode.Create, FileAccess.Write);
				else
					return new FileStream(this.FileName, FileMode.OpenOrCreate, FileAccess.Write);
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception Exp)
			{
                throw new FormatMapperException(string.Format("{0}: {1}: {2}: {3}",
									"SetupOutFile()" ,"Error setting up output file",
                                    this.FileName, Exp.Message));
			}
		}

		/// <summary>
		/// Sends the bytes already in oaBuffer, up to FileSize, to Data or to the file, so the
		/// buffer must be filled before this call.
		/// </summary>
		public void WriteBuffer()
		{
			try
			{
				if (this.FileName.StartsWith("|"))
				{
					Data = System.Text.Encoding.UTF8.GetString(oaBuffer, 0, FileSize);
					
				}
				else
				{
					FileStream OutFile = SetupOutFile();
					OutFile.Seek(0,SeekOrigin.Begin); 
					WriteToFile(OutFile, oaBuffer, FileSize);
					OutFile.Close();
				}
			}
			catch (FormatMapperException)
			{
				throw;
			}
			catch (Exception Exp)
			{
                throw new FormatMapperException(string.Format("{0}: {1}: {2}: {3}",
				                    "WriteBuffer()", "Error writing to file",
                                    this.FileName, Exp.Message));
			}
		}

        // Determine the maximum size of the row and buffer
        protected int MaxSize
        {
            get
            {
                try
                {
                    // Each cell adds its MaxSize, or its text length when MaxSize is 0, plus 3;
                    // each row adds 2, and the sum is raised by 10%. Example: one row with a
                    // MaxSize of 5 and a 0-size cell holding abc gives 8 + 6 + 2 = 16, then 17.6,
                    // rounded to 18. Lengths are in characters, so multi-byte text can exceed this
                    // and the buffer then grows.
                    int iSize = 0;
                    for (int iRow = 0; iRow < this.Count; iRow++)
                    {
                        int iCol;
                        int iColSize;
                        Row Rw = this.Row[iRow];
                        for (iCol = 0; iCol < Rw.Count; iCol++)
                        {
                            iColSize = Rw[iCol].MaxSize;
                            if (iColSize == 0)
                            {
                                iColSize = Rw[iCol].Value.Length;
                            }
                            iSize = iSize + iColSize + 1 + 2;
                        }
                        iSize = iSize + 2;
                    }
                    iSize = Convert.ToInt32(iSize * 1.1);
                    return iSize;
                }
                catch (FormatMapperException)
                {
                    throw;
                }
                catch (Exception Exp)
                {
                    throw new FormatMapperException(string.Format("{0}: {1}", "get_MaxSize", Exp.Message));
                }
            }
        }

		protected void SetTransIndex(int iIndex)
		{
			if (iIndex >= 0 && iIndex < oTrans.Count)
			{
				oiTransIndex = iIndex;
			}
			else
			{
				throw new FormatMapperException("Invalid transaction index");
			}
		}

		/// <summary>
		/// The new transaction becomes current.
		/// </summary>
		public void AddTrans()
		{
			oTrans.Add();
			oiTransIndex = oTrans.Count - 1;
		}

		/// <summary>
		/// Also marks every row as belonging to no transaction.
		/// </summary>
		public void ClearTrans()
		{
			oTrans.Clear();
			oiTransIndex = -1;
			for (int i = 0; i < oRows.Count; i++)
			{
				this.Row[i].TransactionIndex = -1;
			}
		}

		public int TransCount
		{
			get {return oTrans.Count ;}
		}

		protected int GetStartRow()
		{
			if (oiTransIndex >= 0)
			{
				return oTrans[oiTransIndex].StartRow;
			}
			else
				return -1;
		}
		
		protected void SetStartRow(int iRow)
		{
			if (oiTransIndex >= 0)
			{
				oTrans[oiTransIndex].StartRow = iRow;
			}
		}

		protected int GetEndRow()
		{
			if (oiTransIndex >= 0)
			{
				return oTrans[oiTransIndex].EndRow;
			}
			else
				return -1;
		}
		
		protected void SetEndRow(int iRow)
		{
			if (oiTransIndex >= 0)
			{
				oTrans[oiTransIndex].EndRow = iRow;
			}
		}


		/// <summary>
		/// Inclusive count: a range from 3 to 7 holds 5 items.
		/// </summary>
		public int TranItemCount
		{
			get
			{
				if (oiTransIndex >= 0)
				{
					return oTrans[oiTransIndex].EndRow - oTrans[oiTransIndex].StartRow + 1;
				}
				else
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Item numbers are offsets from the transaction's start row: with StartRow 3, item 2 sets
		/// CurrentRow to 5, and GetItemIndex turns it back into 2.
		/// </summary>
		protected void SetItemIndex(int iNum)
		{
			if (oiTransIndex >= 0)
			{
		 		oTrans[oiTransIndex].CurrentRow = oTrans[oiTransIndex].StartRow + iNum;
			}
		}

		protected int GetItemIndex()
		{
			if (oiTransIndex >= 0)
			{
				return oTrans[oiTransIndex].CurrentRow - oTrans[oiTransIndex].StartRow;
			}
			else
				return 0;
		}

		/// <summary>
		/// Returns the first row of the current transaction, or null when none is current or its
		/// start is negative.
		/// </summary>
		public Row HeaderRow
		{
			get
			{
				if (oiTransIndex >= 0 && oTrans[oiTransIndex].StartRow >= 0)
				{
					return this.Row[oTrans[oiTransIndex].StartRow];
				}
				else
					return null;
			}
		}

		/// <summary>
		/// Returns an empty string when the row or column is at or past the end instead of
		/// throwing.
		/// </summary>
		public string GetCells(int iCol, int iRow)
		{
			if (iRow < this.Count && iCol < this.Row[iRow].Count)
				return this.Row[iRow].CellValue[iCol];
			else
				return "";
		}

		/// <summary>
		/// Guesses the layout from the first line only, up to its first CR. Four or more commas or
		/// tabs mean delimited, with commas chosen only when they outnumber tabs; fewer than four
		/// of each means fixed length. Example: a,b,c,d,e gives CommaSeparated and a,b,c gives
		/// FixedLength. Text without any CR gives Undefined.
		/// </summary>
		public FileType AnalyzeFile()
		{
			FileType iType = FileType.Undefined;
			int index;
			int iCommaCount;
			int iTabCount;
			bool bEnd;

			this.BufferFile();

			index = 0;
			bEnd = false;
			while (index < oiFileSize && !bEnd)
			{
				if (osBuffer[index] == '\r')
				{
					bEnd = true;
				}
				else
				{
					index++;
				}
			}
			iCommaCount = 0;
			iTabCount = 0;

			if (bEnd)
			{
				for (int i = 0; i < index; i++)
				{
					if (osBuffer[i] == ',') iCommaCount++;
					else if (osBuffer[i] == '\t') iTabCount++;
				}
				if (iCommaCount < 4 && iTabCount < 4)
				{
					iType = FileType.FixedLength;
				}
				else
				{
					if (iCommaCount > iTabCount)
					{
						iType = FileType.CommaSeparated;
					}
					else
					{
						iType = FileType.TabSeparated;
					}
				}
			}
			oaBuffer = null;
			return iType;
		}
		
		/// <summary>
		/// Prepends the matching header row's cells to each item row. The ID is read before any
		/// insertion, so iItemFileIDCol refers to the item file's own columns. With
		/// bContainsHeaderRow, item row 0 is paired with header row 0; a search result below zero
		/// leaves the row unchanged.
		/// </summary>
		public void CombineHeaderFile(File HeaderFile, int iItemFileIDCol, int iHeaderFileIDCol, bool bContainsHeaderRow)
		{
			int iRow;
			int iHeaderRow;
			int iCol;

			for (iRow = 0; iRow < this.Count; iRow++)
			{
				Row CurrentRow = this.Row[iRow];
				string sID = CurrentRow.CellValue[iItemFileIDCol];
				if (bContainsHeaderRow && iRow == 0)
				{
					iHeaderRow = 0;
				}
				else
				{
					iHeaderRow = HeaderFile.SearchColumns(iHeaderFileIDCol, sID, true);
				}
				if (iHeaderRow >= 0)
				{
					Row HeaderRow = HeaderFile[iHeaderRow];
					for (iCol = 0; iCol < HeaderRow.Count; iCol++)
					{
						// Each header value is copied into a new Cell, so the item row holds no
						// cell objects from the header file.
						Cell CurrentCell = new Cell();
						CurrentCell.Value = HeaderRow.CellValue[iCol];
						CurrentRow.Insert(CurrentCell, iCol);
					}
				}
			} 
		}
	}
}
