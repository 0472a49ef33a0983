/*
 * Hands out loggers that each write one console line per message: local time to the millisecond,
 * the logger's name, the level and the text. Each GetLogger call makes a new instance that holds
 * nothing but its name.
 */
using System;

namespace RENVADOR.Common.Log
{
    public interface ILogger
    {
        void Info(string message);
        void Error(string message);
    }

    public static class LoggerManager
    {
        public static ILogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name)
            {
                _name = name;
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            private void Write(string level, string message)
            {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {_name} {level} {message}");
            }
        }
    }
}
