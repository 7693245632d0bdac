using System.Collections.Generic;

namespace Obdalia.Int.Platform.FormatMapper
{
    /// <summary>
    /// A loop id and the format row that writes it.
    /// </summary>
    public class OrderedLoopData
    {
        public int LoopId;
        public int FormatRowIndex;
    }

    /// <summary>
    /// The loops of an export in processing order. Reading a slot past the end adds empty slots up
    /// to it, since the labeling order fills slots by depth after a Clear.
    /// </summary>
    public class OrderedLoopDataList
    {
        private List<OrderedLoopData> _items = new List<OrderedLoopData>();

        public IEnumerable<OrderedLoopData> OrderedLoopData
        {
            get { return _items; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public OrderedLoopData this[int index]
        {
            get
            {
                while (_items.Count <= index)
                {
                    _items.Add(new OrderedLoopData());
                }
                return _items[index];
            }
        }

        public void Clear()
        {
            _items.Clear();
        }

        public void Add(int loopId, int formatRowIndex)
        {
            _items.Add(new OrderedLoopData { LoopId = loopId, FormatRowIndex = formatRowIndex });
        }

        public void Swap(int i, int j)
        {
            OrderedLoopData temp = _items[i];
            _items[i] = _items[j];
            _items[j] = temp;
        }
    }
}
