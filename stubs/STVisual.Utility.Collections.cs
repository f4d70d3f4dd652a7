// Stands in for the collections of the maker's STVisual.Utility library (not published). Written
// from their callers in src/, only the members they use.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace STVisual.Utility
{
	/// <summary>
	/// A list over a raw array. Items is the backing array, which may be longer than Count;
	/// callers read and sort it directly.
	/// </summary>
	public class GrowArray<T>
	{
		public T[] Items { get; private set; }
		public int Count { get; set; }

		public GrowArray(int capacity)
		{
			Items = new T[capacity];
		}

		/// <summary>
		/// Reading past Count throws. Writing goes straight to Items with no Count check, so a
		/// caller can fill slots after EnsureCapacity and then raise Count.
		/// </summary>
		public T this[int index]
		{
			get => index < Count ? Items[index] : throw new ArgumentOutOfRangeException(nameof(index));
			set => Items[index] = value;
		}

		public T Last => Items[Count - 1];

		/// <summary>
		/// Grows the backing array to hold at least capacity items, at least doubling it.
		/// </summary>
		public void EnsureCapacity(int capacity)
		{
			if (capacity <= Items.Length)
				return;
			T[] items = new T[Math.Max(capacity, Items.Length * 2)];
			Items.CopyTo(items, 0);
			Items = items;
		}

		// Preferred over Add(ReadOnlySpan<T>) for a target-typed new(...), which fits both.
		[OverloadResolutionPriority(1)]
		public void Add(T item)
		{
			EnsureCapacity(Count + 1);
			Items[Count++] = item;
		}

		/// <summary>
		/// Inserts item at index, moving the items from there one place on.
		/// </summary>
		public void Add(T item, int index)
		{
			EnsureCapacity(Count + 1);
			Array.Copy(Items, index, Items, index + 1, Count - index);
			Items[index] = item;
			Count++;
		}

		/// <summary>
		/// Copies the first count items of the array to the end.
		/// </summary>
		public void Add(T[] items, int count)
		{
			EnsureCapacity(Count + count);
			Array.Copy(items, 0, Items, Count, count);
			Count += count;
		}

		public void Add(ReadOnlySpan<T> items)
		{
			EnsureCapacity(Count + items.Length);
			items.CopyTo(Items.AsSpan(Count));
			Count += items.Length;
		}

		/// <summary>
		/// Writes item at pos, growing the array to reach it; Count grows to include pos.
		/// </summary>
		public void ForceInsert(T item, int pos)
		{
			EnsureCapacity(pos + 1);
			Items[pos] = item;
			if (pos >= Count)
				Count = pos + 1;
		}

		public void RemoveAt(int index)
		{
			Count--;
			Array.Copy(Items, index + 1, Items, index, Count - index);
		}

		/// <summary>
		/// Removes the first item equal to item, if there is one.
		/// </summary>
		public void Remove(T item)
		{
			int index = Array.IndexOf(Items, item, 0, Count);
			if (index >= 0)
				RemoveAt(index);
		}

		/// <summary>
		/// Drops the first amount items, moving the rest to the front.
		/// </summary>
		public void MoveLeft(int amount)
		{
			Count -= amount;
			Array.Copy(Items, amount, Items, 0, Count);
		}

		public bool Contains(Predicate<T> match)
		{
			for (int i = 0; i < Count; i++)
				if (match(Items[i]))
					return true;
			return false;
		}

		/// <summary>
		/// Sets Count to 0 and keeps the backing array.
		/// </summary>
		public void Clear()
		{
			Count = 0;
		}

		public T[] ToArray()
		{
			return Items.AsSpan(0, Count).ToArray();
		}

		public GrowArrayRead<T> GetReadOnly()
		{
			return new GrowArrayRead<T>(this);
		}
	}

	/// <summary>
	/// A read-only view of a GrowArray; it follows later changes of the array.
	/// </summary>
	public class GrowArrayRead<T>
	{
		readonly GrowArray<T> array;

		public GrowArrayRead(GrowArray<T> array)
		{
			this.array = array;
		}

		public int Count => array.Count;

		public T this[int index] => array[index];
	}

	/// <summary>
	/// A GrowArray that pools its objects: with Populate set, GetNext hands out the object at
	/// Count, creating it only the first time, and Clear keeps the objects for reuse.
	/// </summary>
	public class DynamicArray<T> : GrowArray<T> where T : class, new()
	{
		public bool Populate { get; set; }

		public DynamicArray(int capacity) : base(capacity)
		{
		}

		public T GetNext()
		{
			EnsureCapacity(Count + 1);
			if (Populate && Items[Count] == null)
				Items[Count] = new T();
			return Items[Count++];
		}

		/// <summary>
		/// Appends the first count items. With Populate set, their fields are copied into this
		/// array's own pooled objects, so two pools never share an object.
		/// </summary>
		public void AppendEnd(T[] items, int count)
		{
			if (!Populate)
			{
				Add(items, count);
				return;
			}
			for (int i = 0; i < count; i++)
				copy_fields(items[i], GetNext());
		}

		static readonly Action<T, T> copy_fields = CopyFields();

		static Action<T, T> CopyFields()
		{
			var from = Expression.Parameter(typeof(T));
			var to = Expression.Parameter(typeof(T));
			var fields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(f => !f.IsInitOnly).Select(f => (Expression)Expression.Assign(Expression.Field(to, f), Expression.Field(from, f)));
			return Expression.Lambda<Action<T, T>>(Expression.Block(fields.Append(Expression.Empty())), from, to).Compile();
		}
	}

	/// <summary>
	/// Something sorted by its weight.
	/// </summary>
	public interface IWeightSort
	{
		float Weight { get; }
	}

	public static class QuickSort
	{
		/// <summary>
		/// Sorts items from left to right (both included) in place; smaller(a, b) tells whether a
		/// goes before b.
		/// </summary>
		public static void Sort<T>(T[] items, int left, int right, Func<T, T, bool> smaller)
		{
			if (left >= right)
				return;
			T pivot = items[(left + right) / 2];
			int i = left, j = right;
			while (i <= j)
			{
				while (smaller(items[i], pivot))
					i++;
				while (smaller(pivot, items[j]))
					j--;
				if (i <= j)
				{
					(items[i], items[j]) = (items[j], items[i]);
					i++;
					j--;
				}
			}
			Sort(items, left, j, smaller);
			Sort(items, i, right, smaller);
		}
	}
}
