/*
 * Holds one transaction for the format mapper in memory, using loops and tokens read from a
 * token-map file in the constructor. Each loop id maps to a list of entries, each entry maps token
 * ids to values, and every loop has one selected entry index. GetValue and SetValue always work on
 * the selected entry of the token's loop. AddLoop appends an entry and selects it, CommitLoop
 * drops an entry left empty, and the trace methods walk a chosen set of entries by moving that
 * selection. CreateTransaction clears everything and reopens the header loop 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Obdalia.Pub.Map;

namespace Obdalia.Examples.FormatMapper
{
    /// <summary>
    /// A loop of the token map: its tokens and its parent loop.
    /// </summary>
    public class SimpleLoop : ILoopTableEntry
    {
        public int Id { get; set; }
        /// <summary>
        /// Chain of loop ids from the root, e.g. "/0/100/" for loop 100 under loop 0; IsChildToken
        /// and IsTokenInLoop compare these paths by prefix.
        /// </summary>
        public string Path { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public ILoopTableEntry ParentTable { get; set; }
        public List<ITokenTableEntry> Tokens { get; set; } = new List<ITokenTableEntry>();
        public bool Consolidate { get; set; }
        public bool Transform { get; set; }
        public bool Required { get; set; }
    }

    /// <summary>
    /// A token of the token map.
    /// </summary>
    public class SimpleToken : ITokenTableEntry
    {
        public int Id { get; set; }
        public ILoopTableEntry LoopTable { get; set; }
        public DataFormat DataType { get; set; } = DataFormat.String;
        public SubFormat SubType { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public bool Manditory { get; set; }
        /// <summary>
        /// GetAttribute gives "" for a missing Default attribute, and SetLoopDefaults skips tokens
        /// whose default is empty.
        /// </summary>
        public string Default { get; set; } = "";
        public bool IsCounter { get; set; }
        public int Group { get; set; }
        public string Caption { get; set; }
        public bool ItemTranslation { get; set; }
    }

    /// <summary>
    /// The small token mapper that the format mapper's caller hands in. It holds one transaction:
    /// loop 0 is its header, and every other loop holds a list of entries, each a set of token
    /// values. The loops and tokens come from a token-map XML file:
    /// &lt;TokenMap&gt;&lt;Loop Id="0" Name="Header"&gt;&lt;Token Id="1" Caption="OrderNumber"/&gt;&lt;/Loop&gt;
    /// &lt;Loop Id="100" Name="Item" Parent="0"&gt;...&lt;/Loop&gt;&lt;/TokenMap&gt;.
    /// </summary>
    public class SimpleTokenMapper : ITokenMapper
    {
        /// <summary>
        /// Loop id to its entries, each entry mapping token id to value; a loop with no key has
        /// never had an entry opened.
        /// </summary>
        private readonly Dictionary<int, List<Dictionary<int, string>>> _entries = new Dictionary<int, List<Dictionary<int, string>>>();
        /// <summary>
        /// Selected entry per loop; -1 or any index outside the list means no entry is selected,
        /// and CurrentEntry then returns null.
        /// </summary>
        private readonly Dictionary<int, int> _index = new Dictionary<int, int>();
        /// <summary>
        /// Snapshot taken by LoopTableSave; it stays null until the first save, so a restore before
        /// then changes nothing.
        /// </summary>
        private Dictionary<int, int> _savedIndex;
        /// <summary>
        /// Entry indexes of the traced loop, in order; _traceLoop is -1 while no trace is set, so
        /// moving LoopTraceIndex then selects nothing.
        /// </summary>
        private List<int> _trace = new List<int>();
        private int _traceLoop = -1;
        private string _partnerName = "";
        private string _transactionName = "";

        public SimpleTokenMapper(string tokenMapFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(tokenMapFile);
            Loops = new List<ILoopTableEntry>();
            Tokens = new Dictionary<int, ITokenTableEntry>();
            // A loop's parent must come earlier in the file, because FindLoop searches only the
            // loops added so far. An unknown Parent gives a null parent, so the loop is treated as
            // a root. int.Parse throws on a missing or non-numeric Id.
            foreach (XmlElement loopNode in doc.SelectNodes("/TokenMap/Loop"))
            {
                SimpleLoop loop = new SimpleLoop { Id = int.Parse(loopNode.GetAttribute("Id")), Name = loopNode.GetAttribute("Name") };
                loop.Title = loop.Name;
                loop.ParentTable = loopNode.HasAttribute("Parent") ? FindLoop(int.Parse(loopNode.GetAttribute("Parent"))) : null;
                // Example: loop 0 gets "/0/", and loop 100 with Parent="0" gets "/0/100/".
                loop.Path = (loop.ParentTable == null ? "/" : loop.ParentTable.Path) + loop.Id + "/";
                foreach (XmlElement tokenNode in loopNode.SelectNodes("Token"))
                {
                    SimpleToken token = new SimpleToken { Id = int.Parse(tokenNode.GetAttribute("Id")), Caption = tokenNode.GetAttribute("Caption"), Default = tokenNode.GetAttribute("Default"), LoopTable = loop };
                    loop.Tokens.Add(token);
                    // Token ids must be unique across all loops; a duplicate id makes
                    // Dictionary.Add throw.
                    Tokens.Add(token.Id, token);
                }
                Loops.Add(loop);
            }
            // The indexer helpers are built only after Loops and Tokens are filled.
            // CreateTransaction opens the header only if the map has a loop with Id 0.
            Value = new TokenMapperValue(this);
            LoopIndex = new TokenMapperLoopIndex(this);
            LoopCount = new TokenMapperLoopCount(this);
            CreateTransaction();
        }

        /// <summary>
        /// The values of the token's loop entry that is selected now, or null when the loop has
        /// no entry selected.
        /// </summary>
        private Dictionary<int, string> CurrentEntry(int loopId)
        {
            List<Dictionary<int, string>> list;
            int index;
            // A missing list, missing index, negative index or index past the end all count as no
            // selected entry.
            if (!_entries.TryGetValue(loopId, out list) || !_index.TryGetValue(loopId, out index) || index < 0 || index >= list.Count)
            {
                return null;
            }
            return list[index];
        }

        public ILoopTableEntry FindLoop(int LoopId)
        {
            return Loops.FirstOrDefault(l => l.Id == LoopId);
        }

        public ITokenTableEntry FindToken(int TokenId)
        {
            ITokenTableEntry token;
            return Tokens.TryGetValue(TokenId, out token) ? token : null;
        }

        public int FindTokenByCaption(string Caption, bool ItemsOnly)
        {
            // Returns the first caption match in dictionary order; ItemsOnly leaves out tokens of
            // the header loop 0. Gives -1 when nothing matches.
            ITokenTableEntry token = Tokens.Values.FirstOrDefault(t => t.Caption == Caption && (!ItemsOnly || t.LoopTable.Id != 0));
            return token == null ? -1 : token.Id;
        }

        /// <summary>
        /// Selects the first entry of the token's loop that holds the value.
        /// </summary>
        public bool FindTokenValue(int Link, string value)
        {
            ITokenTableEntry token = FindToken(Link);
            if (token == null || !_entries.ContainsKey(token.LoopTable.Id))
            {
                return false;
            }
            // Compares values exactly; when nothing matches, the current selection is left as it
            // was.
            int index = _entries[token.LoopTable.Id].FindIndex(e => e.ContainsKey(Link) && e[Link] == value);
            if (index >= 0)
            {
                _index[token.LoopTable.Id] = index;
            }
            return index >= 0;
        }

        public bool IsChildToken(int LoopId, int TokenId)
        {
            ITokenTableEntry token = FindToken(TokenId);
            ITokenTableEntry loopToken = FindToken(LoopId);
            // LoopId is looked up as a token id too. The result is true when TokenId's loop is
            // that token's loop or lies below it, e.g. "/0/100/" under "/0/".
            return token != null && loopToken != null && token.LoopTable.Path.StartsWith(loopToken.LoopTable.Path);
        }

        public bool IsTokenInLoop(int TokenId, int LoopId, bool value)
        {
            ITokenTableEntry token = FindToken(TokenId);
            ILoopTableEntry loop = FindLoop(LoopId);
            // This compares in the opposite direction: true when the loop is the token's own loop
            // or lies below it.
            return token != null && loop != null && loop.Path.StartsWith(token.LoopTable.Path);
        }

        public int GetParentLoopId(int LoopId)
        {
            ILoopTableEntry loop = FindLoop(LoopId);
            return loop == null || loop.ParentTable == null ? -1 : loop.ParentTable.Id;
        }

        public void AddLoop(int LoopId)
        {
            AddLoop(LoopId, false, false);
        }

        /// <summary>
        /// Opens a new entry of the loop and selects it.
        /// </summary>
        public void AddLoop(int LoopId, bool ForceAdd, bool AddChildren)
        {
            // An id not in the map is ignored, so no entry is opened.
            if (FindLoop(LoopId) == null)
            {
                return;
            }
            if (!_entries.ContainsKey(LoopId))
            {
                _entries[LoopId] = new List<Dictionary<int, string>>();
            }
            _entries[LoopId].Add(new Dictionary<int, string>());
            _index[LoopId] = _entries[LoopId].Count - 1;
        }

        /// <summary>
        /// Closes the selected entry of the loop: an entry that got no values is dropped and the
        /// loop is left with none selected, so the next value opens a new entry.
        /// </summary>
        public void CommitLoop(int LoopId)
        {
            Dictionary<int, string> entry = CurrentEntry(LoopId);
            // The header loop 0 is never dropped, and an entry that holds values stays selected.
            if (LoopId != 0 && entry != null && entry.Count == 0)
            {
                _entries[LoopId].Remove(entry);
                // With nothing selected, the next SetValue on this loop opens a fresh entry
                // through AddLoop.
                _index[LoopId] = -1;
            }
        }

        public void DeleteLoop(int LoopId, int LoopIndex)
        {
            if (_entries.ContainsKey(LoopId) && LoopIndex >= 0 && LoopIndex < _entries[LoopId].Count)
            {
                _entries[LoopId].RemoveAt(LoopIndex);
                // The selection moves to the last remaining entry, or -1 when the list is now
                // empty.
                _index[LoopId] = _entries[LoopId].Count - 1;
            }
        }

        public bool IsLoopEmpty(int LoopId)
        {
            Dictionary<int, string> entry = CurrentEntry(LoopId);
            // A loop with nothing selected counts as empty.
            return entry == null || entry.Count == 0;
        }

        public int GetLoopCount(int LoopId)
        {
            List<Dictionary<int, string>> list;
            return _entries.TryGetValue(LoopId, out list) ? list.Count : 0;
        }

        public int GetLoopCount(string LoopName)
        {
            ILoopTableEntry loop = Loops.FirstOrDefault(l => l.Name == LoopName);
            return loop == null ? 0 : GetLoopCount(loop.Id);
        }

        public int GetLoopTotalCount(int LoopId)
        {
            return GetLoopCount(LoopId);
        }

        public int GetLoopIndex(int LoopId)
        {
            int index;
            return _index.TryGetValue(LoopId, out index) ? index : -1;
        }

        public int GetLoopIndex(string LoopName)
        {
            ILoopTableEntry loop = Loops.FirstOrDefault(l => l.Name == LoopName);
            return loop == null ? -1 : GetLoopIndex(loop.Id);
        }

        public int SetLoopIndex(int LoopId, int index)
        {
            // There is no range check. An out-of-range index reads as "" through GetValue, and the
            // next SetValue then appends a new entry.
            _index[LoopId] = index;
            return index;
        }

        public int SetLoopIndex(string LoopName, int index)
        {
            ILoopTableEntry loop = Loops.FirstOrDefault(l => l.Name == LoopName);
            return loop == null ? -1 : SetLoopIndex(loop.Id, index);
        }

        /// <summary>
        /// Appends the value to the token's value.
        /// </summary>
        public string AddValue(int TokenId, string value)
        {
            // Example: "AB" plus "C" stores "ABC". With no entry selected, the old value reads as
            // "" and SetValue opens one.
            SetValue(TokenId, GetValue(TokenId) + value);
            return GetValue(TokenId);
        }

        public string GetValue(int TokenId)
        {
            ITokenTableEntry token = FindToken(TokenId);
            Dictionary<int, string> entry = token == null ? null : CurrentEntry(token.LoopTable.Id);
            string value;
            // An unknown token, a loop with no selected entry, or a token never set all read as
            // "".
            return entry != null && entry.TryGetValue(TokenId, out value) ? value : "";
        }

        /// <summary>
        /// Writes into the selected entry of the token's loop, opening the loop's first entry when
        /// it has none.
        /// </summary>
        public void SetValue(int TokenId, string value)
        {
            ITokenTableEntry token = FindToken(TokenId);
            if (token == null)
            {
                return;
            }
            if (CurrentEntry(token.LoopTable.Id) == null)
            {
                AddLoop(token.LoopTable.Id);
            }
            // CurrentEntry is called again because AddLoop has just appended and selected a new
            // entry, so it is non-null here.
            CurrentEntry(token.LoopTable.Id)[TokenId] = value;
        }

        public bool LoopTraceSet(int LoopId)
        {
            _traceLoop = LoopId;
            // Example: a loop with 3 entries gives the trace [0, 1, 2], and position 0 selects
            // entry 0. An empty loop returns false and selects nothing.
            _trace = Enumerable.Range(0, GetLoopCount(LoopId)).ToList();
            LoopTraceIndex = 0;
            return _trace.Count > 0;
        }

        /// <summary>
        /// Traces only the loop entries whose token holds the value.
        /// </summary>
        public bool LoopTraceSet(int LoopID, int TokenID, string Value)
        {
            _traceLoop = LoopID;
            // Example: if the token holds A, B and A in entries 0 to 2, tracing A gives [0, 2].
            _trace = Enumerable.Range(0, GetLoopCount(LoopID)).Where(i => _entries[LoopID][i].ContainsKey(TokenID) && _entries[LoopID][i][TokenID] == Value).ToList();
            LoopTraceIndex = 0;
            return _trace.Count > 0;
        }

        public bool LoopTraceNext()
        {
            // Stepping past the end returns false and leaves the last traced entry selected, since
            // the setter only selects in-range positions.
            LoopTraceIndex++;
            return !LoopTraceEof();
        }

        public bool LoopTraceEof()
        {
            return LoopTraceIndex >= _trace.Count;
        }

        public void LoopTraceFinish()
        {
            // This does not restore the selection the trace moved; callers use LoopTableSave and
            // LoopTableRestore for that.
            _trace = new List<int>();
            _traceLoop = -1;
        }

        public void LoopTableSave()
        {
            // Only the selected indexes are copied, not the entries, so adding or deleting entries
            // after the save can make a restore point at different entries.
            _savedIndex = new Dictionary<int, int>(_index);
        }

        public void LoopTableRestore()
        {
            if (_savedIndex != null)
            {
                // Only loops in the snapshot are reset; a loop first selected after the save keeps
                // its new index.
                foreach (KeyValuePair<int, int> saved in _savedIndex)
                {
                    _index[saved.Key] = saved.Value;
                }
            }
        }

        public int LoopTraceCount
        {
            get { return _trace.Count; }
        }

        /// <summary>
        /// Setting the trace position selects that entry of the traced loop.
        /// </summary>
        public int LoopTraceIndex
        {
            get { return _traceIndex; }
            set
            {
                _traceIndex = value;
                // A position past the end of the trace is stored but selects no entry.
                if (_traceLoop >= 0 && value < _trace.Count)
                {
                    _index[_traceLoop] = _trace[value];
                }
            }
        }
        private int _traceIndex;

        public int LabelingTareLoopID { get; set; }
        public int LabelingOrderLoopID { get; set; }
        public int LabelingItemLoopID { get; set; }
        public int LabelingPackLoopID { get; set; }
        public bool CheckParentLoop { get; set; }
        public int ParentLoopToCheck { get; set; }
        public int PrimaryItemID { get; set; }
        public int ItemTranslationID { get; set; }
        public int TurnaroundOrderLoopID { get; set; }
        public int TurnaroundItemLoopID { get; set; }
        public int TurnaroundPackLoopID { get; set; }

        /// <summary>
        /// Set by CreateTransaction; the parameterless overload sets it to "".
        /// </summary>
        public string PartnerName { get { return _partnerName; } }
        public string TransactionName { get { return _transactionName; } }
        /// <summary>
        /// This mapper does not track these values, so they always read as "".
        /// </summary>
        public string FileVersion { get { return ""; } }
        public string EDFPrefix { get { return ""; } }
        public string TransactionID { get { return ""; } }
        public string EDIVersion { get { return ""; } }
        public string TxnPlugInName { get { return ""; } }
        public string TxnPlugInVersion { get { return ""; } }
        public string DocumentContents { get; set; }
        public string AddressCodeID { get; set; }
        public string AddressStoreCode { get; set; }
        public string AddressZipCode { get; set; }

        public bool HasCounters
        {
            // This is false for a map loaded by the constructor, because it never sets IsCounter.
            get { return Tokens.Values.Any(t => t.IsCounter); }
        }

        public bool UseListValues { get; set; }
        public string ShippingExportRow { get; set; }
        public TokenMapperValue Value { get; set; }
        public TokenMapperLoopIndex LoopIndex { get; set; }
        public TokenMapperLoopCount LoopCount { get; private set; }
        public List<ILoopTableEntry> Loops { get; set; }
        public Dictionary<int, ITokenTableEntry> Tokens { get; set; }

        /// <summary>
        /// Gives every empty token of the transaction its default value.
        /// </summary>
        public void SetImportDefaults(string value)
        {
            foreach (ILoopTableEntry loop in Loops)
            {
                // Defaults go only into the selected entry of each loop, through SetLoopDefaults
                // with the loop id as text.
                SetLoopDefaults(loop.Id.ToString());
            }
        }

        public void SetCreationDefaults(string value)
        {
            SetImportDefaults(value);
        }

        /// <summary>
        /// Gives the empty tokens of the loop's selected entry their default value.
        /// </summary>
        public void SetLoopDefaults(string value)
        {
            // The value is a loop id as text; int.Parse throws if it is not a number. A loop with
            // no selected entry gets nothing.
            ILoopTableEntry loop = FindLoop(int.Parse(value));
            Dictionary<int, string> entry = loop == null ? null : CurrentEntry(loop.Id);
            if (entry != null)
            {
                // Only tokens absent from the entry are filled, so a token explicitly set to ""
                // keeps "".
                foreach (ITokenTableEntry token in loop.Tokens.Where(t => !string.IsNullOrEmpty(t.Default) && !entry.ContainsKey(t.Id)))
                {
                    entry[token.Id] = token.Default;
                }
            }
        }

        public void CreateTransaction()
        {
            CreateTransaction("", "", "");
        }

        /// <summary>
        /// Empties the mapper and opens the header of a new transaction.
        /// </summary>
        public void CreateTransaction(string PartnerName, string TransactionName, string Version)
        {
            _partnerName = PartnerName;
            _transactionName = TransactionName;
            // All entries and selections are cleared, but the saved snapshot and any trace are
            // left as they were.
            _entries.Clear();
            _index.Clear();
            AddLoop(0);
        }

        /// <summary>
        /// UCC-128 labels are not used by this example; the value is returned as it came.
        /// </summary>
        public string ParseUCC128(string value, int type)
        {
            return value;
        }

        /// <summary>
        /// The transaction as text: one line per loop entry, token captions with their values.
        /// </summary>
        public override string ToString()
        {
            List<string> lines = new List<string>();
            foreach (ILoopTableEntry loop in Loops)
            {
                for (int i = 0; i < GetLoopCount(loop.Id); i++)
                {
                    // Example line: "Header: OrderNumber=42". Tokens never set are left out, so an
                    // entry without values prints as "Item: ".
                    lines.Add(loop.Name + ": " + string.Join(", ", loop.Tokens.Where(t => _entries[loop.Id][i].ContainsKey(t.Id)).Select(t => t.Caption + "=" + _entries[loop.Id][i][t.Id])));
                }
            }
            return string.Join("\n", lines);
        }
    }
}
