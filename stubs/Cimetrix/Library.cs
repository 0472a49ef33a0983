// Stand-in for Cimetrix's CIMControlFramework (CCF): service location, entry/exit logging and values.
using System;
using System.Runtime.CompilerServices;

namespace Cimetrix.Library
{
    public static class ServiceLocator<TService, TImpl> where TImpl : TService, new()
    {
        public static TService Service { get; } = new TImpl();
    }
}

namespace Cimetrix.Library.Logging
{
    public class LogEntryExit : IDisposable
    {
        private readonly string _method;

        public LogEntryExit([CallerMemberName] string method = "")
        {
            _method = method;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Enter {_method}");
        }

        public void Dispose()
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Leave {_method}");
        }
    }
}

namespace Cimetrix.Value
{
    public class CxValue
    {
        private readonly object _value;

        public CxValue(object value)
        {
            _value = value;
        }

        public object GetValue()
        {
            return _value;
        }
    }
}
