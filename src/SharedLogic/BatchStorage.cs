using System.Collections.Generic;

namespace Elravan.SharedLogic
{
    /// <summary>
    /// Keeps the stored items until a sent batch clears them; guarded against other threads.
    /// </summary>
    public class BatchStorage
    {
        private readonly List<BatchItem> _items = new List<BatchItem>();
        private int _consumed;

        /// <summary>
        /// The items not yet consumed.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_items)
                {
                    return _items.Count - _consumed;
                }
            }
        }

        public void Store(BatchItem item)
        {
            lock (_items)
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// Hands over the items not yet consumed and marks them consumed.
        /// </summary>
        public List<BatchItem> Consume()
        {
            lock (_items)
            {
                var batch = _items.GetRange(_consumed, _items.Count - _consumed);
                _consumed = _items.Count;
                return batch;
            }
        }

        /// <summary>
        /// Drops the consumed items.
        /// </summary>
        public void ClearConsumed()
        {
            lock (_items)
            {
                _items.RemoveRange(0, _consumed);
                _consumed = 0;
            }
        }
    }
}
