/*
 * Collects mapped transactions into one shared output file and then writes it out as XML, JSON,
 * fixed-length or delimited text. The first SetTransaction after a write creates the shared oFile
 * and resets the counters, and each call passes its transaction to the chosen ExportFormat.
 * WriteFile finishes the format, picks a writer from the file type, and always clears oFile, so
 * the next SetTransaction starts a new file. The XML and JSON writers walk the flat list of file
 * rows in order, recursing into rows whose format definition sits under the current row;
 * oRowStack, and for XML _xmlSequencedNodeCounts, are shared across that recursion.
 * Format-specific setup is read from the ExportFormat node of the format document, where this
 * collection's event handlers are also passed to the format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Obdalia.Pub.Map;
using TCXMLAPI;
using static Obdalia.Int.Platform.FormatMapper.FormatMapperEventArgs;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    ///     Implementation class for generating export files based on format mappings.
    /// </summary>
    public class ExportFormats : Formats
    {
        /// <summary>
        ///     Total number of transactions.
        /// </summary>
        protected int oiNumTrans;

        /// <summary>
        ///     String with document placeholders. Used to implement header repetition among documents.
        /// </summary>
        public string MainData = "";

        /// <summary>
        ///     String with document placeholders. Used to implement header repetition among documents.
        /// </summary>
        public string DetailData = "";

        /// <summary>
        ///     Override that adds a new Export Format.
        /// </summary>
        /// <param name="FormatType">Export Format</param>
        /// <returns>Export Format</returns>
        public override Format Add(string FormatType)
        {
            // The FormatType argument is not used. A format added through this override is always
            // an ExportFormat that points back to this collection, which the ExportFormat casts
            // elsewhere in the class depend on.
            var oTemp = new ExportFormat(this);
            oFormats.Add(oTemp);
            return oTemp;
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public ExportFormats() : base()
        {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="Owner">Reference to TC Framework</param>
        public ExportFormats(TcFrameworkInterface Owner) : base(Owner)
        {
        }

        /// <summary>
        /// Maps the file-row index where a qualifier child row was written out of order to the
        /// number of extra rows that write consumed. When the main walk reaches that row again, it
        /// can jump past it. Cleared at the start of every WriteXml.
        /// </summary>
        private Dictionary<int, int> _xmlSequencedNodeCounts = new Dictionary<int, int>();
        /// <summary>
        /// Holds the indices of rows being written, from the outermost call to the current one.
        /// WriteJsonRow and WriteXmlRow push on entry and pop on a normal return. Each writer
        /// clears it before its walk.
        /// </summary>
        private Stack<int> oRowStack = new Stack<int>();

        /// <summary>
        ///     Add a transaction (document) to the export file. If the file has not been initialized it will be
        ///     initialized using the specified format mapping.
        /// </summary>
        /// <param name="Mapper">Document mapping</param>
        /// <param name="FormatIndex">The Format to use</param>
        /// <param name="sFileExt">File assume this extension</param>
        /// <param name="iNumTrans">Number of the transaction being written to file</param>
        public void SetTransaction(ITokenMapper Mapper, int FormatIndex, string sFileExt, int iNumTrans)
        {
            // Same as the full overload with the consolidation flag off.
            SetTransaction(Mapper, FormatIndex, sFileExt, iNumTrans, false);
        }

        /// <summary>
        ///     Add a transaction (document) to the export file. If the file has not been initialized it will be
        ///     initialized using the specified format mapping.
        /// </summary>
        /// <param name="Mapper">Document mapping</param>
        /// <param name="FormatIndex">The Format to use</param>
        /// <param name="sFileExt">File assume this extension</param>
        /// <param name="iNumTrans">Number of the transaction being written to file</param>
        /// <param name="bIsConsolidated">Is this a consolidation of multiple orders</param>
        public void SetTransaction(ITokenMapper Mapper, int FormatIndex, string sFileExt, int iNumTrans, bool bIsConsolidated = false)
        {
            // FormatIndex chooses which ExportFormat receives this transaction. The consolidation
            // flag is set on every call, before the transaction is processed, so it reflects the
            // latest call and not only the first one.
            ExportFormat oCurrFormat = (ExportFormat)Format[FormatIndex];
            oCurrFormat.IsConsolidated = bIsConsolidated;

            // oFile is null before the first transaction and again after each WriteFile, which
            // nulls it in its finally block. So this branch starts a new output file. The format
            // chosen on this call fixes the file type, delimiter and FormatIndex for every later
            // transaction until the file is written.
            if ((oFile == null))
            {
                oFile = new File();
                oFile.FileType = ((ExportFormat)Format[FormatIndex]).FileSep;
                oFile.FieldDelimiter = Format[FormatIndex].FieldDelimiter;
                oFile.FormatIndex = FormatIndex;
                oFile.SystemType = SystemType;
                // The header-repetition strings and the running counters are reset so nothing from
                // the previous file carries over. Only the counters of the format used on this
                // first call are reset.
                MainData = "";
                DetailData = "";
                oCurrFormat.oiNumItems = 0;
                oCurrFormat.oiPackIndex = 0;
                oCurrFormat.oiPackCount = 0;
                oCurrFormat.oiOrderIndex = 0;
                oCurrFormat.oiOrderCount = 0;
                oCurrFormat.oiTareIndex = 0;
                oCurrFormat.oiTareCount = 0;
                oCurrFormat.oiNumTrans = 0;
                oiNumTrans = 0;
            }

            // The mapper's list-value behaviour follows this collection's UseEDIListValues
            // setting. It is set before the format reads any values through the mapper.
            Mapper.UseListValues = UseEDIListValues;
            oCurrFormat.SetTransaction(Mapper, sFileExt, iNumTrans);
            // Transaction-level calculations run once per added transaction. File-level
            // calculations run only once, in WriteFile.
            oCurrFormat.ProcessFileCalculations(FileCalculationType.Transaction);
        }

        /// <summary>
        ///     Access to the number of transactions.
        /// </summary>
        public int NumTrans
        {
            // Reset to 0 whenever a new file is started in SetTransaction.
            get { return oiNumTrans; }
        }

        /// <summary>
        ///     Coordinates the actual writing of the file.
        /// </summary>
        /// <param name="sFileName">Output filename</param>
        /// <returns></returns>
        public string WriteFile(string sFileName)
        {
            // The finally block discards oFile on every exit path, including early returns and
            // exceptions. A failed write therefore never leaves its rows in place for the next
            // file.
            try
            {
                SecondFileName = "";
                // No transaction has been added since the last write. Nothing is written, "" is
                // returned, and SecondFileName stays empty.
                if ((oFile == null))
                {
                    return "";
                }

                // The format used is the one stored on oFile by the first SetTransaction of this
                // file, not necessarily the one used by the latest transaction.
                ExportFormat oCurrFormat = (ExportFormat)Format[oFile.FormatIndex];
                // EOF runs before the filename is checked. With an empty name the format is still
                // finished, the rows are still dropped by the finally block, and "" is returned.
                oCurrFormat.EOF();

                // An empty filename means no output file is written.
                if (sFileName.Length == 0)
                {
                    return "";
                }

                oFile.FileName = sFileName;

                // Packing-list output keeps special characters. Packing-list and bar-code output
                // are written without encapsulation; every other type gets both treatments.
                oFile.StripSpecialCharacters = oCurrFormat.Owner.BSPType != BspType.PackingList;
                oFile.EncapsulateCharacters = oCurrFormat.Owner.BSPType != BspType.PackingList
                                              && oCurrFormat.Owner.BSPType != BspType.BarCode;

                // File-level calculations run after EOF and before any writer, so their results
                // are part of the written rows.
                oCurrFormat.ProcessFileCalculations(FileCalculationType.File);

                // XML and JSON return here. Split files do not apply to them, and MainData
                // receives the whole serialized document.
                if (oFile.FileType == FileType.Xml)
                {
                    WriteXml();
                    MainData = oFile.Data;
                    return sFileName;
                }
                else if (oFile.FileType == FileType.JSON)
                {
                    WriteJson();
                    // JToken.ToString produces indented JSON text, which is what MainData holds
                    // for JSON output.
                    MainData = oFile.JData.ToString();
                    return sFileName;
                }

                int iDotIndex;
                // A column-based format with SplitFile writes the header columns to sFileName and
                // the item columns to a companion file whose name gets a "_detail" suffix.
                if ((oCurrFormat.FormatType == FormatType.ColumnBased) && (oCurrFormat.SplitFile))
                {
                    // The suffix goes before the last dot. For example, "orders.txt" becomes
                    // "orders_detail.txt", and "orders" with no dot becomes "orders_detail".
                    iDotIndex = sFileName.LastIndexOf(".");
                    if (iDotIndex == -1)
                    {
                        SecondFileName = string.Format("{0}_detail", sFileName);
                    }
                    else
                    {
                        SecondFileName = string.Format("{0}_detail{1}", sFileName.Substring(0, iDotIndex), sFileName.Substring(iDotIndex));
                    }

                    // Fixed-length output is written by column width, while other types use the
                    // delimiter.
                    bool bUseLength = false;
                    if (oCurrFormat.FileSep == FileType.FixedLength)
                    {
                        bUseLength = true;
                    }

                    // The header range starts at column 0. The detail range starts at
                    // HeaderFile_ColCount, so the two writes cover adjacent column blocks of the
                    // same rows.
                    oFile.WriteFileSaveColRange(0, oCurrFormat.HeaderFile_ColCount, true, bUseLength);
                    MainData = oFile.Data;

                    // FileName is switched before the second write so the detail columns go to the
                    // companion file. oFile.Data then holds the detail text, which DetailData
                    // captures.
                    oFile.FileName = SecondFileName;
                    oFile.WriteFileSaveColRange(oCurrFormat.HeaderFile_ColCount, oCurrFormat.ItemFile_ColCount, true, bUseLength);
                    DetailData = oFile.Data;
                }
                else if (oCurrFormat.FileSep == FileType.FixedLength)
                {
                    // A header line is written only when the format includes headers and is
                    // column-based.
                    oFile.WriteFileFixedLength(((oCurrFormat.HeaderIncluded) &&
                                                (oCurrFormat.FormatType == FormatType.ColumnBased)));
                    MainData = oFile.Data;
                }
                else
                {
                    // All other file types fall through to delimited, variable-length output.
                    oFile.WriteFileVarLength();
                    MainData = oFile.Data;
                }
            }
            finally
            {
                // Clearing oFile marks the file as finished, so the next SetTransaction builds a
                // new one.
                oFile = null;
            }

            // Only the split, fixed-length and delimited paths reach this line, because every
            // other path returns inside the try.
            return sFileName;
        }

        /// <summary>
        /// write the json format as specified in the Json Export Format Mapping
        /// </summary>
        public void WriteJson()
        {
            try
            {
                // This object becomes the document root. A row whose definition has index 0 writes
                // its columns straight into it instead of nesting.
                JObject jdata = new JObject();

                int i = 0;
                // The row stack is emptied so leftovers from an earlier failed write do not remain
                // on it.
                oRowStack.Clear();
                // WriteJsonRow moves i by reference to the last row it consumed through recursion.
                // The i++ then lands on the first row not yet written, and that row starts a new
                // walk under the same root.
                while (i < oFile.Count)
                {
                    WriteJsonRow(jdata, ref i);
                    i++;
                }

                oFile.JData = jdata;
            }
            catch (FormatMapperException)
            {
                // A FormatMapperException is passed on unchanged to keep its row-level message.
                // Any other exception is wrapped with this method's name and keeps the original as
                // the inner exception.
                throw;
            }
            catch (Exception oEx)
            {
                throw new FormatMapperException(string.Format("Error in {0}. Message: [{1}].", nameof(WriteJson) + "()", oEx.Message), oEx);
            }
        }

        /// <summary>
        /// write a row from the json export mapping 
        /// </summary>
        /// <param name="jData">the json container to append the new object to</param>
        /// <param name="iRowIndex">the row id</param>
        /// <returns></returns>
        private bool WriteJsonRow(JContainer jData, ref int iRowIndex)
        {
            // Becomes true once this row or any row nested under it adds a property or array
            // element, or is kept because empty values are allowed. The caller uses it to prune
            // empty containers.
            bool bAnyValues = false;
            // Set by the sibling-walk below when the next row does not belong under this one.
            bool bStopRecursion = false;

            Row oCurrFileRow = oFile.Row[iRowIndex];
            var oCurrFormat = (ExportFormat)Format[oFile.FormatIndex];
            // The file row only stores values. Its FormatRowIndex selects the definition that
            // gives the name, type, columns and nesting rules.
            Columns oCurrFormatRow = oCurrFormat.Rows[oCurrFileRow.FormatRowIndex];
            // Pushed here and popped just before the normal return, so the stack follows the
            // recursion depth.
            oRowStack.Push(iRowIndex);

            try
            {
                JObject rowObject = null;
                JArray arrayIfParentIsLoop = null;
                bool parentIsLoop = false;

                // Index 0 is the first row definition of the format. Its values go directly into
                // the object passed in instead of a new nested object.
                if (oCurrFormatRow.Index == 0)
                {
                    // first row will always go at the json root object
                    if ((oCurrFormatRow.RowType == RowTypes.StartOfFile) || (oCurrFormatRow.RowType == RowTypes.StartOfTransaction))
                    {
                        // The cast requires jData to be a JObject. At the top level it is the root
                        // object built in WriteJson.
                        rowObject = (JObject)jData;
                    }
                    else
                    {
                        // Any other row type at index 0 fails, and the failure is wrapped below
                        // with the row index and name.
                        throw new Exception("First row definition must be either StartOfFile or StartOfTransaction");
                    }
                }
                else
                {
                    // Every other row gets its own object. Where that object is attached depends
                    // on the branches below.
                    rowObject = new JObject();
                }


                // In a single-transaction document, a transaction row that is not the first
                // definition becomes a property named after the row. This case takes precedence
                // over the sibling-of-loop handling.
                if (oCurrFormat.SingleTransactionDocument && oCurrFormatRow.RowType == RowTypes.StartOfTransaction)
                {
                    if (oCurrFormatRow.Index != 0)
                    {
                        JProperty child = new JProperty(oCurrFormatRow.Name, rowObject);
                        jData.Add(child);
                    }
                }
                else if (oCurrFormatRow.SiblingOfLoop)
                {
                    // sibling object of a loop --> needs to be inside an array
                    if (((JObject)jData)[oCurrFormatRow.Name] == null)
                    {
                        // Repeated rows that share a name share one array property on the parent.
                        // The first occurrence creates the array and later ones reuse it. For
                        // example, three Item rows under one order give "Item": [ {...}, {...},
                        // {...} ].
                        arrayIfParentIsLoop = new JArray();
                        JProperty child = new JProperty(oCurrFormatRow.Name, arrayIfParentIsLoop);
                        jData.Add(child);
                    }
                    else
                    {
                        arrayIfParentIsLoop = (((JObject)jData)[oCurrFormatRow.Name] as JArray);
                    }

                    // A Loop row with exactly one column, whose title is empty or equal to the row
                    // name, is a list of plain values. Its cell goes into the array directly,
                    // giving "Tag": ["a","b"] rather than an object per occurrence. In that case
                    // rowObject is not attached to the tree.
                    if ((oCurrFormatRow.RowType == RowTypes.Loop) && (oCurrFormatRow.Count == 1) &&
                        ((oCurrFormatRow[0].Title == "") || (oCurrFormatRow[0].Title == oCurrFormatRow.Name)))
                    {
                        parentIsLoop = true;
                    }
                    else
                    {
                        // Otherwise each occurrence adds its own object to the shared array.
                        arrayIfParentIsLoop.Add(rowObject);
                    }
                }
                else if (oCurrFormatRow.Index != 0)
                {
                    // An ordinary nested row becomes a property named after the row, holding the
                    // row's object.
                    JProperty child = new JProperty(oCurrFormatRow.Name, rowObject);
                    jData.Add(child);
                }

                // For a plain-value list, only column 0 is considered.
                if (parentIsLoop)
                {
                    // The single cell is added when empty values are allowed for the whole format
                    // or for this column, or when the cell has text.
                    if (oCurrFormat.IncludeEmptyColumnValues ||
                        oCurrFormatRow[0].IncludeEmptyValues ||
                        (oCurrFileRow.CellValue[0].Length > 0))
                    {
                        arrayIfParentIsLoop.Add(WriteJSONColumn(oCurrFormatRow, oCurrFileRow, 0));
                        bAnyValues = true;
                    }
                }
                else
                {
                    // Each column becomes a property of the row object, named by the column title.
                    for (int i = 0; i < oCurrFormatRow.Count; i++)
                    {
                        // The same inclusion rule applies per column: empty cells are left out
                        // unless the format-wide flag or the column's own flag keeps them.
                        if (oCurrFormat.IncludeEmptyColumnValues ||
                            oCurrFormatRow[i].IncludeEmptyValues ||
                            (oCurrFileRow.CellValue[i].Length > 0))
                        {
                            // WriteJSONColumn chooses the JSON value type from the column's data
                            // type.
                            rowObject.Add(new JProperty(oCurrFormatRow[i].Title, WriteJSONColumn(oCurrFormatRow, oCurrFileRow, i)));
                            bAnyValues = true;
                        }
                    }
                }

                // Following rows are taken as descendants of this row while they belong under it.
                // When the loop stops, iRowIndex is left on the last consumed row, so the caller
                // resumes after this subtree.
                while (!bStopRecursion && (iRowIndex + 1) < oFile.Count)
                {
                    Row oNextRow = oFile.Row[iRowIndex + 1];
                    Columns oNextFormatRow = oCurrFormat.Rows[oNextRow.FormatRowIndex];

                    // A row whose definition names this row as its parent always nests, whatever
                    // its type. This check runs before the type rules and is repeated for each
                    // following row.
                    if (oNextFormatRow.ChildOf == oCurrFormatRow.Index)
                    {
                        iRowIndex++;
                        bAnyValues |= WriteJsonRow(rowObject, ref iRowIndex);
                        continue; // jump to bottom of while loop to check if we should keep going
                    }
                    
                    // The continue statements inside the switch continue the while loop. Setting
                    // bStopRecursion ends it without advancing iRowIndex.
                    switch (oCurrFormatRow.RowType)
                    {
                        case RowTypes.Undefined:
                            bStopRecursion = true;
                            continue;
                        case RowTypes.Child:
                            bStopRecursion = true;
                            continue;
                        case RowTypes.StartOfFile:
                            // A file-level row takes following EndOfFile, Loop and
                            // StartOfTransaction rows as children even without a parent link. Any
                            // other type ends it.
                            if ((oNextFormatRow.RowType == RowTypes.EndOfFile)
                                || (oNextFormatRow.RowType == RowTypes.Loop)
                                || (oNextFormatRow.RowType == RowTypes.StartOfTransaction))
                            {
                                iRowIndex++;
                                bAnyValues |= WriteJsonRow(rowObject, ref iRowIndex);
                            }
                            else
                            {
                                bStopRecursion = true;
                            }
                            continue;
                        case RowTypes.EndOfFile:
                            bStopRecursion = true;
                            continue;
                        case RowTypes.StartOfTransaction:
                            // A transaction row takes following SubHeader, Loop and
                            // EndOfTransaction rows. Any other type ends it.
                            if ((oNextFormatRow.RowType == RowTypes.SubHeader)
                                || (oNextFormatRow.RowType == RowTypes.Loop)
                                || (oNextFormatRow.RowType == RowTypes.EndOfTransaction))
                            {
                                iRowIndex++;
                                bAnyValues |= WriteJsonRow(rowObject, ref iRowIndex);
                            }
                            else
                            {
                                bStopRecursion = true;
                            }
                            continue;
                        case RowTypes.EndOfTransaction:
                            bStopRecursion = true;
                            continue;
                        case RowTypes.SubHeader:
                            bStopRecursion = true;
                            continue;
                        case RowTypes.Loop:

                            // Loop levels decide nesting. Take levels 1, 2, 2, 1: the first row
                            // takes the second row, which stops at the third because it has the
                            // same level. Back in the first row, the third row is deeper, so it is
                            // taken too. The fourth row, at the same level as the first, ends it.
                            if (oNextFormatRow.RowType == RowTypes.Loop)
                            {
                                if (oNextRow.LoopLevel == oCurrFileRow.LoopLevel)
                                {
                                    bStopRecursion = true;
                                    continue;
                                }
                                else if (oNextRow.LoopLevel < oCurrFileRow.LoopLevel)
                                {
                                    bStopRecursion = true;
                                    continue;
                                }
                                else
                                {
                                    iRowIndex++;
                                    bAnyValues |= WriteJsonRow(rowObject, ref iRowIndex);
                                    continue;
                                }
                            }
                            else if (oNextFormatRow.RowType == RowTypes.SubLoop)
                            {
                                // A SubLoop directly after a Loop row is always nested under it.
                                iRowIndex++;
                                bAnyValues |= WriteJsonRow(rowObject, ref iRowIndex);
                                continue;
                            }
                            else
                            {
                                bStopRecursion = true;
                                continue;
                            }

                        case RowTypes.SubLoop:
                            bStopRecursion = true;
                            continue;
                    }
                }

                // Remove empty occurances containers and empty arrays
                if (!bAnyValues)
                {
                    // This row and everything under it produced nothing, so its container is
                    // pruned unless the row keeps empty values. In the plain-value case a kept row
                    // counts as having values so that its ancestors stay.
                    if (parentIsLoop)
                    {

                        if (!oCurrFormatRow.IncludeEmptyValues)
                        {
                            if (rowObject.Parent != null)
                            {
                                // Removes the detached row object only if it has been attached to
                                // a parent.
                                rowObject.Remove();
                            }
                        }
                        else
                        {
                            bAnyValues = true;
                        }
                    }
                    else if (rowObject.Parent == null)
                    {
                        // The root object is kept even when it holds no values.
                    }
                    else if (((JContainer)rowObject.Parent).Type == JTokenType.Array)
                    {
                        // An occurrence object inside an array is removed on its own. The array is
                        // dealt with below.
                        rowObject.Remove();
                    }
                    else
                    {
                        // An object held by a named property is removed together with its
                        // property, so the parent loses the key entirely, unless the row keeps
                        // empty values.
                        if (!oCurrFormatRow.IncludeEmptyValues)
                        {
                            ((JContainer)rowObject.Parent).Remove();
                        }
                        else
                        {
                            bAnyValues = true;
                        }
                    }

                    // An array left empty by this pruning is removed with its property, so no
                    // "Name": [] remains. When the row keeps empty values, bAnyValues is forced
                    // true so that ancestors are not pruned.
                    if (!oCurrFormatRow.IncludeEmptyValues)
                    {
                        if (arrayIfParentIsLoop?.Count == 0)
                        {
                            ((JContainer)arrayIfParentIsLoop.Parent).Remove();
                        }
                    }
                    else
                    {
                        //Include empty values flag is set to true, don't drop the array element even if there are no children 
                        bAnyValues = true;
                    }
                }


                // The pop happens only on a normal return. An exception leaves the stack as it is
                // until the next writer clears it.
                oRowStack.Pop();
                return bAnyValues;
            }
            catch (Exception oEx)
            {
                // Every exception is wrapped here, including one already wrapped by a nested call.
                // A failure deep in the tree therefore carries one layer of row index and name for
                // each level it passes through.
                throw new FormatMapperException(string.Format("Error in {0}. Row Index: {1}. Row Name: {2}. Message: [{3}].",
                    nameof(WriteJsonRow) + "()",
                    iRowIndex, oCurrFormatRow.Name, oEx.Message), oEx);
            }
        }

        /// <summary>
        /// convert a column from the table into a json value 
        /// </summary>
        /// <param name="oCurrFormatRow">the row definition from the json export mapping </param>
        /// <param name="oCurrFileRow">the value of the current row from the table </param>
        /// <param name="index">the index of the column within the row </param>
        /// <returns></returns>
        public JValue WriteJSONColumn(Columns oCurrFormatRow, Row oCurrFileRow, int index)
        {
            // Starts as null. Any data type or list or boolean subtype not handled below produces
            // a JSON null.
            object columnValue = null;
            // NullIfEmpty is checked before all type handling, so an empty numeric cell becomes
            // null instead of 0.
            if (oCurrFormatRow[index].NullIfEmpty && string.IsNullOrEmpty(oCurrFileRow.CellValue[index]))
            {
                columnValue = null;
            }
            else if (oCurrFormatRow[index].Quoted)
            {
                // Quoted columns are always written as strings, whatever their data type. For
                // example, "00123" keeps its leading zeros.
                columnValue = oCurrFileRow.CellValue[index];
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.StringType)
            {
                columnValue = oCurrFileRow.CellValue[index];
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.CodeType)
            {
                columnValue = oCurrFileRow.CellValue[index];
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.StringListType)
            {
                columnValue = oCurrFileRow.CellValue[index];
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.TextType)
            {
                columnValue = oCurrFileRow.CellValue[index];
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.ListType)
            {
                // List values: date, month, week and time subtypes pass through as text.
                // CurrentDateTime is parsed with DateTime.TryParse and becomes a JSON date. Text
                // that does not parse leaves null.
                switch (oCurrFormatRow[index].SubType)
                {
                    case (int)DataSubTypes.UniverseDateSubtype:
                    case (int)DataSubTypes.MonthSubtype:
                    case (int)DataSubTypes.WeekSubType:
                    case (int)DataSubTypes.TimeHHMMSubType:
                        columnValue = oCurrFileRow.CellValue[index];
                        break;
                    case (int)DataSubTypes.CurrentDateTimeSubtype:
                        if (DateTime.TryParse(oCurrFileRow.CellValue[index], out DateTime dateVal))
                        {
                            columnValue = dateVal;
                        }
                        break;
                    case (int)DataSubTypes.LongDoubleSubType:
                    case (int)DataSubTypes.FormatedDateSubtype:
                        // These two subtypes are parsed as whole numbers. Text such as "12.5" or
                        // "" does not parse and yields null, not 0.
                        if (int.TryParse(oCurrFileRow.CellValue[index], out int tempVal))
                        {
                            columnValue = tempVal;
                        }
                        break;
                }
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.IntegerType)
            {
                // Integers that do not parse fall back to 0, unlike the list subtypes above. For
                // example, "abc" and "" both become 0 unless NullIfEmpty applies first.
                if (int.TryParse(oCurrFileRow.CellValue[index], out int tempVal))
                {
                    columnValue = tempVal;
                }
                else
                {
                    columnValue = 0;
                }
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.BarCodeType)
            {
                columnValue = oCurrFileRow.CellValue[index];
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.NumberType ||
                     oCurrFormatRow[index].DataType == (int)DataTypes.CurrencyType ||
                     oCurrFormatRow[index].DataType == (int)DataTypes.DecimalType)
            {
                // Number, currency and decimal cells are parsed as double using the current
                // culture. Text that does not parse becomes 0.0.
                if (double.TryParse(oCurrFileRow.CellValue[index], out double tempVal))
                {
                    columnValue = tempVal;
                }
                else
                {
                    columnValue = 0.0;
                }
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.BooleanType)
            {
                // The cell is first converted to a bool and then shaped by subtype. Numeric gives
                // -1 or 0, OneZero gives 1 or 0, Boolean gives JSON true or false, UpperTF gives
                // "TRUE" or "FALSE", and Universe gives "True" or "False".
                bool bValue = Obdalia.Pub.Map.Conversions.StrToBool(oCurrFileRow.CellValue[index]);
                switch (oCurrFormatRow[index].SubType)
                {
                    case (int)DataSubTypes.NumericSubtype:
                        columnValue = bValue ? -1 : 0;
                        break;
                    case (int)DataSubTypes.OneZeroSubType:
                        columnValue = bValue ? 1 : 0;
                        break;
                    case (int)DataSubTypes.BooleanSubType:
                        columnValue = bValue;
                        break;
                    case (int)DataSubTypes.UpperTFSubType:
                        columnValue = bValue.ToString().ToUpper();
                        break;
                    case (int)DataSubTypes.UniverseBooleanSubtype:
                        columnValue = bValue ? "True" : "False";
                        break;
                }
            }
            else if (oCurrFormatRow[index].DataType == (int)DataTypes.DateType)
            {
                // Date columns are passed through unchanged as text. Only the CurrentDateTime list
                // subtype is parsed into a date.
                columnValue = oCurrFileRow.CellValue[index];
            }

            // JValue takes its token type from the runtime type of the value: string, integer,
            // float, boolean, date, or null when nothing was set.
            return new JValue(columnValue);
        }



        /// <summary>
        ///     Writes Xml file specifying the root and all occurance tags from WriteXMLRow()
        /// </summary>
        public void WriteXml()
        {
            // The XML is built in memory so WriteXmlRow can cut empty elements off the end of the
            // stream. UTF8Encoding(false) writes no byte order mark.
            MemoryStream oStream = new MemoryStream();
            XmlTextWriter oWriter = new XmlTextWriter(oStream, new UTF8Encoding(false));
            try
            {
                // initialize sequencing Node Count
                _xmlSequencedNodeCounts.Clear();

                // set stream to start position
                oStream.Position = 0;
                // write the Xml header
                var oTemp = (ExportFormat)Format[oFile.FormatIndex];
                // Output outside the BSP framework starts with an XML declaration, whose
                // standalone attribute follows StandaloneTag. Framework output has no declaration.
                if (oTemp.IntegrationType != IntegrationType.BspFramework)
                {
                    switch (oTemp.StandaloneTag)
                    {
                        case StandaloneTag.None:
                            oWriter.WriteStartDocument();
                            break;
                        case StandaloneTag.False:
                            oWriter.WriteStartDocument(false);
                            break;
                        case StandaloneTag.True:
                            oWriter.WriteStartDocument(true);
                            break;
                        default:
                            oWriter.WriteStartDocument();
                            break;
                    }
                }

                // Write the Occurances
                int iCurrRow = 0;
                // The row stack is emptied so leftovers from an earlier failed write do not remain
                // on it.
                oRowStack.Clear();
                // Stays false until the first top-level row is written, so the writer is flushed
                // only between top-level rows.
                bool bWriteCurrent = false;
                while (iCurrRow < oFile.Count)
                {
                    Row oCurrFileRow = oFile.Row[iCurrRow];

                    // Rows already written out of order as qualifier children are marked as
                    // processed and are skipped here.
                    if (!oCurrFileRow.WriteXmlProcessed)
                    {
                        if (bWriteCurrent)
                        {
                            oWriter.Flush();
                        }

                        // WriteXmlRow moves iCurrRow by reference to the last row it consumed. The
                        // top level passes false, so rows are marked as processed only along the
                        // qualifier path.
                        WriteXmlRow(oWriter, ref iCurrRow, false);
                        bWriteCurrent = true;
                    }

                    iCurrRow++;
                }

                oWriter.Flush();
                // The filename is saved before the buffer is set and put back afterwards, so
                // WriteBuffer writes to the name chosen in WriteFile.
                string sFileName = oFile.FileName;

                // GetBuffer returns the stream's whole backing array, which can be longer than the
                // content. FileSize, taken from the stream length, tells how many bytes are valid.
                oFile.BufferOut = oStream.GetBuffer();
                oFile.FileSize = (int)oStream.Length;
                oFile.FileName = sFileName;
                oFile.WriteBuffer();

                oWriter = null;
                oStream = null;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oEx)
            {
                // Other exceptions are reported with this method's name and message only.
                throw new FormatMapperException(string.Format("{0}: {1}", nameof(WriteXml) + "()", oEx.Message));
            }
        }

        /// <summary>
        ///     Write a row in an xml export file.
        /// </summary>
        /// <param name="Writer">Destination stream</param>
        /// <param name="RowIndex">Row index in column based export format</param>
        /// <param name="bMarkProcessed">Indicates whether to mark row as processed</param>
        public bool WriteXmlRow(XmlTextWriter Writer, ref int RowIndex, bool bMarkProcessed)
        {
            try
            {
                // An empty element can appear at the end of the stream in either of these two
                // forms. Both are matched when cutting an empty row out again.
                const string EMPTY_ROW_STRING_FORMAT = "<{0} />";
                const string EMPTY_ROW_STRING_FORMAT_2 = "<{0}></{0}>";

                // Becomes true once this element or any descendant writes an attribute, element or
                // kept empty node. The caller uses it to decide whether its own element stays.
                bool bFoundData = false;
                Row oCurrFileRow = oFile.Row[RowIndex];
                ExportFormat oCurrFormat = (ExportFormat)Format[oFile.FormatIndex];
                Columns oCurrFormatRow = oCurrFormat.Rows[oCurrFileRow.FormatRowIndex];
                oRowStack.Push(RowIndex);

                // A row already written as a qualifier child is skipped. RowIndex advances by the
                // count recorded when it was written, and false is returned so it adds no data.
                // For example, if the child at row 5 consumed rows through 7, the count is 2,
                // RowIndex becomes 7, and the caller carries on at 8.
                if (oCurrFileRow.WriteXmlProcessed)
                {
                    RowIndex = RowIndex + _xmlSequencedNodeCounts[RowIndex];
                    oRowStack.Pop();
                    return false;
                }

                // A DOCTYPE row writes a document type declaration. Its values come from the
                // columns' fixed AttributeValue settings, not from cell data, and titles are
                // matched without regard to case.
                if (oCurrFormatRow.RowType == RowTypes.DOCTYPE)
                {
                    string sDocType = null;
                    string sPubId = null;
                    string sSysId = null;
                    string sSubset = null;
                    foreach (Column oCurrCol in oCurrFormatRow.Col)
                    {
                        if (oCurrCol.Title.ToUpper() == "DOCTYPE_NAME")
                        {
                            sDocType = oCurrCol.AttributeValue;
                        }
                        else if (oCurrCol.Title.ToUpper() == "DOCTYPE_PUBID")
                        {
                            sPubId = oCurrCol.AttributeValue;
                        }
                        else if (oCurrCol.Title.ToUpper() == "DOCTYPE_SYSID")
                        {
                            sSysId = oCurrCol.AttributeValue;
                        }
                        else if (oCurrCol.Title.ToUpper() == "DOCTYPE_SUBSET")
                        {
                            sSubset = oCurrCol.AttributeValue;
                        }
                    }

                    // The name is required. Empty public ID, system ID and subset values are
                    // turned into null so that WriteDocType leaves them out.
                    if (sDocType == null)
                    {
                        throw new FormatMapperException(string.Format(
                            "{0} Error: DOCTYPE Row Type must contain DOCTYPE_NAME attribute.", nameof(WriteXmlRow) + "()"));
                    }

                    if (string.IsNullOrEmpty(sPubId))
                    {
                        sPubId = null;
                    }

                    if (string.IsNullOrEmpty(sSysId))
                    {
                        sSysId = null;
                    }

                    if (string.IsNullOrEmpty(sSubset))
                    {
                        sSubset = null;
                    }

                    Writer.WriteDocType(sDocType, sPubId, sSysId, sSubset);
                    Writer.Flush();
                }
                else
                {
                    // Attribute columns must be written onto the row element before any child
                    // content. A column with HasAttributes opens its own element, which takes the
                    // attribute column following it. For example, with columns a (attribute), b
                    // (HasAttributes) and c (attribute), a goes on the row element and c goes on
                    // b's element.
                    bool bProcessBranches = false;

                    //create a new element
                    Writer.WriteStartElement(oCurrFormatRow.Name);
                    //go thru and check for attributes
                    for (int i = 0; i < oCurrFormatRow.Count; i++)
                    {
                        if ((oCurrFormatRow[i].IsAttribute) && (oCurrFormatRow[i].Title.Length > 0) &&
                            (!bProcessBranches))
                        {
                            if (oCurrFormat.IncludeEmptyColumnValues ||
                                oCurrFormatRow[i].IncludeEmptyValues ||
                                (oFile.Row[RowIndex].CellValue[i].Length > 0))
                            {
                                Writer.WriteAttributeString(oCurrFormatRow[i].Title, oFile.Row[RowIndex].CellValue[i]);
                                bFoundData = true;
                            }
                        }
                        else
                        {
                            // This runs for every column not written above, including a skipped
                            // attribute column, and resets the flag from that column's own
                            // HasAttributes value.
                            bProcessBranches = oCurrFormatRow[i].HasAttributes;
                        }
                    }

                    // The element of a HasAttributes column is left open with its text held here,
                    // so the attribute columns that follow can still be added to it. The text and
                    // the end tag are written when the next element column starts, or after the
                    // loop.
                    string sOldAttTitle = "";
                    bool bWriteOldAttTitle = false;
                    for (int iCurrCol = 0; iCurrCol < oCurrFormatRow.Count; iCurrCol++)
                    {

                        Column oCurrXmlCol = oCurrFormatRow[iCurrCol];
                        if (oCurrXmlCol.Title.Length > 0)
                        {
                            // For a qualifier column, the title names a child row definition whose
                            // NodePosition equals this column's FileColIndex. That child is
                            // written here, in column order, instead of in the child walk further
                            // down.
                            if (oCurrXmlCol.DataType == (int)DataTypes.QualifierType)
                            {
                                int qualifierChildRowIndex = -1;
                                foreach (Columns oChild in oCurrFormatRow.ChildRows)
                                {
                                    if (oChild.Name == oCurrXmlCol.Title && oChild.NodePosition == oCurrXmlCol.FileColIndex)
                                    {
                                        qualifierChildRowIndex = oChild.Index;
                                        break;
                                    }
                                }

                                if (qualifierChildRowIndex != -1)
                                {
                                    // for qualified node walk the rest of the list of oFile.Row to find the
                                    // qualifier row referenced by this RowIndex
                                    bool targetChildFound = false;
                                    // Searches forward for the first unprocessed file row of that
                                    // child definition. The search stops at the next occurrence of
                                    // the current row definition, so a child belonging to a later
                                    // parent instance is not pulled in.
                                    int tempTargetRowIndex = RowIndex + 1;
                                    while (!targetChildFound && tempTargetRowIndex < oFile.Row.Count)
                                    {
                                        var tempTargetChildRow = oFile.Row[tempTargetRowIndex];
                                        // If we're still in scope of another instance of the curRow parent 
                                        // don't check across without processing the existing rows
                                        if (tempTargetChildRow.FormatRowIndex == oCurrFormatRow.Index)
                                            break;
                                        if ((!tempTargetChildRow.WriteXmlProcessed) && tempTargetChildRow.FormatRowIndex == qualifierChildRowIndex)
                                        {
                                            targetChildFound = true;
                                        }
                                        else
                                        {
                                            tempTargetRowIndex++;
                                        }
                                    }
                                    if (targetChildFound)
                                    {
                                        int saveIndex = tempTargetRowIndex;

                                        // Passing true marks the child and everything it nests as
                                        // processed, so the main walk and later searches skip
                                        // them.
                                        bFoundData |= WriteXmlRow(Writer, ref tempTargetRowIndex, true); // write the child row and capture canceled flag

                                        // Dictionary.Add throws on a repeated key. The search
                                        // ignores rows already marked as processed, so the same
                                        // row is not chosen twice.
                                        _xmlSequencedNodeCounts.Add(saveIndex, tempTargetRowIndex - saveIndex); // the count of nodes added is the amount to increment when we resume
                                    }
                                }
                            }
                            else if (!oCurrXmlCol.IsAttribute && !oCurrXmlCol.HasAttributes)
                            {
                                // A plain element column first closes any pending HasAttributes
                                // element. It then writes <Title>cell</Title>, adding the column's
                                // fixed attribute when both its name and value are set.
                                if (bWriteOldAttTitle)
                                {
                                    Writer.WriteString(sOldAttTitle);
                                    Writer.WriteEndElement();
                                    bWriteOldAttTitle = false;
                                }

                                // Same rule as for attributes: an empty cell is written only when
                                // the format-wide flag or the column's own flag allows it.
                                if (oCurrFormat.IncludeEmptyColumnValues ||
                                    oCurrXmlCol.IncludeEmptyValues ||
                                    (oFile.Row[RowIndex].CellValue[iCurrCol].Length > 0))
                                {
                                    Writer.WriteStartElement(oCurrXmlCol.Title);
                                    if (!oCurrFormatRow[iCurrCol].IsAttribute && !string.IsNullOrEmpty(oCurrXmlCol.AttributeName) && !string.IsNullOrEmpty(oCurrXmlCol.AttributeValue))
                                    {
                                        Writer.WriteAttributeString(oCurrXmlCol.AttributeName, oCurrXmlCol.AttributeValue);
                                    }

                                    Writer.WriteString(oFile.Row[RowIndex].CellValue[iCurrCol]);
                                    Writer.WriteEndElement();
                                    bFoundData = true;
                                }
                            }
                            else if (!oCurrXmlCol.IsAttribute && oCurrXmlCol.HasAttributes)
                            {
                                if (bWriteOldAttTitle)
                                {
                                    Writer.WriteString(sOldAttTitle);
                                    Writer.WriteEndElement();
                                    bWriteOldAttTitle = false;
                                }

                                if (oCurrFormat.IncludeEmptyColumnValues ||
                                    oCurrFormatRow[iCurrCol].IncludeEmptyValues ||
                                    (oFile.Row[RowIndex].CellValue[iCurrCol].Length > 0))
                                {
                                    // The element is opened but not closed here, so attribute
                                    // columns that follow can still be added to it.
                                    Writer.WriteStartElement(oCurrFormatRow[iCurrCol].Title);
                                    if (!oCurrFormatRow[iCurrCol].IsAttribute && !string.IsNullOrEmpty(oCurrXmlCol.AttributeName) && !string.IsNullOrEmpty(oCurrXmlCol.AttributeValue))
                                    {
                                        Writer.WriteAttributeString(oCurrXmlCol.AttributeName, oCurrXmlCol.AttributeValue);
                                    }

                                    // The cell text is held back, because writing it now would
                                    // close the start tag and block further attributes.
                                    sOldAttTitle = oFile.Row[RowIndex].CellValue[iCurrCol];
                                    bWriteOldAttTitle = true;
                                    bFoundData = true;
                                }
                            }
                            else if (oCurrXmlCol.IsAttribute)
                            {
                                // An attribute column is written here only while a HasAttributes
                                // element is open. Otherwise it was already handled on the row
                                // element.
                                if (bWriteOldAttTitle)
                                {
                                    if (bWriteOldAttTitle)
                                    {
                                        if (oCurrFormat.IncludeEmptyColumnValues ||
                                            oCurrXmlCol.IncludeEmptyValues ||
                                            (oFile.Row[RowIndex].CellValue[iCurrCol].Length > 0))
                                        {
                                            Writer.WriteAttributeString(oCurrXmlCol.Title, oFile.Row[RowIndex].CellValue[iCurrCol]);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Any pending element is closed before child rows are written, so their
                    // elements are not nested inside it.
                    if (bWriteOldAttTitle)
                    {
                        Writer.WriteString(sOldAttTitle);
                        Writer.WriteEndElement();
                        bWriteOldAttTitle = false;
                    }
                    // bDoLoopCheck is set when a Loop row is followed by another Loop row at the
                    // same level. It is acted on after this element is closed, when rows are being
                    // marked as processed.
                    bool bStopRecursion = false;
                    bool bDoLoopCheck = false;
                    //go up and write out the child rows
                    while ((!bStopRecursion) && ((RowIndex + 1) < oFile.Count))
                    {
                        Columns oNextFormatRow = oCurrFormat.Rows[oFile.Row[RowIndex + 1].FormatRowIndex];

                        // Unlike the JSON writer, only Child and Loop rows that name this row as
                        // their parent nest directly. Other linked types go through the type rules
                        // below.
                        if (
                            (((oNextFormatRow.RowType == RowTypes.Child) || (oNextFormatRow.RowType == RowTypes.Loop))
                             && (oNextFormatRow.ChildOf == oCurrFormatRow.Index)))
                        {
                            RowIndex++;
                            bFoundData |= WriteXmlRow(Writer, ref RowIndex, bMarkProcessed);
                            continue; // jump to bottom of while loop to check if we should keep going
                        }
                        // If the next row is not a direct child, the row type decides. These rules
                        // match the JSON writer: file rows take EndOfFile, Loop and
                        // StartOfTransaction rows; transaction rows take SubHeader, Loop and
                        // EndOfTransaction rows; loops take deeper loops and SubLoops; every other
                        // type stops.
                        switch (oCurrFormatRow.RowType)
                        {
                            case RowTypes.Child:
                                bStopRecursion = true;
                                break;
                            case RowTypes.StartOfFile:
                                if ((oNextFormatRow.RowType == RowTypes.EndOfFile)
                                    || (oNextFormatRow.RowType == RowTypes.Loop)
                                    || (oNextFormatRow.RowType == RowTypes.StartOfTransaction))
                                {
                                    RowIndex++;
                                    bFoundData |= WriteXmlRow(Writer, ref RowIndex, bMarkProcessed);
                                }
                                else
                                {
                                    bStopRecursion = true;
                                }
                                break;
                            case RowTypes.EndOfFile:
                                bStopRecursion = true;
                                break;
                            case RowTypes.StartOfTransaction:
                                if ((oNextFormatRow.RowType == RowTypes.SubHeader)
                                    || (oNextFormatRow.RowType == RowTypes.Loop)
                                    || (oNextFormatRow.RowType == RowTypes.EndOfTransaction))
                                {
                                    RowIndex++;
                                    bFoundData |= WriteXmlRow(Writer, ref RowIndex, bMarkProcessed);
                                }
                                else
                                {
                                    bStopRecursion = true;
                                }
                                break;
                            case RowTypes.EndOfTransaction:
                                bStopRecursion = true;
                                break;
                            case RowTypes.SubHeader:
                                bStopRecursion = true;
                                break;
                            case RowTypes.Loop:

                                // Same loop-level rule as the JSON writer. A following loop at the
                                // same or a shallower level stops this row without advancing, so
                                // an ancestor or the top-level walk writes it.
                                if (oNextFormatRow.RowType == RowTypes.Loop)
                                {
                                    if (oFile.Row[RowIndex + 1].LoopLevel == oFile.Row[RowIndex].LoopLevel)
                                    {
                                        // Special case where we DON'T want to increment RowIndex
                                        // as we have a another loop start that is at the same level
                                        bDoLoopCheck = true;
                                        bStopRecursion = true;
                                    }
                                    else if (oFile.Row[RowIndex + 1].LoopLevel < oFile.Row[RowIndex].LoopLevel)
                                    {
                                        // DON'T want to increment RowIndex as we should
                                        // walk back up the tree before writing another loop at an outer level
                                        bStopRecursion = true;
                                    }
                                    else
                                    {
                                        RowIndex++;
                                        bFoundData |= WriteXmlRow(Writer, ref RowIndex, bMarkProcessed);
                                    }
                                }
                                else if (oNextFormatRow.RowType == RowTypes.SubLoop)
                                {
                                    RowIndex++;
                                    bFoundData |= WriteXmlRow(Writer, ref RowIndex, bMarkProcessed);
                                }
                                else
                                {
                                    bStopRecursion = true;
                                }
                                break;
                            case RowTypes.SubLoop:
                                bStopRecursion = true;
                                break;
                            case RowTypes.DOCTYPE:
                                bStopRecursion = true;
                                break;
                        }
                    }

                    // Closes the row element opened before the column loops.
                    Writer.WriteEndElement();

                    // An empty row without IncludeEmptyValues is removed after the fact. The
                    // writer is flushed, the end of the stream is compared with "<Name />" and
                    // then "<Name></Name>", and the stream is cut by the matching length. For
                    // example, an empty Note row ends the stream with "<Note />", and those 8
                    // bytes are cut.
                    if ((!bFoundData) && (!oCurrFormatRow.IncludeEmptyValues))
                    {
                        // remove empty occurrence nodes
                        Writer.Flush();
                        // Only the bytes up to the stream length are valid, so the comparison is
                        // anchored at that length and not at the end of the array.
                        byte[] outBuffer = (Writer.BaseStream as MemoryStream).GetBuffer();
                        long end = Writer.BaseStream.Length;
                        byte[] rowTag = Encoding.Default.GetBytes(string.Format(EMPTY_ROW_STRING_FORMAT,
                            oCurrFormatRow.Name));
                        bool bEmptyNode = true;
                        for (long i = 0; i < rowTag.Length; i++)
                        {
                            if (outBuffer[end - rowTag.Length + i] != rowTag[i])
                            {
                                bEmptyNode = false;
                                break;
                            }
                        }
                        if (!bEmptyNode)
                        {
                            rowTag = Encoding.Default.GetBytes(string.Format(EMPTY_ROW_STRING_FORMAT_2,
                                oCurrFormatRow.Name));
                            bEmptyNode = true;
                            for (long i = 0; i < rowTag.Length; i++)
                            {
                                if (outBuffer[end - rowTag.Length + i] != rowTag[i])
                                {
                                    bEmptyNode = false;
                                    break;
                                }
                            }
                        }
                        if (bEmptyNode)
                        {
                            // The position is moved back first and then the length is cut, so the
                            // next write goes where the empty element was.
                            Writer.BaseStream.Position = Writer.BaseStream.Position - rowTag.Length;
                            Writer.BaseStream.SetLength(Writer.BaseStream.Length - rowTag.Length);
                        }
                        else
                        {
                            // If the end of the stream matches neither empty form, the write fails
                            // instead of leaving the element in place.
                            throw new FormatMapperException(string.Format("Error in {0}, Unable to remove empty node {1}.", nameof(WriteXmlRow) + "()", oCurrFormatRow.Name));
                        }
                    }
                    else
                    {
                        // A kept element counts as data, so ancestors are not pruned even if it is
                        // empty because IncludeEmptyValues is set.
                        bFoundData = true;
                    }

                    // Rows are marked only along the qualifier path. There, a loop occurrence that
                    // is followed by a same-level loop also writes and marks that next occurrence
                    // straight away.
                    if (bMarkProcessed)
                    {
                        oCurrFileRow.WriteXmlProcessed = true;
                        if (bDoLoopCheck)
                        {
                            // reset loop traversal position prior to loop termination
                            RowIndex++;
                            // The result is ignored, so the following occurrence does not affect
                            // whether this row counts as having data.
                            WriteXmlRow(Writer, ref RowIndex, bMarkProcessed);
                        }
                    }
                }



                // The pop happens only on a normal return, matching the push made on entry.
                oRowStack.Pop();
                return bFoundData;
            }
            catch (FormatMapperException)
            {
                throw;
            }
            catch (Exception oEx)
            {
                // Only the message of a non-mapper exception is kept. A FormatMapperException from
                // a nested call is rethrown above without change.
                throw new FormatMapperException(string.Format("{0}: {1}", nameof(WriteXmlRow) + "()", oEx.Message));
            }
        }

        /// <summary>
        ///     Override to add export specific data to the combined Format Document.
        /// </summary>
        protected override void AddSlimFormatData()
        {
            // Reads the first ExportFormat element anywhere in the format document. Its Doc names
            // and partner names are appended to the current format.
            var exportFormatNode = oFormatDoc.SelectSingleNode("//ExportFormats/ExportFormat");

            //build the valuemappings Docs Nodes.
            foreach (XmlNode docNode in exportFormatNode.SelectNodes("Docs/Doc"))
            {
                // Each Doc element must have a Name attribute. Names are appended in document
                // order and duplicates are kept.
                oFormat.Docs.Add(docNode.Attributes["Name"].InnerText);
            }

            //build the valuemappings FormatPartner Nodes.
            foreach (XmlNode fpNode in exportFormatNode.SelectNodes("FormatPartners/FormatPartner"))
            {
                // Each FormatPartner element must have a PartnerName attribute, which is added to
                // the format's trading partners.
                oFormat.TradingPartners.Add(fpNode.Attributes["PartnerName"].InnerText);
            }
        }

        /// <summary>
        ///     Overide to add Export specific data in format document to Format Mapping.
        /// </summary>
        /// <param name="paramParser">paramater cracker</param>
        public override bool AddSpecificFormatData(ParameterParser paramParser)
        {
            var oExportFormatNode = oFormatDoc.SelectSingleNode("//ExportFormats/ExportFormat");
            if (oExportFormatNode == null)
            {
                // Without an ExportFormat node there is nothing export-specific to add, and that
                // counts as success. The event handlers are not passed to the format in this case.
                return true;
            }
            ((ExportFormat)oFormat).OnRequestAddress += OnRequestAddress;
            ((ExportFormat)oFormat).OnRequestFieldConversion += OnRequestFieldConversion;
            ((ExportFormat)oFormat).OnRequestItemTranslation += OnRequestItemTranslation;
            ((ExportFormat)oFormat).OnSaveShippingData += OnSaveShippingData;

            // The four subscriptions above pass the handlers attached to this collection at the
            // time of the call, because the event's delegate value is copied. Handlers must
            // therefore be attached to the collection before this runs. The reader then loads the
            // remaining format data, and its result becomes the return value.
            return ExportFormatMapReader.AddFormatData(this, oFormat, oExportFormatNode, paramParser);
        }

        /// <summary>
        ///     Overide to parse any specific format included FrameWork Data
        /// </summary>
        /// <param name="Data">Any FrameWork Data included with the ExportFormat</param>
        /// <returns>null</returns>
        public override XmlNode ParseFrameworkData(XmlNode Data)
        {
            // Export formats read no framework data, so null is always returned.
            return null;
        }

        /// <summary>
        ///     Format Mapper Raise Address Event
        /// </summary>
        public event FormatMapperEvtHandler OnRequestAddress;

        /// <summary>
        ///     Format Mapper Raise Field Conversion Event
        /// </summary>
        public event FormatMapperEvtHandler OnRequestFieldConversion;

        /// <summary>
        ///     Format Mapper Raise Item Translation Event
        /// </summary>
        public event FormatMapperEvtHandler OnRequestItemTranslation;

        /// <summary>
        ///     Format Mapper Raise Save Shipping Data Event
        /// </summary>
        public event FormatMapperEvtHandler OnSaveShippingData;
    }
}
