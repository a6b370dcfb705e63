using System;
using System.IO;
using System.Threading;
using RobotStudio.API.Internal;
using RobotStudio.API.Persistence;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>The start and stop of the API, and its main thread.</summary>
    public static class RobotStudioAPI
    {
        private static SynchronizationContext _mainContext = new SynchronizationContext();
        private static string _dataDirectory;

        /// <summary>Gets a value indicating whether <see cref="Initialize"/> has run and <see cref="Shutdown"/> has not.</summary>
        public static bool Initialized { get; private set; }

        /// <summary>Gets or sets a value indicating whether project object changes are reported.</summary>
        public static bool EnableProjectObjectChangedEvents { get; set; } = true;

        /// <summary>Gets the data folder: the one given to Initialize, or the temp folder while a tool-control window is set.</summary>
        public static string DataDirectory
        {
            get { return ToolControlServices.Window != null ? Path.GetTempPath() : _dataDirectory; }
        }

        /// <summary>Gets the API version, the one that <see cref="ApiConfiguration.MajorVersion"/> names.</summary>
        public static Version Version
        {
            get { return new Version(ApiConfiguration.MajorVersion); }
        }

        /// <summary>
        /// Starts the API on the calling thread, which becomes the main thread, and registers the
        /// API's own persistent types.
        /// </summary>
        public static void Initialize(string dataDirectory)
        {
            _mainContext = SynchronizationContext.Current ?? new SynchronizationContext();
            _dataDirectory = dataDirectory;
            PimTypeManager.RegisterAssembly(typeof(RobotStudioAPI).Assembly);
            Initialized = true;
        }

        /// <summary>Stops the API: drops event subscribers, clears the selection and ends the usage log.</summary>
        public static void Shutdown()
        {
            ProjectObject.Shutdown();
            Selection.SelectedObjects.Shutdown();
            UsageLogger.Shutdown();
            Initialized = false;
        }

        /// <summary>Runs the action later on the main thread; it never runs inline.</summary>
        public static void RunOnMainThread(Action action)
        {
            _mainContext.Post(state => action(), null);
        }
    }

    /// <summary>Options of the application, read from its configuration's appSettings.</summary>
    public static class Options
    {
        /// <summary>
        /// Gets the user interface language (appSetting "Language"), else the current UI culture's name,
        /// else "en" where that culture has no name.
        /// </summary>
        public static string Language
        {
            get
            {
                string uiCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
                return System.Configuration.ConfigurationManager.AppSettings["Language"] ?? (uiCulture.Length != 0 ? uiCulture : "en");
            }
        }

        /// <summary>Gets the value of the appSetting "section.name", or null.</summary>
        public static string GetValue(string section, string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[section + "." + name];
        }
    }

    /// <summary>Services for running the API inside a tool-control window.</summary>
    public static class ToolControlServices
    {
        internal static IToolControlWindow Window { get; private set; }

        internal static void Initialize(IToolControlWindow window)
        {
            Window = window;
        }
    }

    /// <summary>A window that hosts the API as a tool control; the host implements it.</summary>
    public interface IToolControlWindow
    {
    }

    /// <summary>Saved-state services that the host implements.</summary>
    public interface IApiSavedStateServices
    {
    }
}
