// Stand-in for the host panel's SDK (ModuleShared): only the members RCONPlugin calls.
namespace ModuleShared
{
    /// <summary>
    /// A log that takes messages at four levels.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);

        void Info(string message);

        void Warning(string message);

        void Error(string message);
    }
}
