using System;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>Information about one installed or floating license.</summary>
    /// <remarks>A struct: LicenseValidator edits copies and writes them back by index.</remarks>
    public struct LicenseInformation
    {
        public string[] Features;
        public string Version;
        public DateTime StartDate;
        public DateTime ExpirationDate;
        public bool IsPermanent;
        public bool IsTrial;
        public int TotalLicenses;
        public int AvailableLicenses;
        public LicenseType Type;
        public TimeSpan MaxCheckoutTime;
        public string VendorInfo;
        /// <summary>The name of the license state, such as "Valid" or "Expired".</summary>
        public string State;
        public string ActivationKey;

        /// <summary>Gets a value indicating whether the license state is "Valid".</summary>
        public bool IsValid
        {
            get { return State == "Valid"; }
        }
    }

    /// <summary>How a license is held.</summary>
    public enum LicenseType
    {
        Standalone,
        Floating,
    }

    /// <summary>What happens to an acquired license.</summary>
    public enum LicenseHoldType
    {
        /// <summary>The license is only checked and released at once.</summary>
        Discard,
        /// <summary>The license is kept until it is released or licensing shuts down.</summary>
        AllowRelease,
    }

    /// <summary>The license runtime in use.</summary>
    public enum LicenseRuntime
    {
        SLP,
    }

    /// <summary>Holds an acquired feature; disposing it releases the feature.</summary>
    internal sealed class LicenseToken : IDisposable
    {
        private string _feature;

        public LicenseToken(string feature)
        {
            _feature = feature;
        }

        public void Dispose()
        {
            if (!string.IsNullOrEmpty(_feature))
                LicenseValidator.ReleaseLicense(_feature);
            _feature = null;
        }
    }

    /// <summary>Thrown when a required license cannot be acquired.</summary>
    public class RobotStudioLicenseException : Exception
    {
        public RobotStudioLicenseException(string message)
            : base(message)
        {
        }
    }
}
