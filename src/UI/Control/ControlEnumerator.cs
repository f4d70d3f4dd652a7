/*
 * Walks the first count slots of a control array, as handed out by
 * ControlCollectionHandler.GetEnumerator, so a foreach over a collection can use it.
 */
using System.Collections;
using System.Collections.Generic;

namespace JALVOTRO.UI.Control
{
    public class ControlEnumerator : IEnumerator<IControl>
    {
        IControl[] items;
        int current = -1;
        int count;
        public IControl Current => items[current];
        object IEnumerator.Current => items[current];
        public ControlEnumerator(IControl[] items, int count)
        {
            this.items = items;
            this.count = count;
        }
        public void Dispose()
        {
            items = null;
        }
        /// <summary>
        /// Current is valid only after MoveNext has returned true.
        /// </summary>
        public bool MoveNext()
        {
            return ++current < count;
        }
        public void Reset()
        {
            current = -1;
        }
    }
}
