/*
 * Logging contract for info, warning and error messages; errors carry either an exception or a
 * stack trace and source.
 */
using System;

namespace Briretro.BLL.Managers
{
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message, Exception exception);
        void Error(string message, Exception exception);
        void Error(string message, string stackTrace, string source);
    }
}
