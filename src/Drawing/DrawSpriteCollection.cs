/*
 * Collects sprite quads for one batch, keeps them ordered by sort_position and hands them to a
 * DrawBatchLayer. Entries are added singly, from arrays, or by taking slots through GetNext. Sort
 * orders the entries and records the smallest and biggest sort_position. MergeSort appends another
 * sorted collection and re-sorts only the overlap between the two, so it relies on both
 * collections having current bounds. Transfer passes the backing DynamicArray to a layer, and
 * Clear empties it and resets the bounds.
 */
using Microsoft.Xna.Framework.Graphics;
using STVisual.Threading;
using STVisual.Utility;

namespace JALVOTRO.Drawing
{
    public class DrawSpriteCollection<T,D> where T : struct, IVertexType where D : IDrawTexture
    {
        private DynamicArray<DrawSpriteSettings<T, D>> items;
        /// <summary>
        /// Bounds start at float.MaxValue and float.MinValue so that the Min and Max in MergeSort
        /// take the other collection's values while this one holds no sorted entries.
        /// </summary>
        private float smallest_sort;
        private float biggest_sort;

        public int Count => items.Count;
        public float Smallest => smallest_sort;
        public float Biggest => biggest_sort;

        public
        DrawSpriteCollection()
        {
            items = new DynamicArray<DrawSpriteSettings<T, D>>(8);
            items.Populate = true;
            smallest_sort = float.MaxValue;
            biggest_sort = float.MinValue;
        }
        /// <summary>
        /// Entries added here get sort_position 0, and neither Add overload updates the bounds;
        /// Sort recomputes them before MergeSort relies on them.
        /// </summary>
        public void Add(D texture, T[] vertices)
        {
            items.Add( new DrawSpriteSettings<T,D>(texture, vertices, 0) );
        }
        public void Add(DrawSpriteSettings<T,D>[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                this.items.Add(items[i]);
            }
        }

        /// <summary>
        /// Only buffer is reset here; the caller fills the remaining fields of the returned entry.
        /// </summary>
        public DrawSpriteSettings<T, D> GetNext()
        {
            var entry = items.GetNext();
            entry.buffer = 0;
            return entry;
        }

        /// <summary>
        /// Appends the other collection's entries without sorting them or touching the bounds.
        /// </summary>
        public void Merge(DrawSpriteCollection<T,D> collection)
        {
            items.AppendEnd(collection.items.Items, collection.items.Count);
        }

        /// <summary>
        /// Expects both collections to be sorted with current bounds. middle is the index of this
        /// collection's last entry before the append, or -1 when it was empty. The return value is
        /// the first index the re-sort touched, middle when no re-sort was needed, or 0 when this
        /// collection was empty.
        /// </summary>
        public int MergeSort(DrawSpriteCollection<T, D> collection)
        {
            int middle = items.Count - 1;
            items.AppendEnd(collection.items.Items, collection.items.Count);
            if (middle != -1)
                middle = SortMergeEndings(middle, biggest_sort, collection.smallest_sort);
            else
                middle = 0;
            smallest_sort = Min(smallest_sort, collection.smallest_sort);
            biggest_sort = Max(biggest_sort, collection.biggest_sort);
            return middle;
        }

        public void Transfer(DrawBatchLayer<T,D> layer, DrawBatchAddReference thread_reference, ThreadWorkers workers)
        {
            if (items.Count > 0)
            {
                layer.Add(items, thread_reference, workers);
            }
        }
        public void Transfer(DrawBatchLayer<T, D> layer)
        {
            if (items.Count > 0)
            {
                layer.Add(items);
            }
        }
        public void Clear()
        {
            this.items.Clear();
            smallest_sort = float.MaxValue;
            biggest_sort = float.MinValue;
        }

        public void Sort()
        {
            if (items.Count == 0)
                return;
            // Array.Sort uses DrawSpriteSettings.CompareTo, so entries end up in ascending
            // sort_position and the bounds can be read from the first and last entries.
            System.Array.Sort(items.Items, 0, items.Count);
            smallest_sort = items[0].sort_position;
            biggest_sort = items.Last.sort_position;
        }
        /// <summary>
        /// Sorts only the window where the two sorted runs overlap. Example: [1,3,5] followed by
        /// [2,4,6] gives middle 2, left 5 and right 2. start walks back to 1, because 3 is above 2
        /// and 1 is not. end walks forward to 5, because 2 and 4 are below 5 and 6 is not. Sorting
        /// indices 1 to 4 gives [1,2,3,4,5,6], and the method returns 1.
        /// </summary>
        private int SortMergeEndings(int middle, float left, float right)
        {
            // Every entry of the first run is at most every entry of the second, so the
            // concatenation is already in order.
            if (left <= right)
                return middle;
            var start = middle;
            var end = middle + 1;

            while(start > 0)
            {
                if(items[start - 1].sort_position > right)
                {
                    start--;
                    continue;
                }
                break;
            }
            while(end < items.Count)
            {
                if(items[end].sort_position < left)
                {
                    end++;
                    continue;
                }
                break;
            }
            System.Array.Sort(items.Items, start, end-start);
            return start;
        }

        public DynamicArray<DrawSpriteSettings<T,D>> GetArray()
        {
            return items;
        }

        private float Min(float a, float b)
        {
            if (a < b)
                return a;
            return b;
        }
        private float Max(float a, float b)
        {
            if (a > b)
                return a;
            return b;
        }
    }
}
