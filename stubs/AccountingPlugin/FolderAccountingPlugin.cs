// Stand-in for an accounting-system plug-in. The real plug-ins talk to accounting programs that
// can't be had here; this one's accounting system is a folder of XML files, named by the
// DataFolder configuration parameter: items.xml, customers.xml and transactions.xml. The list
// calls answer from those files, ImportTransactions hands out the stored transactions and
// ExportTransactions stores the ones it is sent.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;

namespace FolderAccounting
{
    public class FolderAccountingPlugin : BSPBasePlugin
    {
        private const string TransactionsFile = "transactions.xml";

        private string _folder;
        private string _logFile;

        /// <summary>
        /// Cloud logging goes to cloud.log in the accounting folder of the last connection.
        /// </summary>
        public override string LogFileName
        {
            get { return _logFile ?? base.LogFileName; }
        }

        /// <summary>
        /// Opens the accounting folder named by the DataFolder parameter of the configuration;
        /// BatchProcessing=True has imports and exports sent in one request.
        /// </summary>
        public override XmlNode Connect(XmlNode Request)
        {
            string folder = Parameter(Request, "DataFolder");
            BatchImportProcessing = BatchExportProcessing = Parameter(Request, "BatchProcessing") == bool.TrueString;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                XmlElement error = Response(null, "0", "Error", "Accounting folder not found: " + folder);
                error.SetAttribute("StatusSeverity", "Error");
                error.SetAttribute("StatusMessage", "Accounting folder not found: " + folder);
                return error;
            }
            _folder = folder;
            _logFile = Path.Combine(folder, "cloud.log");
            Log("Connected to " + folder);
            return Response(null, "1", "Success", "Connected to " + folder);
        }

        public override void Disconnect()
        {
            Log("Disconnected from " + _folder);
            _folder = null;
        }

        public override XmlNode GetItemList(XmlNode Request)
        {
            return ListResponse("items.xml");
        }

        public override XmlNode GetAddressList(XmlNode Request)
        {
            return ListResponse("customers.xml");
        }

        public override XmlNode GetPartnerList(XmlNode Request)
        {
            return ListResponse("customers.xml");
        }

        /// <summary>
        /// One Transactions entry per stored transaction: its key, type, id and the Customer of its
        /// document.
        /// </summary>
        public override XmlNode GetTransactionList(XmlNode Request)
        {
            XmlDocument stored = Load(TransactionsFile);
            XmlDocument list = new XmlDocument();
            XmlElement root = list.CreateElement("Transactions");
            foreach (XmlElement transaction in stored.DocumentElement.SelectNodes("Transaction"))
            {
                XmlElement entry = list.CreateElement("Transactions");
                AddElement(entry, "TransactionKey", transaction.GetAttribute("TransactionKey"));
                AddElement(entry, "TransactionType", transaction.GetAttribute("TransactionType"));
                AddElement(entry, "TransactionID", transaction.GetAttribute("TransactionID"));
                XmlNode customer = transaction.SelectSingleNode("*/Customer");
                AddElement(entry, "CustomerName", customer == null ? "" : customer.InnerText);
                root.AppendChild(entry);
            }
            Log(string.Format("GetTransactionList: {0} transactions", root.ChildNodes.Count));
            return Response(root, "1", "Success", string.Format("{0} transactions listed", root.ChildNodes.Count));
        }

        /// <summary>
        /// Hands out the stored transactions whose keys the request's TransactionKey values name;
        /// a key with no stored transaction gets an Error status.
        /// </summary>
        public override XmlNode ImportTransactions(XmlNode Request)
        {
            string[] keys = Request.SelectNodes("//Parameter[@Name='TransactionKey']/Value").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
            XmlElement response = Response(null, null, null, null);
            foreach (XmlElement transaction in Load(TransactionsFile).DocumentElement.SelectNodes("Transaction"))
            {
                if (keys.Contains(transaction.GetAttribute("TransactionKey")))
                {
                    response["ResponseData"].AppendChild(response.OwnerDocument.ImportNode(transaction, true));
                }
            }
            int found = response["ResponseData"].ChildNodes.Count;
            Log(string.Format("ImportTransactions: {0} of {1} keys found", found, keys.Length));
            Status(response, "1", "Success", string.Format("{0} transactions found", found), null);
            foreach (string missing in keys.Except(response["ResponseData"].ChildNodes.Cast<XmlElement>().Select(t => t.GetAttribute("TransactionKey"))))
            {
                Status(response, "0", "Error", string.Format("Transaction {0} not found", missing), null);
            }
            return response;
        }

        /// <summary>
        /// Stores each sent Transaction under a new key. Its id is the NextDocumentNumber of the
        /// sent configuration, which comes back raised by one; without one, the host's next number
        /// of the company's counter for the transaction's type, else the number of stored
        /// transactions.
        /// </summary>
        public override XmlNode ExportTransactions(XmlNode Request)
        {
            XmlDocument stored = Load(TransactionsFile);
            XmlNode next = Request.SelectSingleNode("//Parameter[@Name='NextDocumentNumber']");
            int number = next == null ? stored.DocumentElement.ChildNodes.Count + 1 : int.Parse(next.InnerText);
            XmlElement response = Response(null, null, null, null);
            foreach (XmlElement sent in Request.SelectNodes("//Parameter[@Name='ExportData']/Transaction"))
            {
                XmlElement transaction = (XmlElement)stored.ImportNode(sent, true);
                transaction.SetAttribute("TransactionKey", "EXP-" + (stored.DocumentElement.ChildNodes.Count + 1));
                if (next == null)
                {
                    int counter = RequestNextDocumentNumber(false, sent.GetAttribute("TransactionType"));
                    number = counter > 0 ? counter : stored.DocumentElement.ChildNodes.Count + 1;
                }
                transaction.SetAttribute("TransactionID", number.ToString());
                stored.DocumentElement.AppendChild(transaction);
                Status(response, "1", "Success", "Transaction stored", transaction);
                number++;
            }
            stored.Save(Path.Combine(_folder, TransactionsFile));
            Log(string.Format("ExportTransactions: {0} stored", response["ResponseStatus"].ChildNodes.Count));
            if (next != null)
            {
                XmlNode parameters = response.OwnerDocument.ImportNode(next.ParentNode, true);
                parameters.SelectSingleNode("Parameter[@Name='NextDocumentNumber']").InnerText = number.ToString();
                response["ResponseData"].AppendChild(parameters);
            }
            return response;
        }

        private XmlNode ListResponse(string file)
        {
            XmlElement list = Load(file).DocumentElement;
            Log(string.Format("{0}: {1} entries", file, list.ChildNodes.Count));
            return Response(list, "1", "Success", string.Format("{0} entries listed", list.ChildNodes.Count));
        }

        private XmlDocument Load(string file)
        {
            if (_folder == null)
            {
                throw new InvalidOperationException("Not connected");
            }
            XmlDocument doc = new XmlDocument();
            string path = Path.Combine(_folder, file);
            if (File.Exists(path))
            {
                doc.Load(path);
            }
            else
            {
                doc.LoadXml("<" + Path.GetFileNameWithoutExtension(file) + "/>");
            }
            return doc;
        }

        /// <summary>
        /// The value of a named Parameter anywhere in the request, or null.
        /// </summary>
        private static string Parameter(XmlNode request, string name)
        {
            XmlNode node = request.SelectSingleNode(string.Format("//Parameter[@Name='{0}']", name));
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// &lt;TcBspFrameworkResponse&gt;&lt;ResponseData Mode="Xml"&gt;data&lt;/ResponseData&gt;
        /// &lt;ResponseStatus&gt;&lt;Status .../&gt;&lt;/ResponseStatus&gt;&lt;/TcBspFrameworkResponse&gt;;
        /// no status is added when code is null.
        /// </summary>
        private static XmlElement Response(XmlNode data, string code, string severity, string message)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("TcBspFrameworkResponse");
            doc.AppendChild(root);
            XmlElement responseData = doc.CreateElement("ResponseData");
            responseData.SetAttribute("Mode", "Xml");
            if (data != null)
            {
                responseData.AppendChild(doc.ImportNode(data, true));
            }
            root.AppendChild(responseData);
            root.AppendChild(doc.CreateElement("ResponseStatus"));
            if (code != null)
            {
                Status(root, code, severity, message, null);
            }
            return root;
        }

        private static void Status(XmlElement response, string code, string severity, string message, XmlElement transaction)
        {
            XmlElement status = response.OwnerDocument.CreateElement("Status");
            status.SetAttribute("Status", code);
            status.SetAttribute("StatusSeverity", severity);
            status.SetAttribute("StatusMessage", message);
            if (transaction != null)
            {
                status.SetAttribute("TransactionKey", transaction.GetAttribute("TransactionKey"));
                status.SetAttribute("TransactionID", transaction.GetAttribute("TransactionID"));
                status.SetAttribute("TransactionType", transaction.GetAttribute("TransactionType"));
            }
            response["ResponseStatus"].AppendChild(status);
        }

        private static void AddElement(XmlElement parent, string name, string value)
        {
            parent.AppendChild(parent.OwnerDocument.CreateElement(name)).InnerText = value;
        }
    }
}
