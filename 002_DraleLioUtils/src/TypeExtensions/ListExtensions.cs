/*
 * Extension helpers for List<T>: mutations and copies that lock on the list's
 * ICollection.SyncRoot, row-by-row cloning of jagged lists, null-aware difference checks, and
 * Fisher–Yates shuffles. The locking methods hold off only each other and any other code that
 * locks the same SyncRoot; plain List calls made elsewhere are not blocked. Both shuffles draw
 * from one shared Random, which is guarded by its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraleLio.Utils.TypeExtensions;

public static class ListExtensions
{
	/// <summary>
	/// With firstOnly, only the first item equal under the default comparer is removed; otherwise
	/// every element whose Equals(item) is true goes, so removing 1 from [1,2,1] gives [2,1] or
	/// [2]. A null or empty list returns without taking the lock.
	/// </summary>
	public static void RemoveThreadSafe<T>(this List<T> l, T item, bool firstOnly = false)
	{
		if (l == null || l.Count == 0) return;
		lock (((System.Collections.ICollection)l).SyncRoot)
		{
			if (firstOnly) l.Remove(item);
			else l.RemoveAll((i) => i?.Equals(item) ?? false);
		}
	}

	public static void AddThreadSafe<T>(this List<T> l, T item, bool noDupes, int? index = null)
	{
		if (l == null)
			throw new ArgumentException("List is null");
		lock (((System.Collections.ICollection)l).SyncRoot)
		{
			if (noDupes)
				l.RemoveAll((i) => i?.Equals(item) ?? false);
			// A null index, or one at or past Count, appends, and so does a negative index. The
			// noDupes removal runs first, so the index counts positions in the shortened list:
			// adding b at 2 to [a,b,c] gives [a,c,b].
			int actualIndex = (index == null || index >= l.Count) ? -1 : (int)index;
			if (actualIndex >= 0) l.Insert(actualIndex, item);
			else l.Add(item);
		}
	}

	public static List<T> CopyThreadSafe<T>(this List<T> l)
	{
		if (l == null) return null;
		// The copy is first tried without the lock; if enumeration throws, for example because the
		// list changed mid-copy, it is retried under SyncRoot.
		try
		{
			return l.Select((i) => i).ToList();
		}
		catch
		{
			lock (((System.Collections.ICollection)l).SyncRoot)
				return l.Select((i) => i).ToList();
		}
	}

	/// <summary>
	/// Each non-null row is copied into a new array of the same length, so rows can change without
	/// touching the source while the elements themselves are shared; null rows are dropped, so the
	/// result can be shorter than the source.
	/// </summary>
	public static List<T[]> CloneRows<T>(this List<T[]> source)
	{
		if (source == null) return null;

		List<T[]> dest = new List<T[]>(source.Count);
		for (int i = 0; i < source.Count; i++)
		{
			T[] row = source[i];
			if (row != null)
			{
				int vals = row.Length;
				T[] newRow = new T[vals];
				for (int j = 0; j < vals; j++)
					newRow[j] = row[j];
				dest.Add(newRow);
			}
		}
		return dest;
	}

	public static bool IsDiff<T>(this List<T[][]> arrays1, List<T[][]> arrays2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
	{
		// Two nulls count as equal, and exactly one null (the XOR) counts as different, before any
		// array comparison is made.
		if (arrays1 == null && arrays2 == null) return false;
		if (arrays1 == null ^ arrays2 == null) return true;
		return arrays1.ToArray().IsDiff(arrays2.ToArray(), maxAbsDiffToIgnore);
	}

	public static bool IsDiff<T>(this List<T[]> arrays1, List<T[]> arrays2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
	{
		if (arrays1 == null && arrays2 == null) return false;
		if (arrays1 == null ^ arrays2 == null) return true;
		return arrays1.ToArray().IsDiff(arrays2.ToArray(), maxAbsDiffToIgnore);
	}

	public static bool IsDiff<T>(this List<T> arrays1, List<T> arrays2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
	{
		if (arrays1 == null && arrays2 == null) return false;
		if (arrays1 == null ^ arrays2 == null) return true;
		return arrays1.ToArray().IsDiff(arrays2.ToArray(), maxAbsDiffToIgnore);
	}

	private static Random rnd = new Random();

	public static List<T> Shuffle<T>(this List<T> list)
	{
		// The shuffle works on a copy, leaving the caller's list unchanged; each step swaps
		// position n with a random k in 0..n.
		list = list.Select((i) => i).ToList();
		int n = list.Count;
		while (n > 1)
		{
			n--;
			int k;
			// Random is not thread-safe, so every draw from the shared instance is taken under its
			// lock.
			lock (rnd) k = rnd.Next(n + 1);
			T value = list[k];
			list[k] = list[n];
			list[n] = value;
		}
		return list;
	}
	public static List<T> ShuffleThreadSafe<T>(this List<T> list)
	{
		// The copy goes through CopyThreadSafe so the source is read in step with the locked
		// writers; the shuffle itself matches Shuffle.
		list = list.CopyThreadSafe();
		int n = list.Count;
		while (n > 1)
		{
			n--;
			int k;
			lock (rnd) k = rnd.Next(n + 1);
			T value = list[k];
			list[k] = list[n];
			list[n] = value;
		}
		return list;
	}
}
