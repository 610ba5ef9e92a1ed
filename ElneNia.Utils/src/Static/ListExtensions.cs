/*
 * List helpers for adding without duplicates, replacing the first match in place, and checking
 * ranges and emptiness; Equals decides matches in Contains, Except and IndexOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.Utils.Static
{
    public static class ListExtensions
    {
        public static void AddUnique<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        public static void AddRangeUnique<T>(this List<T> list, IEnumerable<T> newItems)
        {
            // Except also drops duplicates within newItems, so adding [1, 1, 2] to [2] appends
            // just 1.
            list.AddRange(newItems.Except(list));
        }

        public static bool Replace<T>(this List<T> list, Predicate<T> oldItemSelector, T newItem)
        {
            // Only the first match is replaced; the result tells whether one was found.
            int index = list.FindIndex(oldItemSelector);
            if (index == -1)
            {
                return false;
            }

            list[index] = newItem;

            return true;
        }

        public static bool Replace<T>(this List<T> list, T oldItem, T newItem)
        {
            if (oldItem == null)
            {
                return false;
            }

            int index = list.IndexOf(oldItem);
            if (index == -1)
            {
                return false;
            }

            list[index] = newItem;

            return true;
        }

        public static bool ContainsIndex<T>(this IEnumerable<T> enumerable, int index)
        {
            // Count() enumerates the sequence on each call; an empty sequence gives IsBetween(0,
            // -1), which is false for every index.
            return index.IsBetween(0, enumerable.Count() - 1);
        }

        public static bool IsBetween(this int value, int minValue, int maxValue)
        {
            return value >= minValue && value <= maxValue;
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || items.Any() == false;
        }

    }
}
