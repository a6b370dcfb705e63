using System.Configuration;

namespace RobotStudio.API.Internal
{
    /// <summary>Addresses of the web services, taken from the application settings.</summary>
    public class RobotStudioUrl
    {
        /// <summary>
        /// Gets the base URL of the services (appSetting "RobotStudioUrl.Services"), or null when
        /// none is set.
        /// </summary>
        public string Services
        {
            get { return ConfigurationManager.AppSettings["RobotStudioUrl.Services"]; }
        }
    }
}
