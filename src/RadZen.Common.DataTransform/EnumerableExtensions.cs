/*
 * Runs the action on each item in order; an exception from the action ends the loop.
 */
namespace RadZen.Common.DataTransform
{
    internal static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }
}
