// Stand-in for Cimetrix's CIMControlFramework (CCF): command results and component states.
namespace Cimetrix.CimControlFramework.Common.Commands
{
    public interface ICommandResult
    {
        bool Failed { get; }
        string ErrorCode { get; }
    }

    public interface ICommandProxy
    {
        ICommandResult WaitForCompletion();
    }

    public static class CommandResults
    {
        private class CommandResult : ICommandResult
        {
            public bool Failed { get; init; }
            public string ErrorCode { get; init; }
        }

        public static ICommandResult Succeeded { get; } = new CommandResult { ErrorCode = string.Empty };

        public static ICommandResult Failed(string errorCode)
        {
            return new CommandResult { Failed = true, ErrorCode = errorCode };
        }
    }
}

namespace Cimetrix.CimControlFramework.Equipment.Components
{
    public enum ComponentStates
    {
        NotInitialized,
        Initializing,
        Idle,
        Faulted,
    }
}
