/*
 * Claims a named, session-local mutex so that a second copy of the application can detect that one
 * is already running.
 */
using System.Threading;

namespace SalonManagement
{
    internal static class SingleInstanceGuard
    {
        private static Mutex? _mutex;

        public static bool TryTake(string name)
        {
            // The mutex is requested with initial ownership, and createdNew reports whether this
            // process created it.
            _mutex = new Mutex(true, "Local\\" + name, out var createdNew);
            // On success, the mutex stays referenced in the static field, so it is held for the
            // rest of the process.
            if (createdNew)
                return true;

            _mutex.Dispose();
            _mutex = null;
            return false;
        }
    }
}
