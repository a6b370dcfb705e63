/*
 * Blocks on tasks while keeping the Windows Forms message loop running, and brings one collection
 * into line with another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RobotStudio.API.Internal
{
    public static class ExtensionMethods
    {
        [DllImport("user32.dll")]
        private static extern int MsgWaitForMultipleObjectsEx(int nCount, IntPtr pHandles,
            int dwMilliseconds, int dwWakeMask, int dwFlags);
        private const int QS_ALLINPUT = 0x04FF;
        private const int MWMO_INPUTAVAILABLE = 0x0004;

        /// <summary>
        /// Polls the task, pumping queued window messages and then waiting up to 100 ms or until
        /// new input arrives, so the UI keeps responding while the caller blocks. Because DoEvents
        /// runs other message handlers, code can re-enter during the wait.
        /// </summary>
        public static void PumpingWait(this Task task)
        {
            while (!task.IsCompleted && !task.IsCanceled && !task.IsFaulted)
            {
                Application.DoEvents();
                // http://stackoverflow.com/questions/782778/in-a-wait-loop-should-i-use-sleepinfinite-or-maxvalue
                MsgWaitForMultipleObjectsEx(0, IntPtr.Zero, 100, QS_ALLINPUT, MWMO_INPUTAVAILABLE);
            }
            // A fault surfaces as its first inner exception rather than the AggregateException.
            if (task.IsFaulted)
                throw task.Exception.InnerExceptions[0];
            if (task.IsCanceled)
                throw new TaskCanceledException(task);
        }

        public static T PumpingResult<T>(this Task<T> task)
        {
            task.PumpingWait();
            // The task has finished by now, so reading Result does not block.
            return task.Result;
        }

        /// <summary>
        /// Ensures the same setup of src and coll by synchronizing.
        /// </summary>
        /// <param name="coll">The collection to update.</param>
        /// <param name="src">The items the collection should contain.</param>
        /// <param name="disposeItems">Whether removed items are disposed.</param>
        public static void SyncFrom<T>(this ICollection<T> coll, IEnumerable<T> src, bool disposeItems = false)
        {
            // Missing items are added first, then extra ones removed; duplicates in src are added
            // once, since each add is guarded by Contains.
            foreach (var x in src)
            {
                if (!coll.Contains(x))
                    coll.Add(x);
            }
            // Iterates a copy because coll is modified inside the loop.
            foreach (var x in coll.ToArray())
            {
                if (!src.Contains(x))
                {
                    if (disposeItems && x is IDisposable)
                        ((IDisposable)x).Dispose();
                    coll.Remove(x);
                }
            }
        }
    }
}
