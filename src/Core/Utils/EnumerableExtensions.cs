using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralmelix.Core.Utils
{
	public static class EnumerableHelper<E>
	{
		static Random random;

		static EnumerableHelper()
		{
			random = new Random();
		}

		/// <summary>
		/// Return a random item from the enumerable
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public static T Random<T>(IEnumerable<T> input)
		{
			// A null or empty sequence returns default(T) rather than throwing. Count() and
			// ElementAt() each enumerate the input, so a lazy sequence is walked up to three
			// times.
			if (input == null || input.Count() == 0)
				return default(T);

			return input.ElementAt(random.Next(input.Count()));
		}
	}

	public static class EnumerableExtensions
	{
		/// <summary>
		/// Return a random item from the enumerable
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public static T Random<T>(this IEnumerable<T> input)
		{
			return EnumerableHelper<T>.Random(input);
		}
	}
}
