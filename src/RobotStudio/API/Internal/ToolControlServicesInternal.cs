/*
 * Exposes ToolControlServices.Initialize publicly, passing the tool-control window callback
 * through unchanged.
 */
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Internal
{
    public static class ToolControlServicesInternal
    {
        public static void Initialize(IToolControlWindow callBack)
        {
            ToolControlServices.Initialize(callBack);
        }
    }
}
