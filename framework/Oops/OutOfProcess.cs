using System;
using System.Threading;

namespace Ellemex.Framework.Oops
{
    /// <summary>
    /// Runs work apart from the caller's thread, on a thread of its own with its own stack, and waits for it.
    /// </summary>
    public class OutOfProcess
    {
        private static readonly OutOfProcess defaultInstance = new OutOfProcess();

        public static OutOfProcess Default
        {
            get { return defaultInstance; }
        }

        public void Invoke<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action(arg1, arg2);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                throw new InvalidOperationException("The out of process call failed", failure);
            }
        }
    }
}
