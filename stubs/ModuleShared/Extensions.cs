// Stand-in for the host panel's SDK (ModuleShared): only the members RCONPlugin calls.
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    public static class Extensions
    {
        /// <summary>
        /// Raise an event if it has subscribers; an exception a subscriber throws is logged, not passed on.
        /// </summary>
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            try
            {
                handler?.Invoke(sender, args);
            }
            catch (Exception e)
            {
                Utilities.DefaultLogger.WriteException(e);
            }
        }
    }

    public static class LoggerExtensions
    {
        /// <summary>
        /// Log an exception as an error.
        /// </summary>
        public static void WriteException(this ILogger log, Exception e)
        {
            log.Error(e.ToString());
        }

        /// <summary>
        /// Log an exception as debug output.
        /// </summary>
        public static void WriteExceptionDebug(this ILogger log, Exception e)
        {
            log.Debug(e.ToString());
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>
        /// Run an action on each item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
