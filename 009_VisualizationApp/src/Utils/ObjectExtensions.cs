using System;

namespace Visualization.App.Utils
{
    internal static class ObjectExtensions
    {
        /// <summary>
        /// Passes the value to <paramref name="func"/> and returns its result, so a call can work
        /// on an intermediate value inside an expression.
        /// </summary>
        public static TResult Apply<T, TResult>(this T value, Func<T, TResult> func) => func(value);
    }
}
