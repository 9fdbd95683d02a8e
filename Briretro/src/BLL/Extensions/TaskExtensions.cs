/*
 * Runs a function on the thread pool and returns its task.
 */
using System;
using System.Threading.Tasks;

namespace Briretro.BLL.Extensions
{
    public static class TaskExtensions
    {
        public static Task<T> RunWithContext<T>(Func<T> func)
        {
            return Task.Run(func);
        }
    }
}
