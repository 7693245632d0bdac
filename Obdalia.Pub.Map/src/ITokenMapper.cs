/*
 * Names the event requests a token mapper works with and the small XML payload templates that go
 * with them, then wraps an ITokenMapper in three indexer classes. Each wrapper keeps only the
 * mapper reference and passes every get or set straight to it. Nothing is cached, so each read
 * returns whatever the mapper holds at that moment.
 */
namespace Obdalia.Pub.Map
{
  #region MapperConst - ITokenMapper Constants
	public class MapperConst
	{
    public const string MAPPER_EVENT_REQUEST_MAP = "Map";
    public const string MAPPER_EVENT_REQUEST_TESTMODE = "TestMode";
    public const string MAPPER_EVENT_REQUEST_DEFAULTS = "UserDefaults";
    public const string MAPPER_EVENT_REQUEST_SCHEMA = "Schema";
    public const string MAPPER_EVENT_SAVE_TXN = "SaveTransaction";

		public const string MAPPER_EVENT_REQUEST_VALUE = "TokenValue";
		public const string MAPPER_EVENT_TXN_DATA = "TransactionData";
		/// <summary>
		/// The element name in this template equals the value of MAPPER_EVENT_TXN_DATA. The same
		/// pairing holds for TXNIDX_PARAMS with TXN_IDX, CONTAINER_CODE_PARAMS with
		/// CONTAINER_CODE_COUNT, COUNTER_PARAMS with COUNTER_NUMBER, and CTRL_NUM_PARAMS with
		/// CTRL_NUM, so changing one side alone makes the pair disagree.
		/// </summary>
		public const string MAPPER_EVENT_TXN_PARAMS = "<TransactionData>{0}</TransactionData>";
		public const string MAPPER_EVENT_TXN_IDX = "TransactionIndex";
		public const string MAPPER_EVENT_TXNIDX_PARAMS = "<TransactionIndex>{0}</TransactionIndex>";
		public const string MAPPER_EVENT_REQUEST_ITEM = "Item";
		/// <summary>
		/// Takes two string.Format arguments: {0} fills the Id attribute and {1} becomes the
		/// element text, so formatting it with 5 and "abc" yields &lt;Item
		/// Id="5"&gt;abc&lt;/Item&gt;.
		/// </summary>
		public const string MAPPER_EVENT_REQUEST_ITEM_PARAMS = "<Item Id=\"{0}\">{1}</Item>";
		public const string MAPPER_EVENT_REQUEST_CONTAINER_CODE = "ContainerCode";
    public const string MAPPER_EVENT_REQUEST_CONTAINER_CODE_COUNT = "ContainerCodeCount";
    public const string MAPPER_EVENT_REQUEST_CONTAINER_CODE_PARAMS = "<ContainerCodeCount>{0}</ContainerCodeCount>";
    public const string MAPPER_EVENT_REQUEST_COUNTER_VALUE = "CounterValue";
    public const string MAPPER_EVENT_REQUEST_COUNTER_NUMBER = "CounterNumber";
    public const string MAPPER_EVENT_REQUEST_COUNTER_PARAMS = "<CounterNumber>{0}</CounterNumber>";
    public const string MAPPER_EVENT_REQUEST_CTRL_NUM = "ControlNumber";
		public const string MAPPER_EVENT_REQUEST_CTRL_NUM_PARAMS = "<ControlNumber>{0}</ControlNumber>";

	}
	#endregion

  #region TokenMapperLoopIndex
	/// <summary>
	/// An abstraction of an array of integers, that can be
	/// accessed by index (LoopID)
	/// </summary>
	public class TokenMapperLoopIndex
	{
		private ITokenMapper mapper;

		/// <summary>
		/// The constructor does not check for null; a null mapper fails with a
		/// NullReferenceException only at the first indexer access.
		/// </summary>
		public TokenMapperLoopIndex(ITokenMapper Mapper)
		{
			mapper = Mapper;
		}

		public int this[int LoopId]
		{
			get
			{
				return mapper.GetLoopIndex(LoopId);
			}
			set
			{
				mapper.SetLoopIndex(LoopId, value);
			}
		}

		/// <summary>
		/// This overload passes the name to the mapper's by-name GetLoopIndex and SetLoopIndex, so
		/// a loop can be addressed either by its numeric ID or by its name.
		/// </summary>
		public int this[string LoopName]
		{
			get
			{
				return mapper.GetLoopIndex(LoopName);
			}
			set
			{
				mapper.SetLoopIndex(LoopName, value);
			}
		}
	}
	#endregion

	#region TokenMapperLoopCount
	/// <summary>
	/// An abstraction of an array of integers, that can be
	/// accessed by index (LoopID)
	/// </summary>
	public class TokenMapperLoopCount
	{
		private ITokenMapper mapper;

		public TokenMapperLoopCount(ITokenMapper Mapper)
		{
			mapper = Mapper;
		}

		/// <summary>
		/// Both indexers have only getters, so loop counts can be read through this wrapper but not
		/// set.
		/// </summary>
		public int this[int LoopId]
		{
			get
			{
				return mapper.GetLoopCount(LoopId);
			}
		}

		public int this[string LoopName]
		{
			get
			{
				return mapper.GetLoopCount(LoopName);
			}
		}
	}
	#endregion

	#region TokenMapperValue
	/// <summary>
	/// An abstraction of an array of strings, that can be
	/// accessed by index (TokenID)
	/// </summary>
	public class TokenMapperValue
	{
		private ITokenMapper mapper;

		public TokenMapperValue(ITokenMapper Mapper)
		{
			mapper = Mapper;
		}

		/// <summary>
		/// Reads and writes go straight to the mapper's GetValue and SetValue, keyed by token ID.
		/// </summary>
		public string this[int TokenId]
		{
			get
			{
				return mapper.GetValue(TokenId);
			}
			set
			{
				mapper.SetValue(TokenId, value);
			}
		}
	}
	#endregion
}
