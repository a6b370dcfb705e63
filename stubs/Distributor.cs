// Stand-in for the licence distributor client, which cannot be had here. Every call is refused.
using System;

namespace DRAVEVIO.Robotics.RobotStudio.API.Internal
{
    public class Distributor
    {
        public DateTime? GetCurrentExpirationDate()
        {
            throw new InvalidOperationException("No license distributor is available; the request was refused.");
        }
    }
}
