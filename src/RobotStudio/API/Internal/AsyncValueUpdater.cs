/*
 * Coalesces value updates so only one asynchronous update runs at a time, and the latest requested
 * value is the last one pushed.
 */
using System;
using System.Threading.Tasks;

namespace RobotStudio.API.Internal
{
    public class AsyncValueUpdater<T>
    {
        private T _shouldValue;
        private readonly Func<T, Task> _updateAction; 

        private bool _updating;

        public AsyncValueUpdater(Func<T, Task> updateAction)
        {
            _updateAction = updateAction;
        }

        public async Task Set(T value)
        {
            _shouldValue = value;

            // A call made during an update only records its value and returns at once. E.g. if
            // Set(2) and Set(3) arrive while update(1) is awaited, the loop then sends 3 and skips
            // 2.
            if (_updating)
                return;

            _updating = true;

            try
            {
                T commitedValue;
                do
                {
                    commitedValue = _shouldValue;

                    await _updateAction(_shouldValue);
                } while (!Equals(commitedValue, _shouldValue));
            }
            finally
            {
                _updating = false;
            }

        }
    }
}
