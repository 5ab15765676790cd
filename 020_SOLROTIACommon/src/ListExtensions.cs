using System;
using System.Collections.Generic;

namespace SOLROTIA.Common
{
    public static class ListExtensions
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// Shuffles the list in place (Fisher-Yates).
        /// </summary>
        public static void Randomize<T>(this IList<T> list)
        {
            lock (Random)
            {
                for (int i = list.Count - 1; i > 0; i--)
                {
                    int j = Random.Next(i + 1);
                    T item = list[i];
                    list[i] = list[j];
                    list[j] = item;
                }
            }
        }
    }
}
