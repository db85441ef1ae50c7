using System;
using DorleLia.Managers;

namespace DorleLia.Exceptions
{
    /// <summary>
    /// Logs an exception as an error.
    /// </summary>
    public class ExceptionDispatcher
    {
        public ExceptionDispatcher(Exception exception)
        {
            Manager.Console?.SendMessage(LogLevel.Error, exception.ToString(), LogType.App);
        }
    }
}
