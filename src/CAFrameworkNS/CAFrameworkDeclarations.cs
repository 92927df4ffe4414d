/*
 * Declares four numbered token positions and a one-method logging interface.
 */
namespace CAFrameworkNS
{
    public enum CADTokens
    {
        AssemblyName = 0,
        MethodName = 1,
        AssemblyStream = 2,
        Parameters = 3,
    }

    public interface ILogger
    {
        void log(string message);
    }
}
