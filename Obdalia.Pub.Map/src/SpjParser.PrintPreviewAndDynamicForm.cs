/*
 * Turns the binary map streams into two XML products: an RDL report definition for print preview
 * and a XAML dynamic form. CreatePrintPreview reads one report item at a time to learn its
 * section, rewinds, and lets SPJReadReportRow write the whole row through a shared XmlTextWriter.
 * It then appends parameters, data source and data set, reloads the result as an XmlDocument and
 * rewrites it in three passes that merge stacked text and move textboxes into table cells.
 * CreateDynamicForm fills a default XAML document from the stream and adds calculation code, while
 * SPJReadProperty and SPJReadVariant each decode one typed value into an attribute. The Options
 * flags decide whether each result is attached to xmlCurrentTxn, saved beside DestinationFileName,
 * or both.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Xml;

namespace Obdalia.Pub.Map
{
	// Class for handling/parsing SpecJ binary files.  These are used for Desktop txns
	// dynamic forms and print preview.

    public partial class SpjParser
    {
		#region/* Methods (private)                      */
		/// <summary>
		/// Create a print preview from a stream.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="extra"></param>
		private void CreatePrintPreview(Stream stream, Stream extra)
		{
            // The old SPJ map code put extra at the end of the stream.
            // Not used for .NET since these are just text files.
            SortedList<string, string>  mapRows = new SortedList<string, string>();

            Stream xmlFile;
            XmlDocument Rdlc;
            XmlTextWriter xmlWriter;
            XmlNode node;
            // Holds the item read on the current pass; a null item from SPJReadReportItem is the
            // only way out of the read loop.
            ReportItem reportItem = null;

			try
			{
				// The RDL is built in memory first so it can be loaded into an XmlDocument and
				// corrected before it is attached or saved.
				xmlFile = new MemoryStream();
				xmlFile.Position = 0;
				// Not sure on the character encoding.  UTF8 is the most used I think.

				xmlWriter = new XmlTextWriter(xmlFile, System.Text.Encoding.UTF8);
				// Indented output only affects whitespace; the later XmlDocument.Load and XPath
				// passes work on elements and are not changed by it.
				xmlWriter.Formatting = System.Xml.Formatting.Indented;

				// Initialize some values.
				_iListCount = 1;
				// These counters, flags and collections are class state shared with the row
				// readers, so they are reset here and each call numbers its items from 1 and
				// gathers only this report's tokens and parameters.
				_iTableCount = 1;
				_iTextBoxCount = 1;
				_iRectangleCount = 1;
				_iLoopLevel = 0;
				// ReportTokens and ReportParameters are filled while rows are read and are emitted
				// only after the loop, as the data set fields and report parameters.
				ReportTokens.Clear();
				HeaderItems.Clear();
				ReportParameters.Clear();
				// Reading starts from the beginning of the stream whatever an earlier caller left
				// the position at.
				stream.Position = 0;

				//
				// Write RDL to the buffered xmlFile.
				//
				xmlWriter.WriteStartElement("Report");
				// The XPath passes further down register this same URI under the prefix rptns; if
				// the two strings differ, those queries match no elements and the fix-ups silently
				// do nothing.
				xmlWriter.WriteAttributeString("xmlns", null, "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition");

				// Fixed letter-size layout: 8.5in page minus two 0.3125in side margins leaves the
				// 7.875in body width written below.
				xmlWriter.WriteElementString("LeftMargin", "0.3125in");
				xmlWriter.WriteElementString("RightMargin", "0.3125in");
				xmlWriter.WriteElementString("TopMargin", "0.375in");
				xmlWriter.WriteElementString("BottomMargin", "0.375in");
				xmlWriter.WriteElementString("Width", "7.875in");
				xmlWriter.WriteElementString("InteractiveHeight", "11in");
				xmlWriter.WriteElementString("InteractiveWidth", "8.5in");
				xmlWriter.WriteElementString("Language", "en-US");

				// lastHeight is the running height of whichever section was opened most recently;
				// it is reset to 0 when a section opens and written as that section's Height when
				// it closes.
				double lastHeight = 0;
                double yPos = 0;

				_dRectangleYPos = 0;
				// Each Open flag lets its section start only once; each Close flag is true while
				// that section's elements are still open in the writer and must be ended.
				_bOpenBody = true;
				_bCloseBody = false;
				_bOpenHeader = true;
				_bCloseHeader = false;
				_bOpenFooter = true;
				_bCloseFooter = false;
				_bCloseRectangle = false;
				// Both stacks get one base entry so the readers always find something at the top
				// level: an empty list name and id "0".
				_osReportListStack.Clear();
				_osReportListStack.Push("");
				_osReportIdStack.Clear();
				_osReportIdStack.Push("0");

				// Each pass peeks at one item to find its CellType, opens or closes sections as
				// needed, then rewinds and lets SPJReadReportRow write the full row.
				while (true)
				{
					yPos = 0;
					// SPJReadReportItem moves the stream forward, so the row's start is kept and
					// restored before SPJReadReportRow reads the same bytes again.
					long originalPosition = stream.Position;

					// Read one report item from the input SPJ map file.
					reportItem = SPJReadReportItem(stream, null);

					// Exit when we reach the end.
					if (reportItem == null)
					{
						// End of input; any section still open is closed after the loop.
						break;
					}

					// Open Header section when we reach the first Header row.
					if (reportItem.CellType == "Header" && _bOpenHeader)
					{
						// Only the first header row opens PageHeader; later rows with a Header
						// CellType are written into whatever element is open at that point.
						xmlWriter.WriteStartElement("PageHeader");
						xmlWriter.WriteStartElement("ReportItems");
						lastHeight = 0;
						_bOpenHeader = false;
						_bCloseHeader = true;
					}

					// Open body section when we reach the first non-header row.
					if (reportItem.CellType == "Normal")
					{
						// Close the header when we start the body.
						if (_bCloseHeader)
						{
							// The first WriteEndElement ends ReportItems and the second ends
							// PageHeader; Height and the print flags must fall between them to sit
							// inside PageHeader. With lastHeight 1.25 the text is "1.25in".
							xmlWriter.WriteEndElement();
							xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
							xmlWriter.WriteElementString("PrintOnFirstPage", "true");
							xmlWriter.WriteElementString("PrintOnLastPage", "true");
							xmlWriter.WriteEndElement();
							_bCloseHeader = false;
						}

						// Body opens on the first Normal row and stays open until a Trailer row or
						// the end of input.
						if (_bOpenBody)
						{
							xmlWriter.WriteStartElement("Body");
							xmlWriter.WriteStartElement("ReportItems");
							lastHeight = 0;
                            _bOpenBody = false;
                            _bCloseBody = true;
						}
					}

                    // Open footer section when we reach the first trailer row.
                    if (reportItem.CellType == "Trailer")
                    {
                        // Close the rectangle if necessary.
                        if (_bCloseRectangle)
                        {
                            // Ends the open rectangle's ReportItems, writes its Height and ends
                            // the rectangle, so the header, body or footer close below does not
                            // end the wrong element.
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
                            xmlWriter.WriteEndElement();
                            _bCloseRectangle = false;
                            // The enclosing section's height becomes the rectangle's top plus its
                            // content height: a rectangle at 0.5in holding 1.2in gives 1.7in.
                            lastHeight = _dRectangleYPos + lastHeight;
                        }

                        // Close the header when we start the footer.
                        if (_bCloseHeader)
                        {
                            xmlWriter.WriteEndElement();
                            // A header closed by a trailer gets its height written the same way as a
                            // header closed by a body row or at end of file.
                            xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
                            xmlWriter.WriteElementString("PrintOnFirstPage", "true");
                            xmlWriter.WriteElementString("PrintOnLastPage", "true");
                            xmlWriter.WriteEndElement();
                            _bCloseHeader = false;
                        }

                        // Close the body when we start the footer.
                        if (_bCloseBody)
                        {
                            // Closing Body here leaves the writer at the Report level, so
                            // PageFooter opens as a sibling of Body and not inside it.
                            xmlWriter.WriteEndElement();
                            xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
                            xmlWriter.WriteEndElement();
                            _bCloseBody = false;
                        }

                        // Open footer section.
                        if (_bOpenFooter)
                        {
                            // Only the first Trailer row opens PageFooter; later Trailer rows are
                            // written inside it.
                            xmlWriter.WriteStartElement("PageFooter");
                            xmlWriter.WriteStartElement("ReportItems");
                            lastHeight = 0;
                            _bOpenFooter = false;
                            _bCloseFooter = true;
                        }
                    }

                    // Return to beginning of the row.
                    stream.Position = originalPosition;

					// Writes the row into the currently open ReportItems element and updates yPos
					// and lastHeight through ref, which is how section heights build up across
					// rows.
					SPJReadReportRow(stream, xmlWriter, null, ref yPos,
						ref lastHeight, null, false);
                    // Each row is laid out from a fresh vertical offset; only lastHeight carries
                    // over between rows.
                    yPos = 0;
				}

				// Close the header, body and footer if we were still in them at the end of the file.
				if (_bCloseHeader)
				{
					// The same close sequence as in the loop, used when the input ends while the
					// header is still open, for example a map with header rows only.
					xmlWriter.WriteEndElement();
					xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
					xmlWriter.WriteElementString("PrintOnFirstPage", "true");
					xmlWriter.WriteElementString("PrintOnLastPage", "true");
					xmlWriter.WriteEndElement();
				}
				// Closes a Body left open because no Trailer row followed it.
				if (_bCloseBody)
				{
					xmlWriter.WriteEndElement();
					xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
					xmlWriter.WriteEndElement();
				}
                // The footer receives the same height and print-on-first/last-page flags as the
                // header.
                if (_bCloseFooter)
                {
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteElementString("Height", string.Format("{0}in", lastHeight));
                    xmlWriter.WriteElementString("PrintOnFirstPage", "true");
                    xmlWriter.WriteElementString("PrintOnLastPage", "true");
                    xmlWriter.WriteEndElement();
                }

                //
				// Write Report Parameters.
				//
				xmlWriter.WriteStartElement("ReportParameters");
				// Each entry is expected to hold an expression such as "=Parameters!Date.Value";
				// entries lacking "Parameters!" or a later ".Value" produce no parameter.
				int findIndex;
				foreach (string reportParameter in ReportParameters)
				{
					findIndex = reportParameter.IndexOf("Parameters!");
					if (findIndex != -1)
					{
						// 11 is the length of "Parameters!": from "=Parameters!Date.Value" this
						// leaves "Date.Value", and the cut at ".Value" below leaves "Date".
						string paramName = reportParameter.Substring(findIndex + 11);
						findIndex = paramName.IndexOf(".Value");
						if (findIndex != -1)
						{
							paramName = paramName.Substring(0, findIndex);
							xmlWriter.WriteStartElement("ReportParameter");
							xmlWriter.WriteAttributeString("Name", paramName);
							xmlWriter.WriteElementString("DataType", "String");
							xmlWriter.WriteElementString("Nullable", "true");
							xmlWriter.WriteElementString("AllowBlank", "true");
							// The prompt is the whole original expression, not only the extracted
							// name.
							xmlWriter.WriteElementString("Prompt", reportParameter);
							xmlWriter.WriteEndElement();
						}
					}
				}
				xmlWriter.WriteEndElement();

				//
				// Write Data Sources.
				//
				xmlWriter.WriteStartElement("DataSources");
				// One data source named TokenSource with an empty connect string and query; the
				// report data reaches it only through the token field names.
				xmlWriter.WriteStartElement("DataSource");
				xmlWriter.WriteAttributeString("Name", "TokenSource");
				xmlWriter.WriteStartElement("ConnectionProperties");
				xmlWriter.WriteElementString("ConnectString", "");
				xmlWriter.WriteElementString("DataProvider", "SQL");
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();

				//
				// Write Data Sets
				//
				xmlWriter.WriteStartElement("DataSets");
				xmlWriter.WriteStartElement("DataSet");
				xmlWriter.WriteAttributeString("Name", "TokenData");
				xmlWriter.WriteStartElement("Fields");
				// Every collected token becomes a Field whose Name and DataField are the same
				// string.
				foreach (string reportToken in ReportTokens)
				{
					xmlWriter.WriteStartElement("Field");
					xmlWriter.WriteAttributeString("Name", reportToken);
					xmlWriter.WriteElementString("DataField", reportToken);
					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
				xmlWriter.WriteStartElement("Query");
				xmlWriter.WriteElementString("DataSourceName", "TokenSource");
				xmlWriter.WriteElementString("CommandText", "");
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();

				// Ends the root Report element opened before the loop.
				xmlWriter.WriteEndElement();
				// Flush pushes the buffered XML into the MemoryStream; without it the Load below
				// could see a truncated document.
				xmlWriter.Flush();

                //
                // Fix any issues with the print preview that can be resolved prior to writing to a report window.
                //
                xmlFile.Flush();
                // The stream sits at its end after writing, so it is rewound for Load to read from
                // the start.
                xmlFile.Position = 0;
				Rdlc = new XmlDocument();
                Rdlc.Load(xmlFile);

                XmlNodeList listsToFix = null;
                // Every element is in the default report namespace, so XPath steps must carry the
                // rptns prefix or they match nothing.
                XmlNamespaceManager namespaces = new XmlNamespaceManager(Rdlc.NameTable);
                namespaces.AddNamespace("rptns", "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition");
                
                // Combine any text in header rows into just one.
                listsToFix = Rdlc.SelectNodes("//rptns:List/rptns:ReportItems", namespaces);
                if ( listsToFix != null )
                {
                    XmlNode listHeight, listTop;
                    double oldHeight, oldTop;
                    XmlNodeList Textboxes;
                    int numCombined;
                    // For each List, a first-row textbox (Top exactly "0in") absorbs every other
                    // textbox at the same Left; each absorbed text goes onto a new line through
                    // chr(10), the textbox is removed, and heights and tops are pulled up to fill
                    // its space.
                    foreach ( XmlNode reportItems in listsToFix )
                    {
                        // Find List parameters.
                        listHeight = reportItems.ParentNode["Height"];
                        // The List's own Height and Top, read from the element that owns these
                        // ReportItems; oldTop picks which of the List's siblings later move up.
                        oldHeight = InchStrToDouble(listHeight.InnerText);
                        listTop = reportItems.ParentNode["Top"];
                        oldTop = InchStrToDouble(listTop.InnerText);
                        numCombined = 0;

                        // Look only for textboxes in the first row.
                        Textboxes = reportItems.SelectNodes("rptns:Textbox", namespaces);
                        if ( Textboxes != null )
                        {
                            foreach ( XmlNode Textbox1 in Textboxes )
                            {
                                // This is a text comparison, so only a Top written exactly as
                                // "0in" counts as the first row.
                                if ( Textbox1["Top"].InnerText == "0in" )
                                {
                                    // increment counts how many textboxes this first-row textbox
                                    // has absorbed so far.
                                    int increment = 0;
                                    foreach ( XmlNode Textbox2 in Textboxes )
                                    {
                                        if ( Textbox2 != Textbox1
										 		&& Textbox2.ParentNode != null // <== must have parent; this is an implicit "exists" test
												&& Textbox2["Left"].InnerText == Textbox1["Left"].InnerText )
                                        {
                                            increment++;
                                            // Merged example: "=Fields!A.Value" and
                                            // "=Fields!B.Value" give
                                            // "=Fields!A.Value+Iif(Fields!B.Value <> \"\", chr(10)
                                            // + Fields!B.Value, \"\")", so an empty B adds no
                                            // blank line.
                                            string newLine = @"chr(10) + ";
                                            string formula = Textbox2["Value"].InnerText;
                                            if ( formula.StartsWith("=") )
                                            {
                                                if ( formula.StartsWith("=Iif") )
                                                {
                                                    // If the formula starts with "=Iif", then our line-break chr(10)
                                                    // needs to be in the inner expression that's not empty
                                                    // and contains the text we really want.
                                                    // Find position right after "<> "", " and insert chr(10) there.
                                                    formula = formula.Insert(formula.IndexOf("<> \"\", ")+7,newLine);
                                                    // The 7 skips the seven characters of <> "", so the
                                                    // inner value becomes chr(10) + value; Substring(1)
                                                    // drops the second formula's leading "=" before it
                                                    // is appended with "+".
                                                    Textbox1["Value"].InnerText = Textbox1["Value"].InnerText + "+" + formula.Substring(1);
                                                }
                                                else
                                                {
                                                    // Otherwise, place the chr(10) in front of the text to be put
                                                    // on the next line if it's not empty/null.
                                                    Textbox1["Value"].InnerText = Textbox1["Value"].InnerText + "+" +
                                                        String.Format("Iif({0} <> \"\", {1}{0}, \"\")", formula.Substring(1), newLine);
                                                }
                                            }
                                            else
                                            {
                                                // A plain-text second line is quoted as a string
                                                // literal: "Name" and "Smith" give Name + chr(10) +
                                                // "Smith".
                                                Textbox1["Value"].InnerText = String.Format("{0} + {1}\"{2}\"",
                                                Textbox1["Value"].InnerText,
                                                newLine,
                                                formula);
                                            }

                                            // The space to reclaim is the absorbed textbox's
                                            // Height as adjusted by CalculateCellHeight, and the
                                            // same amount is used for every shift below.
                                            double textboxHeightValue = InchStrToDouble(Textbox2["Height"].InnerText);
                                            textboxHeightValue = CalculateCellHeight(textboxHeightValue);
                                            
                                            // On first combination, fix up many parameters.
                                            if ( numCombined < increment )
                                            {
                                                // numCombined is the deepest merge seen in this
                                                // List, so the layout shrinks once per removed row,
                                                // not once per removed textbox: if two columns each
                                                // absorb two lines, only the first column's merges
                                                // shrink it, because the second column's increment
                                                // of 1 and 2 never exceeds 2.
                                                numCombined = increment;

                                                // Make the height of the first row shorter now.
                                                oldHeight -= textboxHeightValue;

												// Rounding to eliminate those floating errors
                                                oldHeight = Math.Round(oldHeight, 3);
                                                

                                                // Write this to the report.
                                                listHeight.InnerText = string.Format("{0}in", oldHeight);

                                                // Climb up the list tree until we reach the body.
                                                XmlNode container;
                                                // reportItems.ParentNode is this List, and two more
                                                // steps up give the element that holds it; each step
                                                // of ParentNode.ParentNode skips a ReportItems
                                                // wrapper. The climb stops at the first ancestor
                                                // that is not a List or Rectangle, such as Body, and
                                                // each ancestor on the way loses the same height.
                                                for ( container = reportItems.ParentNode.ParentNode.ParentNode; 
                                                    container.Name == "List" || container.Name == "Rectangle";
                                                    container = container.ParentNode.ParentNode)
                                                {
                                                    XmlNode Height = container["Height"];
                                                    double HeightValue = InchStrToDouble(Height.InnerText);
                                                    Height.InnerText = string.Format("{0}in", HeightValue - textboxHeightValue);

                                                    // Fix up any siblings below.
                                                    double loopTop = InchStrToDouble(container["Top"].InnerText);
                                                    // Siblings of the ancestor that sit lower (strictly
                                                    // greater Top) move up by the same amount; the
                                                    // ancestor itself and items level with it stay.
                                                    foreach ( XmlNode ChildNode in container.ParentNode.ChildNodes )
                                                    {
                                                        XmlNode childTop = ChildNode["Top"];
                                                        double childTopValue = InchStrToDouble(childTop.InnerText);
                                                        if ( childTopValue > loopTop )
                                                        {
                                                            childTop.InnerText = string.Format("{0}in", childTopValue - textboxHeightValue);
                                                        }
                                                    }
                                                }

                                                // Fix up any list siblings below.
                                                foreach ( XmlNode ChildNode in reportItems.ParentNode.ParentNode.ChildNodes )
                                                {
                                                    // Items that share the List's parent and sit below
                                                    // the List move up by the reclaimed height.
                                                    XmlNode childTop = ChildNode["Top"];
                                                    double childTopValue = InchStrToDouble(childTop.InnerText);
                                                    if ( childTopValue > oldTop )
                                                    {
                                                        childTop.InnerText = string.Format("{0}in", childTopValue - textboxHeightValue);
                                                    }
                                                }

                                                // Fix up any siblings below in the first row.
                                                double Textbox2Top = InchStrToDouble(Textbox2["Top"].InnerText);
                                                // Inside the List, items below the absorbed textbox
                                                // move up; Textbox2 itself is not moved since the
                                                // test is strictly greater, and it is removed right
                                                // after.
                                                foreach ( XmlNode ChildNode in reportItems )
                                                {
                                                    XmlNode childTop = ChildNode["Top"];
                                                    double childTopValue = InchStrToDouble(childTop.InnerText);
                                                    if ( childTopValue > Textbox2Top )
                                                    {
                                                        childTop.InnerText = string.Format("{0}in", childTopValue - textboxHeightValue);
                                                    }
                                                }
                                            }

                                            // At the end, remove this textbox from the textbox list.
                                            reportItems.RemoveChild(Textbox2);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Fix up any lines containing bold textboxes.
                // Do this after above code to combine lines.
                // This code will reset all sub-text of a bold text line to be bold.
                listsToFix = Rdlc.SelectNodes("//rptns:Body/rptns:ReportItems", namespaces);
                // Bold-heading pass over each Body: the textbox after a bold one (FontWeight 700)
                // in the same column receives the text of the rows that follow it, until the next
                // bold textbox or a vertical gap ends the group; the groups after it are then
                // shifted.
                if (listsToFix != null)
                {
                    foreach (XmlNode reportItems in listsToFix)
                    {
                        // The first Table in this ReportItems, if any, is passed to FindNextGroup
                        // along with the textboxes.
                        XmlNode tableNode = reportItems.SelectSingleNode("rptns:Table", namespaces);
                        XmlNodeList Textboxes = reportItems.SelectNodes("rptns:Textbox", namespaces);

                        if (Textboxes != null)
                        {
                            XmlNode groupNode = null;
                            XmlNode nextGroupNode = null;
                            // Each time we find a heading with bold text, we want to shift down any detailed
                            // rows.
                            double incrementPrev = 0, incrementNext = 0;
                            // Textboxes are visited in document order, so groups are built in the
                            // order the writer produced them; textboxes removed by earlier merges
                            // fail the parent test below and are skipped.
                            foreach (XmlNode boldTextBox in Textboxes)
                            {
                                if (boldTextBox["Style"]!=null && boldTextBox["Style"]["FontWeight"] != null &&
                                    boldTextBox["Style"]["FontWeight"].InnerText == "700")
                                {
                                    XmlNode firstTextbox = null;
                                    XmlNode lastTextbox = null;
                                    double lastRowHeight = 0;
                                    double lastRowTop = 0;
                                    int numCombined = 0;
                                    // Candidates share the bold textbox's Left and are not above
                                    // it; the first candidate becomes the target and later ones
                                    // are merged into it.
                                    foreach (XmlNode otherTextBox in Textboxes)
                                    {
                                        if (otherTextBox != boldTextBox
                                                        && otherTextBox.ParentNode != null // <== must have parent; this is an implicit "exists" test
                                                        && otherTextBox["Left"].InnerText == boldTextBox["Left"].InnerText
                                                        && InchStrToDouble(otherTextBox["Top"].InnerText) >= InchStrToDouble(boldTextBox["Top"].InnerText))
                                        {
                                            // If this is bold, then we're in the next text group.
                                            if ((otherTextBox["Style"] != null && otherTextBox["Style"]["FontWeight"] != null &&
                                                    otherTextBox["Style"]["FontWeight"].InnerText == "700") ||
                                                    (lastTextbox != null && InchStrToDouble(otherTextBox["Top"].InnerText) > lastRowTop + lastRowHeight * 1.1))
                                            {
                                                // A row more than 10% of the last merged row's
                                                // height below that row ends the group: after a row
                                                // at Top 1.0in with Height 0.2in the limit is
                                                // 1.22in, so a row at 1.25in stops and one at 1.2in
                                                // merges.
                                                break;
                                            }
                                            // The gap test needs lastTextbox, which is only set by
                                            // a merge, so the row right after the target is never
                                            // stopped by a gap.
                                            if (firstTextbox == null)
                                            {
                                                firstTextbox = otherTextBox;

                                                // The target takes the bold heading's Hidden
                                                // setting, creating Visibility and Hidden elements
                                                // when they are absent.
                                                if (boldTextBox["Visibility"] != null && boldTextBox["Visibility"]["Hidden"] != null)
                                                {
                                                    if (firstTextbox["Visibility"] == null)
                                                        firstTextbox.AppendChild(firstTextbox.OwnerDocument.CreateElement("Visibility"));
                                                    if (firstTextbox["Visibility"]["Hidden"] == null)
                                                    {
                                                        firstTextbox["Visibility"].AppendChild(firstTextbox.OwnerDocument.CreateElement("Hidden"));
                                                    }
                                                    firstTextbox["Visibility"]["Hidden"].InnerText = boldTextBox["Visibility"]["Hidden"].InnerText;
                                                }
                                                else if (firstTextbox["Visibility"] != null)
                                                {
                                                    // When the heading has no Hidden setting, the
                                                    // target's whole Visibility element is removed so
                                                    // both show the same way.
                                                    if (firstTextbox["Visibility"]["Hidden"] != null)
                                                    {
                                                        firstTextbox["Visibility"].RemoveChild(firstTextbox["Visibility"]["Hidden"]);

                                                    }
                                                    firstTextbox.RemoveChild(firstTextbox["Visibility"]);

                                                }

                                                // Adjust rows between header rows.
                                                if (groupNode != null)
                                                {
                                                    nextGroupNode = FindNextGroup(Textboxes, groupNode, tableNode);
                                                    // The shift is the gap between the next group's Top
                                                    // and the end of the group before it; the following
                                                    // siblings move by the previous gap minus this one,
                                                    // closing the space left by the merged rows.
                                                    // No next group leaves nothing to shift.
                                                    if (nextGroupNode != null)
                                                        incrementNext = InchStrToDouble(nextGroupNode["Top"].InnerText) - FindPreviousGroupEnd(nextGroupNode);

                                                    // This moves every following sibling in document
                                                    // order, not only textboxes.
                                                    while (nextGroupNode != null)
                                                    {
                                                        // Example: with incrementPrev 0.1in and
                                                        // incrementNext 0.5in, every node from the next
                                                        // group onward moves up by 0.4in.
                                                        nextGroupNode["Top"].InnerText = string.Format("{0}in", InchStrToDouble(nextGroupNode["Top"].InnerText) + incrementPrev - incrementNext);
                                                        nextGroupNode = nextGroupNode.NextSibling;
                                                    }
                                                }
                                                // Set up data to deal with following rows.
                                                groupNode = boldTextBox;
                                                // The gap after this heading's group is measured
                                                // now, before its rows are merged, and becomes
                                                // incrementPrev for the shift made when the next
                                                // heading is reached or after the loop.
                                                nextGroupNode = FindNextGroup(Textboxes, boldTextBox, tableNode);
                                                if (nextGroupNode != null)
                                                    incrementPrev = InchStrToDouble(nextGroupNode["Top"].InnerText) - FindPreviousGroupEnd(nextGroupNode);
                                            }
                                            else
                                            {
                                                // Rows merged into the target are tracked so the
                                                // next candidate can be gap-tested against the last
                                                // merged row.
                                                numCombined++;
                                                lastTextbox = otherTextBox;
                                                lastRowHeight = InchStrToDouble(otherTextBox["Height"].InnerText);
                                                lastRowTop = InchStrToDouble(otherTextBox["Top"].InnerText);

                                                string newLine = @"chr(10) + ";
                                                string formula = otherTextBox["Value"].InnerText;
                                                if (formula.StartsWith("="))
                                                {
                                                    if (formula.StartsWith("=Iif"))
                                                    {
                                                        // If the formula starts with "=Iif", then our line-break chr(10)
                                                        // needs to be in the inner expression that's not empty
                                                        // and contains the text we really want.
                                                        // Find position right after "<> "", " and insert chr(10) there.
                                                        formula = formula.Insert(formula.IndexOf("<> \"\", ") + 7, newLine);
                                                        // Same line-break insertion as in the List pass: the
                                                        // chr(10) goes into the non-empty branch of the Iif,
                                                        // and the leading "=" of the appended formula is
                                                        // dropped.
                                                        firstTextbox["Value"].InnerText = firstTextbox["Value"].InnerText + "+" + formula.Substring(1);
                                                    }
                                                    else
                                                    {
                                                        // Otherwise, place the chr(10) in front of the text to be put
                                                        // on the next line if it's not empty/null.
                                                        firstTextbox["Value"].InnerText = firstTextbox["Value"].InnerText + "+" +
                                                            String.Format("Iif({0} <> \"\", {1}{0}, \"\")", formula.Substring(1), newLine);
                                                    }
                                                }
                                                else
                                                {
                                                    // A literal second line is added as a quoted string
                                                    // after chr(10), as in the List pass.
                                                    firstTextbox["Value"].InnerText = String.Format("{0} + {1}\"{2}\"",
                                                    firstTextbox["Value"].InnerText,
                                                    newLine,
                                                    formula);
                                                }

                                                double textboxHeightValue = InchStrToDouble(otherTextBox["Height"].InnerText);
                                                textboxHeightValue = CalculateCellHeight(textboxHeightValue);

                                                // At the end, remove this textbox from the textbox list.
                                                reportItems.RemoveChild(otherTextBox);
                                            }
                                        }
                                    }
                                }
                            }
                            // The shift inside the loop only runs when a later bold heading starts
                            // a group, so the last group's following nodes are shifted here with
                            // the same arithmetic.
                            if (groupNode != null)
                            {
                                nextGroupNode = FindNextGroup(Textboxes, groupNode, tableNode);
                                if (nextGroupNode != null)
                                    incrementNext = InchStrToDouble(nextGroupNode["Top"].InnerText) - FindPreviousGroupEnd(nextGroupNode);

                                while (nextGroupNode != null)
                                {
                                    nextGroupNode["Top"].InnerText = string.Format("{0}in", InchStrToDouble(nextGroupNode["Top"].InnerText) + incrementPrev - incrementNext);
                                    nextGroupNode = nextGroupNode.NextSibling;
                                }
                            }
                        }
                    }
                }

                // Copy any field items that reside outside of the parameters of a Table into the parameters of a Table.
                listsToFix = Rdlc.SelectNodes("//rptns:List/rptns:ReportItems", namespaces);
                if ( listsToFix != null )
                {
                    // These can't be removed in the middle of the loop we're use, so add them to this list.
                    List<XmlNode> textboxesToRemove = new List<XmlNode>();

					foreach (XmlNode reportItems in listsToFix)
                    {
                        // Only Lists holding a Table take part; their first-row textboxes are
                        // moved into the Table's cells by horizontal position.
                        XmlNode tableItems = reportItems.SelectSingleNode("rptns:Table", namespaces);
                        if ( tableItems != null )
                        {
                            // The i-th cell's ReportItems is paired with the i-th TableColumn, so
                            // cells are taken to follow column order.
                            XmlNodeList cellsToFix = tableItems.SelectNodes("descendant::rptns:TableCell/rptns:ReportItems", namespaces);
                            XmlNodeList cellWidths = tableItems.SelectNodes("descendant::rptns:TableColumn", namespaces);
                            double currentX = 0;
                            // currentX is the left edge of column i: widths 1.5in and 2in give
                            // edges at 0, 1.5 and 3.5.
                            for (int i = 0; i < cellsToFix.Count; i++)
                            {
                                // Reset data each time.
                                textboxesToRemove.Clear();

                                // Copy items outside of the table into the appropriate area.
                                foreach (XmlNode otherTextBox in reportItems.ChildNodes)
                                {
                                    // A textbox moves into cell i only when its Top is 0 and its
                                    // Left equals that column's left edge exactly after parsing.
                                    if ( otherTextBox.Name == "Textbox" && 
                                        ( InchStrToDouble(otherTextBox["Top"].InnerText)==0 && InchStrToDouble(otherTextBox["Left"].InnerText)==currentX ) )
                                    {
                                        // The textbox is copied by appending its XML text to the
                                        // cell's InnerXml, which reparses the cell's contents; the
                                        // original is removed afterwards.
                                        cellsToFix[i].InnerXml = cellsToFix[i].InnerXml + otherTextBox.OuterXml;
                                        textboxesToRemove.Add(otherTextBox);
                                    }
                                }
                                foreach (XmlNode otherTextBox in textboxesToRemove)
                                {
                                    otherTextBox.ParentNode.RemoveChild(otherTextBox);
                                }
                                // Rounding to three places lets sums such as 0.1 + 0.2 compare
                                // equal to a Left written as "0.3in".
                                currentX = currentX + InchStrToDouble(cellWidths[i]["Width"].InnerText);

								// Rounding to eliminate those floating errors
								currentX = Math.Round(currentX, 3);
                            }
                        }
                    }
                }

				// The two output flags are independent, so the same RDL can be attached and saved
				// in one call.
				if ( (Options & SpjParserOptions.addPrintPreviewToXMLMap)!=0 )
				{
					// Add this to the transactions XML file.
					node = xmlCurrentTxn.OwnerDocument.CreateElement("PrintPreview");
                    node.InnerXml = Rdlc.InnerXml;
					xmlCurrentTxn.AppendChild(node);
				}
				// Saved beside the destination file as <TransPlugInName>.<PrjVersion>.rdlc.
				if ( (Options & SpjParserOptions.savePrintPreviewToDiskAsRDLC)!=0 )
				{
					// Save to a RDLC file.
					string sSaveFile = DestinationFileName;

					// Keeps everything up to and including the last backslash: "maps\out.xml"
					// becomes "maps\"; with no backslash the whole name is dropped and the file
					// goes to the current directory.
					string [] tokens = sSaveFile.Split('\\');
					sSaveFile = sSaveFile.Substring(0,sSaveFile.Length-tokens[tokens.Length-1].Length);
					sSaveFile = sSaveFile+xmlCurrentTxn["TransPlugInName"].InnerText+"."+
						xmlCurrentTxn.ParentNode["PrjVersion"].InnerText+".rdlc";
					Rdlc.Save(sSaveFile);
				}
			}
			catch (Exception exc)
			{
				// Any failure is rethrown as a new Exception whose text comes from
				// AssembleErrorMessage with this method's name; the original is passed only to
				// that call and not kept as an inner exception.
				throw new Exception(AssembleErrorMessage(exc, "CreatePrintPreview", ""));
			}
		}

        /// <summary>
        /// Builds a XAML form from the map stream: only a stream whose header string is "DF2.0"
        /// produces a form, the controls are read into a default document, token calculations are
        /// added to its code section, and the result goes where Options directs.
        /// </summary>
        private void CreateDynamicForm(Stream stream)
        {
            XmlDocument Xaml = new XmlDocument();

            // A null stream means there was no map file, so no dynamic form
            if (stream == null)
                return;

            try
            {
                // ControlsToRemove is per-form class state, cleared so entries from an earlier
                // form do not carry over.
                ControlsToRemove.Clear();
                stream.Position = 0;
                // Every call starts from the same default XAML resource, so forms never accumulate
                // across calls.
                Xaml.InnerXml = Obdalia.Pub.Map.Properties.Resources.DefaultXAMLDocument;
                // Any other header ends the method without producing a form or an error.
                if (LegacyIO.SPJReadString(stream) == "DF2.0")
                {
                    // Two arrays and a boolean follow the header; they are read only to move the
                    // stream past them.
                    LegacyIO.SPJReadArray(stream);
                    LegacyIO.SPJReadArray(stream);

                    LegacyIO.SPJReadBoolean(stream);

                    // The first control is read into the MyXaml root.
                    SPJReadControl(stream, Xaml["MyXaml"]);

                    // Each true flag announces one more control, placed under the node whose name
                    // matches sDynamicPanelClass; a false flag ends the list.
                    while (LegacyIO.SPJReadBoolean(stream))
                    {
                        SPJReadControl(stream, FindNodeByName(Xaml["MyXaml"], sDynamicPanelClass));
                    }

                    // Put calculations in Dynamic Form
                    XmlNode codeTag = FindNodeByName(Xaml["MyXaml"], "def:Code");
                    // Only tokens at ElementPos 0 that have a qualifier get a calculation; with ID
                    // "7" and qualifier "X", the calculation text is "@7=X" passed through
                    // sAddCalculation.
                    foreach (XmlNode itemNode in xmlCurrentTxn.SelectNodes("TokenIDs/Token[@ElementPos='0']"))
                    {
                        if (itemNode.SelectSingleNode("Qualifiers/Qualifier") != null)
                        {
                            string calc;
                            // DataType "16" uses the form @ID=MS<SplitType>:<qualifier>, with
                            // every part passed through FormatForCSharp.
                            if (itemNode.Attributes["DataType"].InnerText == "16")
                            {
                                calc = string.Format(sAddCalculation, string.Format("@{0}=MS{1}:{2}", LegacyIO.FormatForCSharp(itemNode.Attributes["ID"].InnerText), LegacyIO.FormatForCSharp(itemNode.Attributes["SplitType"].InnerText), LegacyIO.FormatForCSharp(itemNode.SelectSingleNode("Qualifiers/Qualifier").InnerText)));
                            }
                            else
                            {
                                // In this form the ID is used as read and only the qualifier goes
                                // through FormatForCSharp.
                                calc = string.Format(sAddCalculation, string.Format("@{0}={1}", itemNode.Attributes["ID"].InnerText, LegacyIO.FormatForCSharp(itemNode.SelectSingleNode("Qualifiers/Qualifier").InnerText)));
                            }

                            // Each calculation is inserted just before the footer marker, so
                            // calculations stay in the order they were added; Replace acts on
                            // every occurrence of the marker, and without one nothing is inserted.
                            codeTag.InnerXml = codeTag.InnerXml.Replace(sDataBindingFooter, calc + sDataBindingFooter);
                        }
                    }

                    // An alias token gets a calculation copying its source: ID "3" with AliasOf
                    // "1" gives "@3=@1".
                    foreach (XmlNode itemNode in xmlCurrentTxn.SelectNodes("TokenIDs/Token[@AliasOf]"))
                    {
                        string calc = string.Format(sAddCalculation, string.Format("@{0}=@{1}", LegacyIO.FormatForCSharp(itemNode.Attributes["ID"].InnerText), LegacyIO.FormatForCSharp(itemNode.Attributes["AliasOf"].InnerText)));
                        codeTag.InnerXml = codeTag.InnerXml.Replace(sDataBindingFooter, calc + sDataBindingFooter);
                    }

                    // The XAML is copied into a new DynamicForm element under the current
                    // transaction node.
                    if ((Options & SpjParserOptions.addDynamicFormToXMLMap) != 0)
                    {
                        // Add the dynamic form to the transactions XML file
                        XmlNode node = xmlCurrentTxn.OwnerDocument.CreateElement("DynamicForm");
                        node.InnerXml = Xaml.InnerXml;
                        xmlCurrentTxn.AppendChild(node);
                    }

                    // Saved beside the destination file as <TransPlugInName>.<PrjVersion>.xaml.
                    if ((Options & SpjParserOptions.saveDynamicFormToDisk) != 0)
                    {
                        // Save to the disk (to make it easier to do unit tests or debug things)
                        string sSaveFile = DestinationFileName;
                        // Same directory extraction as for the RDLC file: the text after the last
                        // backslash is dropped.
                        string[] tokens = sSaveFile.Split('\\');
                        sSaveFile = sSaveFile.Substring(0, sSaveFile.Length - tokens[tokens.Length - 1].Length);
                        sSaveFile = sSaveFile + xmlCurrentTxn["TransPlugInName"].InnerText + "." +
                            xmlCurrentTxn.ParentNode["PrjVersion"].InnerText + ".xaml";
                        Xaml.Save(sSaveFile);
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are rethrown with the method name, as in CreatePrintPreview.
                throw new Exception(AssembleErrorMessage(exc, "CreateDynamicForm", ""));
            }
        }

		/// <summary>
		/// Given a stream that represents a valiant, parse the data for the valiant.
		/// For smaller integer types, set them to a string.
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
        private string SPJReadVariant(Stream stream)
        {
            try
            {
                // A variant is an integer type tag followed by a value whose encoding depends on
                // the tag.
                switch ((DelphiVariantTypes)(LegacyIO.SPJReadInteger(stream)))
                {
                    case DelphiVariantTypes.varEmpty:
                    case DelphiVariantTypes.varNull:
                    case DelphiVariantTypes.varOleStr:
                    case DelphiVariantTypes.varDispatch:
                    case DelphiVariantTypes.varError:
                    case DelphiVariantTypes.varUnknown:
                    case DelphiVariantTypes.varTypeMask:
                    case DelphiVariantTypes.varArray:
                    case DelphiVariantTypes.varByRef:
                        // These tags return null and read nothing beyond the tag.
                        return null;
                    case DelphiVariantTypes.varSmallInt:
                    case DelphiVariantTypes.varInteger:
                    case DelphiVariantTypes.varBoolean:
                    case DelphiVariantTypes.varByte:
                        // Small integer, boolean and byte tags are all read with SPJReadInteger
                        // and returned as decimal text, so a boolean comes back as a number.
                        return Convert.ToString(LegacyIO.SPJReadInteger(stream));
                    case DelphiVariantTypes.varSingle:
                    case DelphiVariantTypes.varDouble:
                    case DelphiVariantTypes.varCurrency:
                    case DelphiVariantTypes.varDate:
                        // Single, double, currency and date tags are all read with SPJReadFloat
                        // and formatted with Convert.ToString.
                        return Convert.ToString(LegacyIO.SPJReadFloat(stream));
                    case DelphiVariantTypes.varString:
                        return LegacyIO.SPJReadString(stream);
                    default:
                        // An unlisted tag returns an empty string rather than null, so callers can
                        // tell it apart from the null-returning tags.
                        return "";
                }
            }
            catch (Exception exc)
            {
                // Failures are rethrown with the method name, as elsewhere in this class.
                throw new Exception(AssembleErrorMessage(exc, "SPJReadVariant", ""));
            }
        }

		/// <summary>
		/// Read a property from the SPJ file.
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="node"></param>
        private void SPJReadProperty(Stream stream, XmlNode node)
        {
            // sPropertyName is declared outside the try so the error message can report which
            // property failed.
            string sPropertyName = "";
            string sData = "";

            try
            {
                // Read the property name.
                sPropertyName = LegacyIO.SPJReadString(stream);
                // Each property is a name, an integer type tag, then a value encoded according to
                // that tag.
                DelphiPropertyTypes propertyType = (DelphiPropertyTypes)LegacyIO.SPJReadInteger(stream);
                switch (propertyType)
                {
                    case DelphiPropertyTypes.tkInteger:
                    case DelphiPropertyTypes.tkChar:
                    case DelphiPropertyTypes.tkEnumeration:
                    case DelphiPropertyTypes.tkSet:
                    case DelphiPropertyTypes.tkWChar:
                        sData = Convert.ToString(LegacyIO.SPJReadInteger(stream));
                        break;

                    case DelphiPropertyTypes.tkFloat:
                        sData = Convert.ToString(LegacyIO.SPJReadFloat(stream));
                        break;

                    case DelphiPropertyTypes.tkString:
                    case DelphiPropertyTypes.tkLString:
                    case DelphiPropertyTypes.tkWString:
                        sData = LegacyIO.SPJReadString(stream);
                        break;

                    case DelphiPropertyTypes.tkVariant:
                        sData = SPJReadVariant(stream);
                        break;

                    case DelphiPropertyTypes.tkClass:
                        // Class-typed properties carry a length, and the stream is moved to
                        // lOldPosition + lLength afterwards, so the length counts from the start
                        // of the length field: at 100 with length 40 the next property starts at
                        // 140 however much was read.
                        long lOldPosition = stream.Position;
                        long lLength = LegacyIO.SPJReadInteger(stream);
                        switch (sPropertyName.ToUpper())
                        {
                            // The following types are not useful in the xaml
                            case "ACTION":
                            case "ACTIVECONTROL":
                            case "ACTIVEPAGE":
                            case "IMAGES":
                            case "MENU":
                            case "OBJECTMENUITEM":
                            case "POPUPMENU":
                            case "WINDOWMENU":
                                sPropertyName = "";
                                break;
                            // The following types are contained in the Color property
                            case "CONSTRAINTS":
                                sPropertyName = "";
                                break;
                            case "FONT":
                                sPropertyName = "";
                                break;
                            case "HORZSCROLLBAR":
                                sPropertyName = "";
                                break;
                            case "VERTSCROLLBAR":
                                sPropertyName = "";
                                break;
                            // The following types contain data that makes sense, but shouldn't be created by this method
                            case "LINES":
                                // Lines and Items keep their name and take a string read from
                                // inside the class block.
                                sData = LegacyIO.SPJReadString(stream);
                                break;
                            case "ITEMS":
                                sData = LegacyIO.SPJReadString(stream);
                                break;
                            case "CALCOLORS":
                                sPropertyName = "";
                                break;
                            case "COLUMNS":
                                // Columns and ColOptions are handed to their own readers, which
                                // write to the node themselves; the name is then carried on to the
                                // checks below.
                                SPJReadHLColumnList(stream, node, sPropertyName);
                                break;
                            case "COLOPTIONS":
                                SPJReadGridColumnOptions(stream, node, sPropertyName);
                                break;
                        }

                        // Move past the property (if the type is not supported)
                        stream.Position = lOldPosition + lLength;
                        // The jump to lOldPosition + lLength also skips any class data that was
                        // not read.
                        break;
                }

                // Don't process this if the sName/sPropertyName combination was blacklisted
                for (int iBaddie = 0; iBaddie < sPropertiesToIgnore.GetLength(0); iBaddie++)
                {
                    // Each row of sPropertiesToIgnore pairs a node name, or "All", with a property
                    // name; a match drops the property before any conversion.
                    if (sPropertyName == sPropertiesToIgnore[iBaddie, 1])
                    {
                        // The property is dropped for every control when the row says "All",
                        // otherwise only for the control whose element name matches.
                        if (sPropertiesToIgnore[iBaddie, 0] == "All" || sPropertiesToIgnore[iBaddie, 0] == node.Name)
                        {
                            return;
                        }
                    }
                }

                // Convert the property types
                switch (sPropertyName)
                {
                    case "Items":
                        // Items list filled at the end in the combo box.  Not after the
                        // subitems have been read, since this is a stack.  Once they are filled,
                        // containerContextStack.Pop() will happen and there will be an item
                        // on the stack that should NOT be popped!.  Other things already get
                        // here backwards - ex. Active property is first since it is stored
                        // on the stack.
                        sData = "";
                        break;
                    case "Caption":
                        // Change Caption to Text
                        if (sData == "")
                        {
                            // No need to add an empty label.
                            return;
                        }
                        // An empty Caption adds no attribute; a non-empty one is written as Text.
                        sPropertyName = "Text";
                        break;
                    case "MaxLength":
                        // Default value, no need
                        if (sData == "0")
                        {
                            return;
                        }
                        break;
                    case "Required":
                        // Required is a null property
                        if (sData == "1")
                        {
                            // Required is written only when set: "1" becomes "True" and anything
                            // else adds no attribute.
                            sData = "True";
                        }
                        else
                        {
                            return;
                        }
                        break;
                    case "AutoSelect":
                        if (sData == "0")
                        {
                            // AutoSelect is written only when turned off: "0" becomes "False" and
                            // any other value is dropped.
                            sData = "False";
                        }
                        else
                        {
                            return;
                        }
                        break;
                    case "Anchors":
                        // Default value, no need
                        if (sData == "0")
                        {
                            return;
                        }

                        // The Anchors number indexes sAnchorValues directly, so "5" writes
                        // sAnchorValues[5] as Anchor; a value outside the table throws and is
                        // reported through the catch below.
                        sData = sAnchorValues[Convert.ToInt32(sData)];
                        sPropertyName = "Anchor";
                        
                        break;
                    case "AutoSize":
                        // Default value, no need
                        if (sData == "1")
                        {
                            sData = "True";
                        }
                        else
                        {
                            return;
                        }
                        break;
                    case "TabStop":
                        // TabStop is written only when off: "1" is dropped and any other value
                        // becomes "False".
                        if (sData == "1")
                        {
                            return;
                        }
                        sData = "False";
                        break;
                    case "TabHeight":
                    case "TabWidth":
                        // Default value, no need
                        if (sData == "0")
                        {
                            return;
                        }
                        break;
                    case "MultiLine":
                        // Default value, no need
                        if (sData == "0")
                        {
                            return;
                        }
                        // Any non-zero MultiLine value is written as "True".
                        sData = "True";

                        break;
                    case "Style":
                        // For combo boxes, Style "1" is dropped and any other value becomes
                        // DropDownStyle="DropDownList"; on other controls Style passes through as
                        // read.
                        if (node.Name == sComboBoxClass)
                        {
                            if (sData == "1")
                            {
                                return;
                            }
                            sPropertyName = "DropDownStyle";
                            sData = "DropDownList";
                        }
                        break;
                    case "TabPosition":
                        if (node.Name == sTabControlClass)
                        {
                            // Tab controls map 1, 2 and 3 to Bottom, Left and Right under the name
                            // Alignment; any other value, including 0, adds no attribute.
                            switch (sData)
                            {
                                case "1":
                                    sData = "Bottom";
                                    break;
                                case "2":
                                    sData = "Left";
                                    break;
                                case "3":
                                    sData = "Right";
                                    break;
                                default:
                                    return;
                            }
                            sPropertyName = "Alignment";
                        }
                        break;
                    case "RaggedRight":
                        if (node.Name == sTabControlClass)
                        {
                            // RaggedRight "1" on a tab control becomes SizeMode="FillToRight";
                            // other values are dropped.
                            if (sData == "1")
                            {
                                sData = "FillToRight";
                                sPropertyName = "SizeMode";
                            }
                            else
                            {
                                return;
                            }
                        }
                        break;
                    case "DropDownCount":
                        if (node.Name == sComboBoxClass)
                        {
                            // A combo box drop-down count of 8 is dropped; other counts are
                            // written as MaxDropDownItems.
                            if (sData == "8")
                            {
                                return;
                            }
                            sPropertyName = "MaxDropDownItems";
                        }
                        break;
                    case "TabOrder":
                        // TabOrder keeps its value and is renamed TabIndex.
                        sPropertyName = "TabIndex";
                        break;
                    case "Token":
                        // A Token of "0" adds no attribute.
                        if (sData == "0")
                        {
                            return;
                        }
                        break;
                    case "Color":
                        // Buttons, labels, group boxes and the dynamic panel drop one fixed Color
                        // value, and combo and text boxes drop another; any other color, or any
                        // color on another control, is written as read.
                        switch (node.Name)
                        {
                            case sButtonClass:
                            case sLabelClass:
                            case sGroupBoxClass:
                            case sDynamicPanelClass:
                                if (sData == "-2147483633")
                                {
                                    return;
                                }
                                break;
                            case sComboBoxClass:
                            case sTextBoxClass:
                                if (sData == "-2147483643")
                                {
                                    return;
                                }
                                break;
                        }
                        break;
                }
                // Whatever name survived the conversions becomes an attribute on the control's
                // node.
                XmlNode propertyAttribute = node.OwnerDocument.CreateAttribute(sPropertyName);
                propertyAttribute.InnerText = sData;
                // SetNamedItem replaces an existing attribute of the same name, so when two
                // properties map to one name the one read later wins.
                node.Attributes.SetNamedItem(propertyAttribute);
            }
            catch (Exception exc)
            {
                // The rethrown message includes the property name, which may already be the
                // converted name if the failure came after conversion.
                throw new Exception(AssembleErrorMessage(exc, "SPJReadProperty", "Property=" + sPropertyName));
            }
        }
		#endregion
	}
}
