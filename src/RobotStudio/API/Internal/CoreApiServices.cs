/*
 * Holds a settable global reference to the saved-state services.
 */
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.API.Internal
{
    public static class CoreApiServices
    {
        public static IApiSavedStateServices SavedState { get; set; }
    }
}
