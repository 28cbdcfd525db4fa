// Stand-in for Workbench's task poster (Ans.Common.WB1ManagedUtils). There is no UI thread here:
// Get runs on the caller's thread, PostAsync on a thread of its own.
using System;
using System.Threading.Tasks;

namespace Ans.Common.WB1ManagedUtils
{
    public static class TaskPoster
    {
        public static T Get<T>(Func<T> func)
        {
            return func();
        }

        public static Task PostAsync(Action action)
        {
            return Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);
        }
    }
}
