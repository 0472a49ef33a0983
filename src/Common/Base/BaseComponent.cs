/*
 * Base for equipment components. It keeps a name and a state that starts NotInitialized, and Start
 * runs its create and register hooks in a fixed order. Commands handed to EnqueueCommand are
 * chained onto the one before, so they run one after another on the thread pool while the caller
 * gets a proxy to wait on.
 */
using System;
using System.Threading.Tasks;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Equipment.Components;

namespace RENVADOR.Common.Base
{
    public abstract class BaseComponent
    {
        private readonly object _commandLock = new object();
        /// <summary>
        /// Starts completed, so the first command runs at once.
        /// </summary>
        private Task _lastCommand = Task.CompletedTask;

        protected DataEvent mOperateCompleted;

        protected BaseComponent(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ComponentStates State { get; private set; } = ComponentStates.NotInitialized;

        // Called once by the host after constructing the component.
        public void Start()
        {
            CreateVariables();
            CreateEvents();
            RegisterNotificationServiceServices();
        }

        protected virtual void RegisterNotificationServiceServices()
        {
        }

        protected virtual void CreateVariables()
        {
        }

        protected virtual void CreateEvents()
        {
            // An override that skips base leaves mOperateCompleted null.
            mOperateCompleted = new DataEvent(Name, "OperateCompleted");
        }

        public abstract ICommandProxy Initialize();

        protected virtual ICommandResult PerformInitialize()
        {
            SetModuleState(ComponentStates.Idle);
            return CommandResults.Succeeded;
        }

        // Runs the component's commands one at a time, in order, off the caller's thread.
        protected ICommandProxy EnqueueCommand(Func<ICommandResult> command, string name)
        {
            lock (_commandLock)
            {
                // ContinueWith with no options runs after the previous command whatever its
                // outcome, so a command that threw does not hold up the ones behind it; the lock
                // keeps two callers from chaining onto the same task.
                Task<ICommandResult> task = _lastCommand.ContinueWith(_ => command(), TaskScheduler.Default);
                _lastCommand = task;
                return new CommandProxy(task);
            }
        }

        protected void SetModuleState(ComponentStates state)
        {
            State = state;
        }

        private class CommandProxy : ICommandProxy
        {
            private readonly Task<ICommandResult> _task;

            public CommandProxy(Task<ICommandResult> task)
            {
                _task = task;
            }

            public ICommandResult WaitForCompletion()
            {
                return _task.Result;
            }
        }
    }
}
