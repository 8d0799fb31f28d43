// Stand-in for the host panel's SDK (ModuleShared): only the members RCONPlugin calls.
using System;

namespace ModuleShared
{
    public static class Utilities
    {
        #region Properties

        /// <summary>
        /// The log used when no other is handed in: writes each message to the console with its level.
        /// </summary>
        public static ILogger DefaultLogger { get; } = new ConsoleLogger();

        #endregion Properties

        #region Console Logger

        private class ConsoleLogger : ILogger
        {
            public void Debug(string message) => Write("Debug", message);

            public void Info(string message) => Write("Info", message);

            public void Warning(string message) => Write("Warning", message);

            public void Error(string message) => Write("Error", message);

            private static void Write(string level, string message)
            {
                Console.WriteLine($"[{level}] {message}");
            }
        }

        #endregion Console Logger
    }
}
