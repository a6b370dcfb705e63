/*
 * Combines progress from several sub-tasks into one value and passes it to an optional
 * ProgressNotification callback. Each sub-task gets a PimProgressInternal from GetProgressHelper
 * and reports its own running value. The helper adds only the change since its last report to the
 * shared total, under the parent's lock. Report reads the total under that lock and invokes the
 * callback outside it.
 */
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Persistence
{
    class PimProgress
    {
        private ProgressNotification _externalProgress;
        double _curProgress;
        object _lock = new object();

        public PimProgress(ProgressNotification progress, double start)
        {
            _externalProgress = progress;
            _curProgress = start;
        }

        public double CurProgress
        {
            get
            {
                lock (_lock)
                    return _curProgress;
            }
        }

        public PimProgressInternal GetProgressHelper()
        {
            return new PimProgressInternal(this);
        }   

        public void Report()
        {
            // With no callback, progress is still accumulated but never reported.
            if (_externalProgress == null)
                return;

            double progress;
            lock(_lock)
            {
                progress = _curProgress;
            }

            _externalProgress(progress);
        }

        public class PimProgressInternal
        {
            double _curProgress;
            PimProgress _parent;

            public PimProgressInternal(PimProgress parent)
            {
                _parent = parent;
            }

            public void OnProgress(double progress)
            {
                // The helper starts at 0, so its first report adds the full value. Example: parent
                // starts at 1.0, helper reports 0.2 then 0.5, and the total becomes 1.2, then 1.5.
                var diff = progress - _curProgress;
                _curProgress = progress;

                lock(_parent._lock)
                {
                    _parent._curProgress += diff;
                }
            }
        };
    }
}
