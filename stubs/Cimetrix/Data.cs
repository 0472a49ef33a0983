// Stand-in for Cimetrix's CIMControlFramework (CCF): the variables and events a component publishes.
using System;
using System.Collections.Concurrent;

namespace Cimetrix.CimControlFramework.Data
{
    public enum DataType
    {
        Double,
    }

    public abstract class Variable
    {
        protected Variable(string component, string name, DataType type, string description)
        {
            Component = component;
            Name = name;
        }

        public string Component { get; }
        public string Name { get; }
        public object Value { get; set; }
    }

    public class DataVariable : Variable
    {
        public DataVariable(string component, string name, DataType type, string description) : base(component, name, type, description)
        {
        }
    }

    public class StatusVariable : Variable
    {
        public StatusVariable(string component, string name, DataType type, string description) : base(component, name, type, description)
        {
        }
    }

    public class DataEvent
    {
        public DataEvent(string component, string name)
        {
            Component = component;
            Name = name;
        }

        public string Component { get; }
        public string Name { get; }
    }

    public interface IDataClientService
    {
        event Action<DataEvent, string, object> EventTriggered;
        void RegisterVariables(params Variable[] variables);
        void SetVariables(params Variable[] variables);
        void TriggerEvent(DataEvent dataEvent, Variable variable);
        object GetValue(string component, string name);
    }

    public class DataClientService : IDataClientService
    {
        private readonly ConcurrentDictionary<(string, string), object> _values = new();

        public event Action<DataEvent, string, object> EventTriggered;

        public void RegisterVariables(params Variable[] variables)
        {
            SetVariables(variables);
        }

        public void SetVariables(params Variable[] variables)
        {
            foreach (Variable variable in variables)
            {
                _values[(variable.Component, variable.Name)] = variable.Value;
            }
        }

        public void TriggerEvent(DataEvent dataEvent, Variable variable)
        {
            object value = variable.Value;
            _values[(variable.Component, variable.Name)] = value;
            EventTriggered?.Invoke(dataEvent, variable.Name, value);
        }

        public object GetValue(string component, string name)
        {
            return _values[(component, name)];
        }
    }
}
