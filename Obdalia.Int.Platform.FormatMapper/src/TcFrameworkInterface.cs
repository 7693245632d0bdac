/*
 * Connects a caller to an external framework plug-in that is loaded by assembly and class name,
 * and turns each request into an XML exchange with it. Every public operation first builds a
 * format mapper and wires this class's events to it, so the host can supply formats, configuration
 * and lookups. It then connects if needed, wraps the caller's parameters in a
 * TcBspFrameworkRequest envelope, calls the plug-in, and either parses the response through the
 * mapper or filters it before returning it. Connection state lives in _Framework and _bConnected.
 * An operation that finds no connection on entry closes it again on success and on failure, while
 * a caller that connected first keeps the session across calls. Status elements in responses are
 * reported one by one through OnLogActivity, and ID and configuration lookups go out as events
 * whose handlers answer by filling the event arguments.
 */
namespace Obdalia.Int.Platform.FormatMapper
{
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Xml;
	using System.Xml.Xsl;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Diagnostics;
	using System.Security.Cryptography;

	using Obdalia.Pub.Map;

	using static Obdalia.Int.Pub.Common.EnumPublic;

	using Obdalia.Int.Pub.Integration;
	using Obdalia.Int.Platform.BSPPlugin;

	/// <summary>
	/// Holds a single plug-in session, so interleaved operations on one instance share _Framework,
	/// _bConnected and oBaseFormatMapper.
	/// </summary>
	public class TcFrameworkInterface
	{
		/// <summary>
		/// Created by InitializePlugInDll during Connect, and reset to null at the start of every
		/// Connect; a Disconnect does not clear it.
		/// </summary>
		private BSPBasePlugin _Framework = null;
		/// <summary>
		/// Set only after the plug-in's Connect returns without an Error severity; Connected also
		/// requires _Framework to be non-null.
		/// </summary>
		private bool _bConnected = false;

		/// <summary>
		/// Mapper of the latest operation; Connect overwrites it with its own Formats instance, so
		/// after an operation that had to connect it no longer holds that operation's mapper.
		/// </summary>
		private Formats oBaseFormatMapper;

		/// <summary>
		/// Handed to every ImportFormats mapper created by GetTransactions, ImportTransactions and
		/// ImportTransactionData.
		/// </summary>
		public ITokenMapper TokenMapper = null;

		private bool _bIntegrationCloudLogging = false;
		/// <summary>
		/// Batch size for the transaction-key lists GetTransactionList sends through
		/// OnRequestTransactionId; with 10000 and 25000 matching keys, three batches of 10000,
		/// 10000 and 5000 go out. It must be above zero because it is the divisor of the batch
		/// check.
		/// </summary>
		private int _iMaxFrameworkKeysPerRequest = 10000;

		/// <summary>
		/// Filled by BuildRequest; RequestData is inserted as raw text, so it must already be
		/// well-formed XML for the envelope to parse.
		/// </summary>
		private const string XML_FRAMEWORK_REQUEST = "<TcBspFrameworkRequest>" +
			"<RequestSchema>{0}</RequestSchema>" +
			"<ResponseSchema>{1}</ResponseSchema>" +
			"<RequestData Mode=\"Xml\">{2}</RequestData>" +
			"</TcBspFrameworkRequest>";

		/// <summary>
		/// Forwards to the plug-in; while no plug-in is loaded, reads give an empty string and
		/// writes are dropped.
		/// </summary>
		public string LogStr 
		{
			get
			{
				if (_Framework != null)
				{
					return _Framework.LogStr;
				}
				else
				{
					return string.Empty;
				}
			}
			set
			{
				if (_Framework != null)
				{
					_Framework.LogStr = value;
				}
			}
		}

		/// <summary>
		/// ReadCloudLogFile reads this path; without a plug-in it is empty and that method finds no
		/// file.
		/// </summary>
		public string LogFileName
		{
			get
			{
				if (_Framework != null)
				{
					return _Framework.LogFileName;
				}
				else
				{
					return string.Empty;
				}
			}
		}

		public bool IntegrationCloudLogging
		{
			get
			{
				return _bIntegrationCloudLogging;
			}
			set
			{
				_bIntegrationCloudLogging = value;
			}
		}

		/// <summary>
		/// Read on every batch check in GetTransactionList, so a change between calls takes effect
		/// on the next listing.
		/// </summary>
		public int MaxFrameworkKeysPerRequest { get { return _iMaxFrameworkKeysPerRequest; } set { _iMaxFrameworkKeysPerRequest = value; } }

		/// <summary>
		/// Copied onto the item, address and partner import mappers before they request their
		/// format.
		/// </summary>
		public string TokenPrefix = "T";

		/// <summary>
		/// Handed to each plug-in instance in InitializePlugInDll.
		/// </summary>
		private Enumerations.CallerContext _CallerContext = Enumerations.CallerContext.Inbound;
		public TcFrameworkInterface( Enumerations.CallerContext CallerContext )
		{
			_CallerContext = CallerContext;
		}

		/// <summary>
		/// Loads the plug-in from "&lt;AssemblyName&gt;.dll" with the type
		/// "&lt;AssemblyName&gt;.&lt;ClassName&gt;", both taken from the mapper. For example,
		/// AssemblyName "Demo.Bsp" with ClassName "Plugin" gives Demo.Bsp.dll and Demo.Bsp.Plugin.
		/// It then subscribes this class's handlers, so the plug-in's configuration,
		/// document-number, session, logging and property callbacks reach the host's events.
		/// </summary>
		private void InitializePlugInDll(Formats FormatMapper)
		{
			try
			{
				_Framework = BSPBasePlugin.GetBSPPluginInstance( FormatMapper.AssemblyName + ".dll" , FormatMapper.AssemblyName + "." + FormatMapper.ClassName );
				
				_Framework.CallerContext = this._CallerContext;
				_Framework.OnRequestTransactionConfiguration += new IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler(RequestTransactionConfiguration);
				_Framework.OnUpdateTransactionConfiguration += new IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler(UpdateTransactionConfiguration);
				_Framework.OnRequestNextDocumentNumber += OnRequestNextDocumentNumber;
				_Framework.OnRequestSessionID += OnRequestSessionID;
				_Framework.OnLogMessage += OnLogMessage;
				_Framework.OnRequestProperty += OnRequestProperty;
				_Framework.OnUpdateProperty += OnUpdateProperty;
			}
			catch (FormatMapperException)
			{
				// A FormatMapperException from the loader passes through unchanged; any other
				// failure is wrapped below with the assembly and class names added.
				throw;
			}
			catch (Exception exception)
			{
				// A null mapper fails before the loader is reached, so the wrapped message carries
				// empty names.
				if(FormatMapper == null )
				{
					throw new FormatMapperException(String.Format("InitializePlugInDll: AssemblyName={0}, ClassName={1}, Message={2}", string.Empty, string.Empty,  exception.Message));
				}
				throw new FormatMapperException( String.Format( "InitializePlugInDll: AssemblyName={0}, ClassName={1}, Message={2}", FormatMapper.AssemblyName.Replace("Quickbook", "QuickBook"), FormatMapper.ClassName.Replace("Quickbook", "QuickBook"), exception.Message.Replace("Quickbook", "QuickBook")));
			}
		}

		/// <summary>
		/// Empty until a mapper exists; afterwards it reflects whichever mapper was assigned last.
		/// </summary>
		public string Configuration{
			get {
				if( oBaseFormatMapper != null )
					return oBaseFormatMapper.Configuration;
				else
					return string.Empty;
			}
		}

		/// <summary>
		/// True only between a successful Connect and the next Disconnect.
		/// </summary>
		public bool Connected
		{
			get{return(_bConnected && _Framework != null);}
		}

		/// <summary>
		/// Always starts from scratch: it clears the plug-in and flag, builds a base Formats
		/// mapper, and asks the host for format and configuration. It then loads the plug-in and
		/// sends the configuration as the request data. An Error severity on the response root
		/// throws with its StatusMessage and leaves _bConnected false.
		/// </summary>
		public XmlNode Connect()
		{
			XmlNode oRequest;
			XmlNode oResponse = null;
			
			_Framework = null;
			_bConnected = false;
			
			oBaseFormatMapper = new Formats( this );
			oBaseFormatMapper.OnRequestFormat    += OnRequestFormat;
			oBaseFormatMapper.OnRequestConfiguration += OnRequestConfiguration;
			oBaseFormatMapper.OnRequestTransactionConfiguration += OnRequestTransactionConfiguration;
			oBaseFormatMapper.OnUpdateTransactionConfiguration += OnUpdateTransactionConfiguration;
			oBaseFormatMapper.OnRequestNextDocumentNumber += OnRequestNextDocumentNumber;
			// Both requests run before InitializePlugInDll, which takes AssemblyName and ClassName
			// from this mapper.
			oBaseFormatMapper.RequestFormat();
			oBaseFormatMapper.RequestConfiguration();

			InitializePlugInDll( oBaseFormatMapper );
			// The cloud-logging flag is pushed to the new plug-in here; DoConnect pushes it again
			// on calls that find an existing connection.
			_Framework.IntegrationCloudLogging = _bIntegrationCloudLogging;
			_Framework.OnRequestSessionID += OnRequestSessionID;

			// Schemas stay empty; the mapper's configuration text is the request data.
			oRequest = BuildRequest( string.Empty,string.Empty,oBaseFormatMapper.Configuration);
			
			oResponse = _Framework.Connect(oRequest);
			// Only attributes on the returned root are checked, and a null response counts as
			// success.
			if(oResponse != null && oResponse.Attributes["StatusSeverity"] != null && oResponse.Attributes["StatusSeverity"].Value == "Error"){
				throw new Exception(oResponse.Attributes["StatusMessage"].Value);
			}

			_bConnected = true;

			return oResponse;
		}

		/// <summary>
		/// The finally block clears the flag even when the plug-in throws, and the exception still
		/// propagates to the caller.
		/// </summary>
		public void Disconnect()
		{
			if(Connected)
			{
				try
				{
					_Framework.Disconnect();  
				}
				finally
				{
					_bConnected = false;
				}
			}
		}

		/// <summary>
		/// Builds a response shaped like the framework's, with an empty ResponseData and a single
		/// Status. It reports that status through ProcessResponseStatus with Info statuses
		/// included, so a success status is logged as well, and returns the TcBspFrameworkResponse
		/// root.
		/// </summary>
		private XmlNode HandleConnectionStatus(string sStatusCode, string sStatusSeverity, string sStatusMessage){
			StringBuilder sbXML = new StringBuilder();
			XmlWriter xmlWriter = XmlWriter.Create(sbXML);

			xmlWriter.WriteStartElement("TcBspFrameworkResponse");
			xmlWriter.WriteStartElement("ResponseData");
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("ResponseStatus");
			xmlWriter.WriteStartElement("Status");
			xmlWriter.WriteAttributeString("Mode","Xml");
			xmlWriter.WriteAttributeString("Status",sStatusCode);
			xmlWriter.WriteAttributeString("StatusSeverity",sStatusSeverity);
			xmlWriter.WriteAttributeString("StatusMessage",sStatusMessage);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			// The writer buffers output, so the flush is needed before the StringBuilder is read;
			// otherwise LoadXml would see truncated XML.
			xmlWriter.Flush();

			XmlDocument oDocument = new XmlDocument();
			oDocument.LoadXml(sbXML.ToString());
			ProcessResponseStatus(oDocument.DocumentElement, false, false);
			return oDocument.DocumentElement;
		}

		/// <summary>
		/// Turns an exception into the same status document, with code "0", severity Error and the
		/// exception message.
		/// </summary>
		protected XmlNode HandleConnectionError(Exception exception){
			string sStatusCode = "0";
			string sStatusSeverity = "Error";
			string sMessage = exception.Message;

			return HandleConnectionStatus(sStatusCode, sStatusSeverity, sMessage);

		}

		/// <summary>
		/// The item, address and partner lookups share one pattern. Each builds its mapper,
		/// connects on demand, sends the caller's parameters, logs non-Info statuses and
		/// disconnects only if it connected. It then parses the first child of the response root
		/// through that mapper.
		/// </summary>
		public XmlNode GetItems( XmlNode RequestParameters )
		{
			XmlNode oRequest,oResponse;
			// Recorded before DoConnect, so the method can tell whether it opened the connection
			// itself.
			bool pre_connected = Connected;

			ItemImportFormats FormatMapper = new ItemImportFormats( this );
			FormatMapper.OnRequestFormat			+= OnRequestFormat;
			FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
			FormatMapper.TokenPrefix = TokenPrefix;
			FormatMapper.RequestFormat();
			FormatMapper.RequestConfiguration();
			oBaseFormatMapper = FormatMapper;

			try{
				DoConnect();

				oRequest = BuildRequest(string.Empty,string.Empty,RequestParameters.OuterXml);

				oResponse = _Framework.GetItemList(oRequest);
				// Info statuses are left out; errors and warnings go to OnLogActivity before
				// parsing.
				ProcessResponseStatus(oResponse, true, false);

			}
			catch(Exception)
			{
				// Closes only a connection this call opened, then rethrows the original exception.
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}

			// Parsing runs after the disconnect, so a parse failure here leaves no session open
			// that this call created.
			return FormatMapper.ParseFrameworkData(oResponse.FirstChild);
		}

		/// <summary>
		/// Same flow as GetItems with the address mapper and the plug-in's address list.
		/// </summary>
		public XmlNode GetAddresses( XmlNode RequestParameters )
		{
			XmlNode oRequest = null;
			XmlNode oResponse = null;
			bool pre_connected = Connected;

			AddressImportFormats FormatMapper = new AddressImportFormats( this );
			FormatMapper.OnRequestFormat			+= OnRequestFormat;
			FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
			FormatMapper.TokenPrefix = TokenPrefix;
			FormatMapper.RequestFormat();
			FormatMapper.RequestConfiguration();
			oBaseFormatMapper = FormatMapper;

			try{
				DoConnect();
				oRequest = BuildRequest(string.Empty,string.Empty,RequestParameters.OuterXml);
				oResponse = _Framework.GetAddressList(oRequest);
				ProcessResponseStatus(oResponse, true, false);
			}
			catch(Exception)
			{
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}
			return FormatMapper.ParseFrameworkData(oResponse.FirstChild);
		}

		/// <summary>
		/// Same flow as GetItems with the partner mapper and the plug-in's partner list.
		/// </summary>
		public XmlNode GetPartnerNames( XmlNode RequestParameters )
		{
			XmlNode oRequest,oResponse;
			bool pre_connected = Connected;

			PartnerImportFormats FormatMapper = new PartnerImportFormats( this );
			FormatMapper.OnRequestFormat			+= OnRequestFormat;
			FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
			FormatMapper.TokenPrefix = TokenPrefix;
			FormatMapper.RequestFormat();
			FormatMapper.RequestConfiguration();
			oBaseFormatMapper = FormatMapper;

			try
			{
				DoConnect();
				oRequest = BuildRequest(string.Empty,string.Empty,RequestParameters.OuterXml);

				oResponse = _Framework.GetPartnerList(oRequest);
				ProcessResponseStatus(oResponse, true, false);

			}
			catch(Exception)
			{
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}

			return FormatMapper.ParseFrameworkData(oResponse.FirstChild);
		}

		/// <summary>
		/// Returns the plug-in's transaction list, filtered and annotated in place. The first pass
		/// sends the keys of matching transactions to OnRequestTransactionId in batches. The second
		/// pass looks up each key again, tags each Transactions node with a TransactionStatus of
		/// Processed or Unprocessed, and removes the nodes that fail the partner or status filter.
		/// </summary>
		public XmlNode GetTransactionList(XmlNode RequestParameters)
		{
			XmlNode oRequest,oResponse;
			
			string sPartnerID = string.Empty;
			int iTxnStatus=0;
			XmlNode oTransactionStatus;
			XmlNode oNode;
			XmlNode oSearchAllTransactions;
			bool bSearchAllTransactions = false;
			bool bImportAll = false;
			bool blProcessNode;
			List<String> oAllowedPartners = new List<String>();

			bool pre_connected = Connected;

			Formats FormatMapper = new Formats( this );
			FormatMapper.OnRequestFormat			+= OnRequestFormat;
			FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
			FormatMapper.RequestFormat();
			FormatMapper.RequestConfiguration();
			oBaseFormatMapper = FormatMapper;

			try
			{
				DoConnect();
				oRequest = BuildRequest(string.Empty,string.Empty,RequestParameters.OuterXml);

				oResponse = _Framework.GetTransactionList(oRequest);
				// Both lookups run on the envelope that wraps the caller's parameters, not on the
				// response.
				oTransactionStatus = oRequest.SelectSingleNode(string.Format("//Parameter[@Type='Transactions'][@Name='{0}']", "TxnStatus"));
				oSearchAllTransactions = oRequest.SelectSingleNode(string.Format("//Parameter[@Type='Transactions'][@Name='{0}']", "SearchAllTransactions"));
				// The text must equal "True" exactly, so "true" leaves the partner filter active.
				if (oSearchAllTransactions != null && oSearchAllTransactions.InnerText == Boolean.TrueString)
				{
					bSearchAllTransactions = true;
				}
				if(oTransactionStatus != null){
					// Processed maps to 1 and Unprocessed to 2; any other text, or a missing
					// parameter, maps to 0, which keeps both kinds.
					switch(oTransactionStatus.InnerText) {
						case "Processed":
							iTxnStatus = 1;
							break;
						case "Unprocessed":
							iTxnStatus = 2;
							break;
						default:
							iTxnStatus = 0;
							break;
					}

				}else{
					iTxnStatus = 0;
				}
				StringBuilder sbXML = null;
				XmlWriter xmlWriter = null;
				XmlWriterSettings settings = new XmlWriterSettings
				{
					OmitXmlDeclaration = true
				};
				int iElementCounter = 0;

				XmlNode oParameter = null;
				// The partner filter is set up only when not searching all; otherwise bImportAll
				// and the allowed list stay unused.
				if(!bSearchAllTransactions)
				{
					try
					{
						oParameter = oRequest.SelectSingleNode(string.Format("//Parameters/Parameter[@Name=\"{0}\"]", FormatMapping.Parameter.TradingPartners.ToString()));
					}
					catch {}
					if(oParameter != null)// allowed partners passed
					{
						// Empty entries are dropped, so "P1||P2" gives P1 and P2. A single "-1"
						// means every partner, and so does a missing parameter; in both cases a
						// transaction is kept when its partner ID resolves to a non-empty value.
						oAllowedPartners.AddRange(oParameter.InnerText.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
						if(oAllowedPartners.Count > 0 && oAllowedPartners.Count == 1 && oAllowedPartners[0] == "-1")
						{
							bImportAll = true;
						}
					}
					else
					{
						bImportAll = true;
					}
				}

				// Visits ResponseData/Transactions/Transactions below the response root; only
				// these nodes are batched and filtered.
				foreach(XmlNode oTopNode in oResponse.SelectNodes(string.Format("{0}/{1}", "ResponseData", "Transactions")))
				{
					foreach(XmlNode oInnerNode in oTopNode.SelectNodes("Transactions"))
					{
						// In SignatureMatch mode no partner lookups happen and no batches are
						// sent.
						if ( oInnerNode.Name == "Transactions" && oInnerNode["CustomerName"] != null && 
							this._Framework.ProcessingMode != ImportProcessingMode.SignatureMatch)
						{
							sPartnerID = RequestPartnerId( oInnerNode["CustomerName"].InnerText );
							// Sync only the requested partners' transactions
							if(bSearchAllTransactions || (!bImportAll && oAllowedPartners.Contains(sPartnerID)) || (bImportAll && ! string.IsNullOrEmpty(sPartnerID)))
							{								
								// Pass the transaction keys on in batches of MaxFrameworkKeysPerRequest
								if(oInnerNode["TransactionKey"] != null)
								{
									// Fires when the counter is 0, 10000, 20000 and so on. The
									// previous batch is closed and sent, then a new writer is
									// started. At 0 there is no previous batch, so nothing is sent
									// yet.
									if(iElementCounter % this.MaxFrameworkKeysPerRequest == 0)
									{
										if(sbXML != null)
										{
											xmlWriter.WriteEndElement();
											xmlWriter.WriteEndElement();
											xmlWriter.Flush();
											// The batch XML travels through the same handler as
											// single keys in the second pass, and its return value
											// is ignored.
											this.RequestTransactionId(sbXML.ToString());

										}
										
										sbXML = new StringBuilder();
										settings = new XmlWriterSettings
										{
											OmitXmlDeclaration = true
										};
										xmlWriter = XmlWriter.Create(sbXML, settings);
										
										xmlWriter.WriteStartElement("TcBspFrameworkResponse");
										xmlWriter.WriteStartElement("ResponseData");
									}
									// Only transactions with a TransactionKey are counted, so
									// batch boundaries follow written keys, not visited nodes.
									xmlWriter.WriteElementString("TransactionKey", oInnerNode["TransactionKey"].InnerText);
									iElementCounter++;
								}
							}
						}
					}
				}
				// Pass on the last batch of transaction keys
				if(xmlWriter != null)
				{
					// The writer exists only if at least one key was written, so an empty listing
					// sends no batch.
					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();
					xmlWriter.Flush();
					this.RequestTransactionId(sbXML.ToString());
				}
				
				// Every node passes the filter when searching all or in SignatureMatch mode;
				// otherwise the partner ID must be non-empty (import all) or on the allowed list.
				foreach(XmlNode oTopNode in oResponse.SelectNodes(string.Format("{0}/{1}", "ResponseData", "Transactions")))
				{
					foreach(XmlNode oInnerNode in oTopNode.SelectNodes("Transactions"))
					{
						if(oInnerNode.Name == "Transactions")
						{
							if(oInnerNode["CustomerName"] != null) 
							{
								if (bSearchAllTransactions)
								{
									blProcessNode = true;
								}
								else  if (_Framework.ProcessingMode == ImportProcessingMode.SignatureMatch)
								{
									blProcessNode = true;
								}
								else
								{
									sPartnerID = RequestPartnerId( oInnerNode["CustomerName"].InnerText );
									if(bImportAll)
									{
										blProcessNode = !string.IsNullOrEmpty(sPartnerID);
									}
									else
									{
										blProcessNode = oAllowedPartners.Contains(sPartnerID);
									}
								}
								if(blProcessNode && oInnerNode["TransactionKey"] != null) 
								{
									// In SignatureMatch mode no lookup is made and the ID stays
									// empty, so every kept transaction counts as unprocessed.
									// sPartnerID is reused here to hold the transaction ID.
									if (this._Framework.ProcessingMode == ImportProcessingMode.SignatureMatch)
									{
										sPartnerID = string.Empty;
									}
									else
									{
										sPartnerID = RequestTransactionId( oInnerNode["TransactionKey"].InnerText );
									}
									// With TxnStatus "Processed", a key that resolves to an ID
									// gets TransactionStatus Processed and a key that resolves to
									// empty is removed; "Unprocessed" does the opposite, and 0
									// tags both without removing either.
									switch(iTxnStatus ) 
									{
										case 1: // only return processed transactions
											if(! string.IsNullOrEmpty(sPartnerID))
											{
												oNode = oInnerNode.OwnerDocument.CreateElement("TransactionStatus");
												oNode.InnerText = "Processed";
												oInnerNode.AppendChild(oNode);
											}
											else
											{
												oInnerNode.ParentNode.RemoveChild(oInnerNode);
											}
											break;
										case 2:  // only return unprocessed transactions
											if(string.IsNullOrEmpty(sPartnerID))
											{
												oNode = oInnerNode.OwnerDocument.CreateElement("TransactionStatus");
												oNode.InnerText = "Unprocessed";
												oInnerNode.AppendChild(oNode);
											}
											else
											{
												oInnerNode.ParentNode.RemoveChild(oInnerNode);
											}
											break;
										case 0: // return processed and unprocessed transactions
											oNode = oInnerNode.OwnerDocument.CreateElement("TransactionStatus");
											if(string.IsNullOrEmpty(sPartnerID))
											{
												oNode.InnerText = "Unprocessed";
											}
											else
											{
												oNode.InnerText = "Processed";
											}
											oInnerNode.AppendChild(oNode);
											break;
										default:
											break;
									}

								}
								else
								{
									// Nodes that fail the filter or lack a TransactionKey are
									// removed from the response.
									oInnerNode.ParentNode.RemoveChild(oInnerNode);
								}
							}
							else
							{
								// Nodes without a CustomerName are removed even when searching
								// all.
								oInnerNode.ParentNode.RemoveChild(oInnerNode);
							}
						}
					}
				}
				// Statuses are logged after filtering, with Info statuses skipped.
				ProcessResponseStatus(oResponse, true, false);

			}
			catch(Exception )
			{
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}

			// The framework's own response root is returned, modified in place; no mapper parsing
			// is applied.
			return oResponse;
		}

		/// <summary>
		/// Returns the plug-in's raw import responses, with no mapper parsing and no status
		/// logging.
		/// </summary>
		public XmlNode GetTransactions( XmlNode RequestParameters )
		{
			XmlNode oRequest,oResponse, oResponseData;
			XmlNodeList oKeys;
			string sKeys = string.Empty;
			bool pre_connected = Connected;

			ImportFormats FormatMapper = new ImportFormats( this );
			FormatMapper.TokenMapper = TokenMapper;
			FormatMapper.OnRequestFormat			+= OnRequestFormat;
			FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
			FormatMapper.RequestFormat();
			FormatMapper.RequestConfiguration();
			oBaseFormatMapper = FormatMapper;

			try{
				DoConnect();
				// In batch mode the whole parameter set goes to the plug-in in a single call.
				if(_Framework.BatchImportProcessing)
				{
					oRequest = BuildRequest(string.Empty, string.Empty, RequestParameters.OuterXml);

					oResponse = _Framework.ImportTransactions(oRequest);
				}
				else
				{
					// Selects the Value elements of the transaction-key parameters; each one
					// becomes a separate plug-in call.
					oKeys = RequestParameters.SelectNodes( string.Format( "//{0}[@{1}='{2}'][@{3}='{4}']/{5}", EngineConstants.PARAMETERELEMENT, EngineConstants.TYPEATTRIBUTE, FormatMapping.ParameterTypeResponse.Transactions.ToString(), EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_TransactionKey, EngineConstants.VALUEELEMENT ) );

					// Every parameter whose Name is not the transaction key is joined into one
					// string and resent with each key.
					foreach(XmlNode oNode in RequestParameters.SelectNodes( string.Format( "//{0}[@{1}!='{2}']", EngineConstants.PARAMETERELEMENT, EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_TransactionKey ) ))
					{
						sKeys = sKeys + oNode.OuterXml;	
					}
					oResponse = null;
					XmlNode tempResponse = null;
					foreach(XmlNode oKey in oKeys)
					{
						// Each request holds one transaction-key parameter containing that key's
						// Value element, followed by the shared parameters.
						oRequest = BuildRequest( string.Empty,string.Empty, 
							string.Format( "<{0}><{1} {2}=\"{3}\" {4}=\"{5}\" >{6}</{1}>{7}</{0}>", EngineConstants.PARAMETERSELEMENT, 
							EngineConstants.PARAMETERELEMENT, EngineConstants.TYPEATTRIBUTE, FormatMapping.ParameterTypeResponse.Transactions.ToString(), EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_TransactionKey, oKey.OuterXml, sKeys ));
						tempResponse = _Framework.ImportTransactions( oRequest );
						// The first response becomes the result, and later responses have their
						// root's children imported and appended to it. If there are no keys the
						// method returns null.
						if(oResponse == null)
						{
							oResponse = tempResponse;
						}
						else
						{
							oResponseData = oResponse;
							foreach (XmlElement element in tempResponse.ChildNodes)
							{
								XmlNode importedElement = oResponseData.OwnerDocument.ImportNode(element, true);
								oResponseData.AppendChild(importedElement);
							}
						}
					}
				}
			}
			catch(Exception )
			{
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}
			return oResponse;
		}

		public XmlNode ImportTransactions( XmlNode RequestParameters )
		{
			return this.ImportTransactions(RequestParameters, false);
		}
		/// <summary>
		/// Imports and parses transactions. A new ImportFormats mapper is wired to the full set of
		/// lookup events unless ReUseMapper can use the current one.
		/// </summary>
		public XmlNode ImportTransactions( XmlNode RequestParameters, bool ReUseMapper )
		{
			XmlNode oRequest,oResponse;
			XmlNodeList oKeys;
			string sKeys = string.Empty;
			bool pre_connected = Connected;

			ImportFormats FormatMapper;
			
			// Reuse applies only when the stored mapper is an ImportFormats, which an intervening
			// Connect replaces with a base Formats.
			if(ReUseMapper && oBaseFormatMapper != null && oBaseFormatMapper is ImportFormats)
			{
				FormatMapper = (ImportFormats)oBaseFormatMapper;
			}
			else
			{
				FormatMapper = new ImportFormats( this );
				FormatMapper.TokenMapper = this.TokenMapper;
				FormatMapper.OnRequestFormat				+= OnRequestFormat;
				FormatMapper.OnRequestConfiguration			+= OnRequestConfiguration;
				FormatMapper.OnRequestTransactionConfiguration += OnRequestTransactionConfiguration;
				FormatMapper.OnUpdateTransactionConfiguration += OnUpdateTransactionConfiguration;
				FormatMapper.OnRequestAddress				+= OnRequestAddress;
				FormatMapper.OnRequestFieldConversion		+= OnRequestFieldConversion;
				FormatMapper.OnRequestTradingPartner		+= OnRequestTradingPartner;
				FormatMapper.OnRequestSecondFileName		+= OnRequestSecondFileName;
				FormatMapper.OnRequestItemTranslation		+= OnRequestItemTranslation;
				FormatMapper.OnRequestLinkBackDocument		+= OnRequestLinkBackDocument;
				FormatMapper.OnRequestMap					+= OnRequestMap;
				FormatMapper.OnSaveTransaction				+= OnSaveTransaction;
				FormatMapper.OnProcessError					+= OnProcessError;
				FormatMapper.RequestFormat();
				FormatMapper.RequestConfiguration();
				oBaseFormatMapper = FormatMapper;
			}
			try{
				DoConnect();
				if(_Framework.BatchImportProcessing)
				{
					oRequest = BuildRequest(string.Empty, string.Empty, RequestParameters.OuterXml);

					oResponse = _Framework.ImportTransactions(oRequest);

					// The raw response is logged without Info statuses; after parsing, every
					// status is logged, Info included.
					ProcessResponseStatus(oResponse, true, false);

					oResponse = FormatMapper.ParseFrameworkData( oResponse );
					
					ProcessResponseStatus( oResponse, false, false );
				}
				else
				{
					oKeys = RequestParameters.SelectNodes( string.Format( "//{0}[@{1}='{2}'][@{3}='{4}']/{5}", EngineConstants.PARAMETERELEMENT, EngineConstants.TYPEATTRIBUTE, FormatMapping.ParameterTypeResponse.Transactions.ToString(), EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_TransactionKey, EngineConstants.VALUEELEMENT ) );

					foreach(XmlNode oNode in RequestParameters.SelectNodes( string.Format( "//{0}[@{1}!='{2}']", EngineConstants.PARAMETERELEMENT, EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_TransactionKey ) ))
					{
						sKeys = sKeys + oNode.OuterXml;	
					}
					oResponse = null;
					// One plug-in call per selected key, with the same request shape as
					// GetTransactions.
					foreach(XmlNode oKey in oKeys)
					{
						oRequest = BuildRequest( string.Empty,string.Empty, 
							string.Format( "<{0}><{1} {2}=\"{3}\" {4}=\"{5}\" >{6}</{1}>{7}</{0}>", EngineConstants.PARAMETERSELEMENT, 
							EngineConstants.PARAMETERELEMENT, EngineConstants.TYPEATTRIBUTE, FormatMapping.ParameterTypeResponse.Transactions.ToString(), EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_TransactionKey, oKey.OuterXml, sKeys ));
						// The statuses of the parsed responses are joined under the first one's
						// ResponseStatus. With no keys the method returns null.
						XmlNode tempResponse = _Framework.ImportTransactions( oRequest );
						if(tempResponse != null)
						{
							// Each response is logged and parsed as soon as it arrives, so
							// statuses reach OnLogActivity in key order.
							ProcessResponseStatus(tempResponse, true, false);

							tempResponse = FormatMapper.ParseFrameworkData( tempResponse );

							ProcessResponseStatus(tempResponse, false, false);
							if(oResponse == null)
							{
								oResponse = tempResponse;
							}
							else
							{
								XmlNode oStatuses = oResponse.SelectSingleNode("ResponseStatus");
								foreach (XmlNode status in tempResponse.SelectNodes("ResponseStatus/Status"))
								{
									oStatuses.AppendChild(oStatuses.OwnerDocument.ImportNode(status, true));
								}
							}
						}
					}
				}
			}
			catch(Exception )
			{
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}
			return oResponse;
		}

		public XmlNode ImportTransactionData( XmlNode RequestParameters )
		{
			return this.ImportTransactionData(RequestParameters, false);
		}
		/// <summary>
		/// Parses a framework response obtained elsewhere; it neither connects nor contacts the
		/// plug-in.
		/// </summary>
		public XmlNode ImportTransactionData( XmlNode ResponseData, bool ReUseMapper )
		{
			XmlNode oResponse;

			ImportFormats FormatMapper;
			
			if(ReUseMapper && oBaseFormatMapper != null && oBaseFormatMapper is ImportFormats)
			{
				FormatMapper = (ImportFormats)oBaseFormatMapper;
			}
			else
			{
				FormatMapper = new ImportFormats( this );
				FormatMapper.TokenMapper = this.TokenMapper;
				FormatMapper.OnRequestFormat				+= OnRequestFormat;
				FormatMapper.OnRequestConfiguration			+= OnRequestConfiguration;
				FormatMapper.OnRequestTransactionConfiguration += OnRequestTransactionConfiguration;
				FormatMapper.OnUpdateTransactionConfiguration += OnUpdateTransactionConfiguration;
				FormatMapper.OnRequestAddress				+= OnRequestAddress;
				FormatMapper.OnRequestFieldConversion		+= OnRequestFieldConversion;
				FormatMapper.OnRequestTradingPartner		+= OnRequestTradingPartner;
				FormatMapper.OnRequestSecondFileName		+= OnRequestSecondFileName;
				FormatMapper.OnRequestItemTranslation		+= OnRequestItemTranslation;
				FormatMapper.OnRequestLinkBackDocument		+= OnRequestLinkBackDocument;
				FormatMapper.OnRequestMap					+= OnRequestMap;
				FormatMapper.OnSaveTransaction				+= OnSaveTransaction;
				FormatMapper.OnProcessError					+= OnProcessError;
				FormatMapper.RequestFormat();
				FormatMapper.RequestConfiguration();
				oBaseFormatMapper = FormatMapper;
			}
			try{
				// Because ProcessResponseStatus searches the whole owner document, statuses
				// anywhere in ResponseData's document are reported.
				ProcessResponseStatus(ResponseData, true, false);
				oResponse = FormatMapper.ParseFrameworkData( ResponseData );
				ProcessResponseStatus( oResponse, false, false );
			}
			catch(Exception )
			{
				throw;
			}
			return oResponse;
		}

		/// <summary>
		/// Never throws a connection failure to the caller; the exception message becomes the
		/// status, with code "0" and severity Error, while success gives code "1".
		/// </summary>
		public XmlNode TestConnection()
		{
			string sStatusCode;
			string sStatusSeverity;
			string sStatusMessage;
			bool pre_connected = Connected;

			ExportFormats FormatMapper = new ExportFormats( this );
			FormatMapper.OnRequestFormat			+= OnRequestFormat;
			FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
			FormatMapper.RequestFormat();
			FormatMapper.RequestConfiguration();
			oBaseFormatMapper = FormatMapper;

			//establish a connect
			try
			{
				DoConnect();

				sStatusCode = "1";
				sStatusSeverity = FormatMapping.StatusSeverity_Success;
				sStatusMessage = "Connection successful";
			}catch(Exception ex) {
				// The message passes through unchanged, so the caller sees the plug-in's or
				// Connect's own text.
				sStatusCode = "0";
				sStatusSeverity = FormatMapping.StatusSeverity_Error;
				sStatusMessage = ex.Message;
			}

			if(!pre_connected)
			{
				Disconnect();
			}

			return HandleConnectionStatus(sStatusCode, sStatusSeverity, sStatusMessage);

		}

		public XmlNode ExportTransactions( XmlNode RequestParameters )
		{
			return ExportTransactions(RequestParameters, false);
		}
		public XmlNode ExportTransactions( XmlNode RequestParameters, bool ReUseMapper )
		{
			XmlNode oRequest,oResponse;
			XmlNode oExportDataNode = null;
			List<XmlNode> oAllExportStatusResponse = new List<XmlNode>();
			XmlAttribute oAppendAttribute;
			int iExportCounter = 0;

			bool pre_connected = Connected;

			ExportFormats FormatMapper;

			// Reuse applies only when the stored mapper is an ExportFormats.
			if(ReUseMapper && oBaseFormatMapper != null && oBaseFormatMapper is ExportFormats)
			{
				FormatMapper = (ExportFormats)oBaseFormatMapper;
			}
			else
			{
				FormatMapper = new ExportFormats( this );
				FormatMapper.OnRequestFormat			+= OnRequestFormat;
				FormatMapper.OnRequestConfiguration     += OnRequestConfiguration;
				FormatMapper.OnRequestNextDocumentNumber += OnRequestNextDocumentNumber;
				FormatMapper.OnRequestTransactionConfiguration += OnRequestTransactionConfiguration;
				FormatMapper.OnUpdateTransactionConfiguration += OnUpdateTransactionConfiguration;
				FormatMapper.OnProcessError					+= OnProcessError;
				FormatMapper.RequestFormat();
				FormatMapper.RequestConfiguration();
				oBaseFormatMapper = FormatMapper;
			}
			try
			{
				DoConnect();
				// In batch mode a single call is made, its statuses are logged with Info included,
				// and the response is returned without merging statuses.
				if(_Framework.BatchExportProcessing)
				{
					oRequest = BuildRequest(string.Empty,string.Empty,RequestParameters.OuterXml);

					oResponse = _Framework.ExportTransactions(oRequest);

					ProcessResponseStatus(oResponse, false, false);
				}
				else
				{
					// Selects the transaction elements inside export-data parameters; each
					// document is exported with a separate plug-in call.
					XmlNodeList documents = RequestParameters.SelectNodes( string.Format( "//{0}[@{1}='{2}'][@{3}='{4}']/{5}", EngineConstants.PARAMETERELEMENT, EngineConstants.TYPEATTRIBUTE, FormatMapping.ParameterTypeRequest.Transactions.ToString(), EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_EXPORTDATA, EngineConstants.TRANSACTIONELEMENT ) );

					oResponse = null;
					// Carried from call to call: when a response returns a Parameters element, it
					// replaces the configuration sent with the next document.
					string configuration = FormatMapper.Configuration;
					foreach(XmlNode oDocument in documents)
					{
						// The request holds the document plus a parameter whose Type and Name are
						// both Configuration, carrying the current configuration text.
						oRequest = BuildRequest( string.Empty,string.Empty, 
							string.Format( "<{0}><{1} {2}=\"{3}\" {4}=\"{5}\">{6}</{1}><{1} {2}=\"{7}\" {4}=\"{7}\">{8}</{1}></{0}>", EngineConstants.PARAMETERSELEMENT, 
							EngineConstants.PARAMETERELEMENT, EngineConstants.TYPEATTRIBUTE, FormatMapping.ParameterTypeRequest.Transactions.ToString(), EngineConstants.NAMEATTRIBUTE, EngineConstants.PARAMETER_EXPORTDATA, oDocument.OuterXml, FormatMapping.ParameterTypeRequest.Configuration.ToString(), configuration ));
						// oResponse is replaced on every iteration, so only the last document's
						// response is returned, with the merged statuses added afterwards.
						oResponse = _Framework.ExportTransactions( oRequest );
						XmlNode ResponseConfigurationNode;
						if(oResponse.SelectSingleNode(string.Format("//{0}//{1}//{2}", FormatMapping.ResponseXMLElement, FormatMapping.ResponseStatusXMLElement, FormatMapping.StatusElement)) != null)
						{
							// Each status is tagged with the position of its document, so the
							// third document's statuses get Index "2", and is then collected for
							// the final merge.
							foreach(XmlNode statusNode in oResponse.SelectSingleNode(string.Format("//{0}//{1}", FormatMapping.ResponseXMLElement, FormatMapping.ResponseStatusXMLElement)).ChildNodes)
							{
								if ((oAppendAttribute = statusNode.Attributes["Index"]) == null)
								{
									oAppendAttribute = statusNode.OwnerDocument.CreateAttribute("Index");
									statusNode.Attributes.SetNamedItem(oAppendAttribute);
								}

								oAppendAttribute.InnerText = iExportCounter.ToString();

								//Add Element to export status list
								oAllExportStatusResponse.Add(statusNode);
							}
						}

						// The search is document-wide, so the first Parameters element under the
						// response root is used.
						ResponseConfigurationNode = oResponse.SelectSingleNode(string.Format("//{0}//{1}", FormatMapping.ResponseXMLElement, EngineConstants.PARAMETERSELEMENT));
						if(ResponseConfigurationNode != null) {
							configuration = ResponseConfigurationNode.OuterXml;
						}

						ProcessResponseStatus(oResponse, false, false);
						
						iExportCounter++;
					}

				}
			}
			catch(Exception )
			{
				if(!pre_connected)
				{
					Disconnect();
				}
				throw;
			}
			if(!pre_connected)
			{
				Disconnect();
			}

			//Write all Status together and append response.
			WriteAllExportStatusResponse(oAllExportStatusResponse, ref oResponse);
			// In batch mode, or when no status was collected, the response is returned unchanged.
			return oResponse;
		}

		/// <summary>
		/// Removes the ResponseStatus element from the last response and copies that response into
		/// a new document. It then appends a fresh ResponseStatus with one Status per collected
		/// node and hands back the new root through the ref parameter. The collected nodes come
		/// from earlier responses' documents, so their attributes are copied by value rather than
		/// importing the nodes.
		/// </summary>
		private void WriteAllExportStatusResponse(List<XmlNode> lstStatuesResponseNodeList, ref XmlNode xmlNodeAllResponse)
		{
			//skip when no export with in the batch
			if (lstStatuesResponseNodeList.Count == 0)
			{
				return;
			}

			// A new document is needed because the new Status elements must belong to the same
			// owner document as the response they are appended to.
			XmlDocument oXmlDocument = new XmlDocument();

			//remove all the transactions export status from xmlResponse not needed. 
			xmlNodeAllResponse.RemoveChild(xmlNodeAllResponse.SelectSingleNode(string.Format(string.Format("//{0}/{1}", FormatMapping.ResponseXMLElement, FormatMapping.ResponseStatusXMLElement))));
			//convert to xml document
			oXmlDocument.AppendChild(oXmlDocument.ImportNode(xmlNodeAllResponse, true));

			//find the response root node
			XmlNode xmlNodeTcBspFrameworkResponse = oXmlDocument.SelectSingleNode(string.Format(string.Format("//{0}", FormatMapping.ResponseXMLElement)));

			//Append new statuse node
			XmlNode xmlNodeStatuses = oXmlDocument.CreateElement(FormatMapping.ResponseStatusXMLElement);
			// Appended after ResponseData, so the merged statuses form the last child of the root.
			xmlNodeTcBspFrameworkResponse.AppendChild(xmlNodeStatuses);

			XmlNode xmlStatues = oXmlDocument.SelectSingleNode(string.Format(string.Format("//{0}/{1}", FormatMapping.ResponseXMLElement, FormatMapping.ResponseStatusXMLElement)));

			//Append new status for all transactions.
			XmlAttribute xmlNodeAttribute = null;
			foreach (XmlNode oNode in lstStatuesResponseNodeList)
			{
				XmlElement xmlStatus = oXmlDocument.CreateElement(FormatMapping.StatusElement);

				// Only these six attributes are copied, and only when present on the source
				// status; xmlNodeAttribute is a null scratch value that each call overwrites
				// locally.
				SetNodeAttribute(xmlStatus, xmlNodeAttribute, FormatMapping.StatusCodeAttribute, oNode);
				SetNodeAttribute(xmlStatus, xmlNodeAttribute, FormatMapping.StatusSeverityAttribute, oNode);
				SetNodeAttribute(xmlStatus, xmlNodeAttribute, FormatMapping.StatusMessageAttribute, oNode);
				SetNodeAttribute(xmlStatus, xmlNodeAttribute, FormatMapping.TransactionTypeAttribute, oNode);
				SetNodeAttribute(xmlStatus, xmlNodeAttribute, FormatMapping.TransactionKeyAttribute, oNode);
				SetNodeAttribute(xmlStatus, xmlNodeAttribute, FormatMapping.TransactionIDAttribute, oNode);

				//add the status into the response xmlnode.
				xmlStatues.AppendChild(xmlStatus);
			}

			//return with all the nodes
			xmlNodeAllResponse = oXmlDocument.DocumentElement;
		}

		private void WriteResponseDataXML(XmlWriter xmlWriter, string _attribute)
		{
			xmlWriter.WriteStartElement("TcBspFrameworkResponse");
			xmlWriter.WriteStartElement("ResponseData");
			xmlWriter.WriteAttributeString("Mode", _attribute);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("ResponseStatus");
		}

		private void WriteResponseDataXMLEnd(XmlWriter xmlWriter)
		{
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
		}

		/// <summary>
		/// Copies one attribute from the source node to the target. If the source lacks it, the
		/// target is left untouched; an existing target attribute has its value overwritten.
		/// </summary>
		private void SetNodeAttribute(XmlNode xmlAppendNode, XmlAttribute xmlAppendAttribute, string sAttribute, XmlNode responseXmlNode)
		{
			string sAttributeValue = string.Empty;

			if (responseXmlNode.Attributes[sAttribute] == null)
			{
				return;
			}

			sAttributeValue = responseXmlNode.Attributes[sAttribute].Value;
			if ((xmlAppendAttribute = xmlAppendNode.Attributes[sAttribute]) == null)
			{
				xmlAppendAttribute = xmlAppendNode.OwnerDocument.CreateAttribute(sAttribute);
				xmlAppendNode.Attributes.SetNamedItem(xmlAppendAttribute);
			}
			xmlAppendAttribute.InnerText = sAttributeValue;
		}		

		public XmlNode SetConfiguration( XmlNode RequestParameters )
		{
			return null;
		}

		/// <summary>
		/// Builds a single Status element and raises OnLogActivity with its XML text. Key and ID
		/// attributes are left out when null or empty, and nothing is built when no one is
		/// subscribed.
		/// </summary>
		public void LogActivity(string StatusSeverity, string StatusCode, string StatusMessage, string TransactionKey, string TransactionID)
		{
			if (OnLogActivity != null)
			{
				MemoryStream memStr = new MemoryStream();
				XmlTextWriter xmlStatus = new XmlTextWriter( memStr, null );
				UTF8Encoding encoding = new UTF8Encoding();
				xmlStatus.WriteStartElement(Obdalia.Int.Platform.FormatMapper.FormatMapping.StatusElement);
				xmlStatus.WriteAttributeString(Obdalia.Int.Platform.FormatMapper.FormatMapping.StatusCodeAttribute, StatusCode);
				xmlStatus.WriteAttributeString(Obdalia.Int.Platform.FormatMapper.FormatMapping.StatusSeverityAttribute, StatusSeverity);
				xmlStatus.WriteAttributeString(Obdalia.Int.Platform.FormatMapper.FormatMapping.StatusMessageAttribute, StatusMessage);
				if (!string.IsNullOrEmpty(TransactionKey))
				{
					xmlStatus.WriteAttributeString(Obdalia.Int.Platform.FormatMapper.FormatMapping.TransactionKeyAttribute, TransactionKey);
				}
				if (!string.IsNullOrEmpty(TransactionID))
				{
					xmlStatus.WriteAttributeString(Obdalia.Int.Platform.FormatMapper.FormatMapping.TransactionIDAttribute, TransactionID);
				}
				xmlStatus.WriteEndElement();
				xmlStatus.Flush();
				FormatMapperEventArgs evRequest = new FormatMapperEventArgs();
				// GetBuffer can be longer than the written data, so Length bounds the decode; the
				// flush above is needed so the buffer holds the whole element.
				evRequest.Request = encoding.GetString(memStr.GetBuffer(),0,(Int32)memStr.Length);
				OnLogActivity(this, evRequest);
			}
		}

		/// <summary>
		/// Returns the TcBspFrameworkRequest root element. Setting InnerXml throws XmlException
		/// when the inserted request data is not well-formed.
		/// </summary>
		private XmlNode BuildRequest( string RequestSchema, string ResponseSchema, string RequestData )
		{
			XmlDocument oXMLDoc;
			oXMLDoc = new XmlDocument();
			oXMLDoc.InnerXml = String.Format( XML_FRAMEWORK_REQUEST,
				RequestSchema,ResponseSchema,RequestData);

			return oXMLDoc.FirstChild;
		}

		/// <summary>
		/// Raises OnLogActivity once per Status element, passing its outer XML. The XPath starts
		/// with "//", so it searches the whole owner document, not only the given node.
		/// SkipInfoStatus drops only statuses whose severity text is exactly "Info"; a status with
		/// no severity is still reported.
		/// </summary>
		private void ProcessResponseStatus( XmlNode Response, bool SkipInfoStatus, bool AddIndex)
		{
			FormatMapperEventArgs evRequest;
			Int32 iIndex=0;
			XmlAttribute oAppendAttribute;

			if( OnLogActivity != null && Response != null ){
				 foreach( XmlNode oStatus in Response.SelectNodes( String.Format("//{0}/{1}",FormatMapping.ResponseStatusXMLElement,FormatMapping.StatusElement) )){
					if(!SkipInfoStatus ||
						oStatus.Attributes[FormatMapping.StatusSeverityAttribute] == null ||
						oStatus.Attributes[FormatMapping.StatusSeverityAttribute].InnerText != "Info" ){
						evRequest = new FormatMapperEventArgs();
						// Indexes count reported statuses only; with Info, Error and Warning and
						// Info skipped, Error gets 0 and Warning 1.
						if( AddIndex )
						{
							if((oAppendAttribute = oStatus.Attributes["Index"]) == null)
							{
								oAppendAttribute = oStatus.OwnerDocument.CreateAttribute("Index");
								oStatus.Attributes.SetNamedItem(oAppendAttribute);
							}
							oAppendAttribute.InnerText = iIndex.ToString();
						}
						evRequest.Request = oStatus.OuterXml;
						OnLogActivity( this, evRequest );
						iIndex++;
					}
				 }
			 }
		}

		/// <summary>
		/// Returns whatever the handler puts in Response; with no subscriber it returns empty,
		/// which GetTransactionList treats as unprocessed.
		/// </summary>
		private String RequestTransactionId( String TransactionKey )
		{
			if( OnRequestTransactionId != null )
			{
				FormatMapperEventArgs evRequest = new FormatMapperEventArgs();
				evRequest.Request = TransactionKey;
				OnRequestTransactionId( this, evRequest );
				return evRequest.Response;
			}
			else 
				return string.Empty;
		}

		/// <summary>
		/// An empty result means the customer has no partner; such transactions are dropped under
		/// import all.
		/// </summary>
		private String RequestPartnerId( String CustomerID )
		{
			if( OnRequestPartnerId != null )
			{
				FormatMapperEventArgs evRequest = new FormatMapperEventArgs();
				evRequest.Request = CustomerID;
				OnRequestPartnerId( this, evRequest );
				return evRequest.Response;
			}
			else
				return "";
		}

		/// <summary>
		/// Runs the handler below synchronously and returns the configuration it left in the
		/// arguments.
		/// </summary>
		private string RequestTransactionConfiguration(string AccountID, string TransactionFormat, bool MergeConfigurations=false)
		{
			IntegrationConfigurationEventArgs evRequest = new IntegrationConfigurationEventArgs(AccountID,TransactionFormat,MergeConfigurations);
			RequestTransactionConfiguration(this, evRequest);
			return evRequest.Configuration;
		}

		/// <summary>
		/// Serves the plug-in's configuration requests. It builds a RequestConfiguration element
		/// listing only the non-empty identifiers, asks the host, and copies the host's answer into
		/// e.Configuration. With no subscriber, e.Configuration is left as it was.
		/// </summary>
		private void RequestTransactionConfiguration(object sender, IntegrationConfigurationEventArgs e)
		{
			if( OnRequestTransactionConfiguration != null )
			{
				StringBuilder sbXML = new StringBuilder();
				XmlWriter xmlWriter = XmlWriter.Create(sbXML, new XmlWriterSettings { OmitXmlDeclaration = true } );
				xmlWriter.WriteStartElement("RequestConfiguration");
				if(!String.IsNullOrEmpty(e.AccountID))
					xmlWriter.WriteElementString(FormatMapping.AccountIDElement,e.AccountID);
				if(!String.IsNullOrEmpty(e.TradingPartner))
					xmlWriter.WriteElementString(FormatMapping.PartnerNameElement,e.TradingPartner);
				if(!String.IsNullOrEmpty(e.TransactionID))
					xmlWriter.WriteElementString(FormatMapping.TransactionIDElement,e.TransactionID);
				if(!String.IsNullOrEmpty(e.TransactionFormat))
					xmlWriter.WriteElementString(FormatMapping.FormatNameElement,e.TransactionFormat);
				xmlWriter.WriteEndElement();
				xmlWriter.Flush();
				FormatMapperEventArgs evRequest = new FormatMapperEventArgs(sbXML.ToString());
				OnRequestTransactionConfiguration( this, evRequest );
				e.Configuration = evRequest.Response;
			}
		}

		private void UpdateTransactionConfiguration(string AccountID, string TransactionFormat, string Configuration)
		{
			IntegrationConfigurationEventArgs evRequest = new IntegrationConfigurationEventArgs(AccountID,TransactionFormat,Configuration,false);
			UpdateTransactionConfiguration(this, evRequest);
		}

		/// <summary>
		/// Merges a configuration update into the current one before telling the host. The current
		/// configuration is fetched first, and each of its Parameters/Parameter elements takes the
		/// value of the Configuration-type parameter with the same Name in the update. The host is
		/// notified only when at least one value changed. For example, current A=1 with update A=2
		/// triggers the event, while update A=1 alone does not.
		/// </summary>
		private void UpdateTransactionConfiguration(object sender, IntegrationConfigurationEventArgs e)
		{
			XmlDocument xConf = null;
			XmlDocument xUpdateConf = null;
			if( OnUpdateTransactionConfiguration != null )
			{
				string sConfigurationXML = RequestTransactionConfiguration(e.AccountID, e.TransactionFormat, false);
				xConf = new XmlDocument();
				xConf.InnerXml = sConfigurationXML;
				xUpdateConf = new XmlDocument();
				xUpdateConf.InnerXml = e.Configuration;
				XmlNode xUpdateNode = null;
				bool blUpdateAllConfiguration = false;
				List<string> lstWhatParameters = new List<string>();
				// Parameters present only in the update are ignored, because the loop walks the
				// current configuration.
				foreach(XmlNode oConfNode in xConf.SelectNodes("Parameters/Parameter"))
				{
					xUpdateNode = xUpdateConf.SelectSingleNode(string.Format("Parameters/Parameter[@Type='Configuration'][@Name='{0}']", oConfNode.Attributes["Name"].InnerText));
					if(xUpdateNode != null)
					{
						lstWhatParameters.Add(oConfNode.Attributes["Name"].InnerText);
						// Values are compared as inner text, so whitespace differences also count
						// as a change.
						if(oConfNode.InnerText != xUpdateNode.InnerText)
						{
							oConfNode.InnerText = xUpdateNode.InnerText;
							blUpdateAllConfiguration = true;
						}
					}
				}
				if(blUpdateAllConfiguration)
				{
					// The merged full configuration replaces the partial update in the shared
					// arguments, so the plug-in sees the merged result after the event.
					e.Configuration = xConf.InnerXml;
					StringBuilder sb = new StringBuilder();
					XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true } );
					writer.WriteStartElement("UpdateConfiguration");
					if(!String.IsNullOrEmpty(e.AccountID))
						writer.WriteElementString(FormatMapping.AccountIDElement,e.AccountID);
					if(!String.IsNullOrEmpty(e.TradingPartner))
						writer.WriteElementString(FormatMapping.PartnerNameElement,e.TradingPartner);
					if(!String.IsNullOrEmpty(e.TransactionID))
						writer.WriteElementString(FormatMapping.TransactionIDElement,e.TransactionID);
					if(!String.IsNullOrEmpty(e.TransactionFormat))
						writer.WriteElementString(FormatMapping.FormatNameElement,e.TransactionFormat);
					if(!String.IsNullOrEmpty(e.TransactionFormat))
						writer.WriteElementString(FormatMapping.ConfigurationElement,e.Configuration);
					writer.WriteEndElement();
					writer.Flush();
					FormatMapperEventArgs evRequest = new FormatMapperEventArgs(sb.ToString());
					OnUpdateTransactionConfiguration( this, evRequest );
				}
			}
		}

		/// <summary>
		/// Connects only when no session is open, and Connect's Error check is repeated on its
		/// result. An existing session just has the current cloud-logging flag pushed to the
		/// plug-in.
		/// </summary>
		private void DoConnect()
		{
			if (!Connected)
			{
				try 
				{
					XmlNode oResponse;
					oResponse = Connect();			
					if(oResponse != null && oResponse.Attributes["StatusSeverity"] != null && oResponse.Attributes["StatusSeverity"].Value == "Error"){
						throw new Exception(oResponse.Attributes["StatusMessage"].Value);
					}
				} catch(Exception) {
					throw;
				}
			}
			else
			{
				_Framework.IntegrationCloudLogging = _bIntegrationCloudLogging;
			}
		}

		/// <summary>
		/// Handlers answer a request by setting Response on the event arguments; the private
		/// Request helpers return that value.
		/// </summary>
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestFormat;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestConfiguration;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestTransactionConfiguration;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnUpdateTransactionConfiguration;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestTransactionId;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestPartnerId;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestAddress;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestFieldConversion;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestTradingPartner;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestSecondFileName;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestItemTranslation;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnRequestLinkBackDocument;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnSaveTransaction;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnLogActivity;
		public event FormatMapperEventArgs.FormatMapperEvtHandler OnProcessError;
		public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler OnRequestNextDocumentNumber;
		public event IntegrationConfigurationEventArgs.IntegrationConfigurationEvtHandler OnRequestSessionID;
		public event IntegrationPropertyEventArgs.IntegrationPropertyEvtHandler OnRequestProperty;
		public event IntegrationPropertyEventArgs.IntegrationPropertyEvtHandler OnUpdateProperty;
		public event IntegrationLoggingEventArgs.IntegrationLoggingEvtHandler OnLogMessage;

		public event Obdalia.Pub.Map.TokenMapperEventArgs.TokenMapperEvtHandler OnRequestMap;

		/// <summary>
		/// Forwards to OnLogMessage and does nothing without a subscriber; the overloads below use
		/// Information, Critical, Start and Stop as the event type.
		/// </summary>
		protected void LogMessage(TraceEventType eventType, params object[] args)
		{
			if (OnLogMessage != null)
			{
				OnLogMessage(this, new IntegrationLoggingEventArgs(eventType, args));
			}
		}
		protected void LogMessage(params object[] args)
		{
			LogMessage(TraceEventType.Information, args);
		}
		protected void LogException(Exception exc)
		{
			LogMessage(TraceEventType.Critical, exc);
		}
		protected void LogMethodStarted(params object[] args)
		{
			LogMessage(TraceEventType.Start, args);
		}
		protected void LogMessageEnded(params object[] args)
		{
			LogMessage(TraceEventType.Stop, args);
		}

		/// <summary>
		/// Returns the whole log text and then deletes the file, so each call returns only what was
		/// written since the previous read. If no file exists it returns an empty string.
		/// </summary>
		public string ReadCloudLogFile()
		{
			string strLogData = string.Empty;
			// Read the data from the log file
			if (System.IO.File.Exists(this.LogFileName))
			{
				strLogData = System.IO.File.ReadAllText(this.LogFileName);
				// The file may still be in use by other components writing to the same log file, so try up to 10 times
				for (int i = 0; i < 10; i++)
				{
					try
					{
						// Finally, delete the file. We will recreate it next time we have something to write
						if (System.IO.File.Exists(this.LogFileName))
						{
							System.IO.File.Delete(this.LogFileName);
						}
					}
					catch (Exception)
					{
						// The tenth failure is rethrown after nine waits of 250 ms, about 2.25
						// seconds in total; the text already read is not returned in that case.
						if (i == 9)
						{
							throw;
						}
						Thread.Sleep(250);
						continue;
					}
					break;
				}
			}
			return strLogData;
		}
	}
}
