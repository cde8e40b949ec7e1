using System;
using System.Threading;

namespace PELDEBEX.Library.CommonLibrary
{
    /// <summary>
    /// Takes an object's monitor for a using block: Dispose releases it. A lock that cannot be
    /// taken within the timeout throws instead of waiting for ever.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        /// <summary>
        /// How long Lock waits for the monitor before it throws.
        /// </summary>
        private const int LockTimeOut = 10000;

        private object m_target;

        private TimedLock(object target)
        {
            m_target = target;
        }

        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, LockTimeOut))
                throw new TimeoutException("Timeout waiting for lock");
            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(m_target);
        }
    }
}
