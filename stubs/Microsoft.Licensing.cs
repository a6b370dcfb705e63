// Stand-in for the licensing runtime (Microsoft.Licensing), which cannot be had here.
// It holds only the members that LicenseValidator calls, and it always refuses: no licence is
// installed, there is no cached runtime, and every key, feature lock and protected method call
// is refused with an exception. Nothing in it can make a licence valid.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Licensing
{
    public enum LicenseLevel
    {
        TargetSpecific,
        TargetNonSpecific,
    }

    public enum LicenseState
    {
        Valid,
        Mismatch,
    }

    public interface IFeature
    {
        string Name { get; }
    }

    public interface IFeatureLock
    {
        int Count { get; }
        void Release();
    }

    public interface ILimitations
    {
        uint ConcurrentUsageLimit { get; }
    }

    public interface ILicense
    {
        LicenseLevel LicenseLevel { get; }
        string ProductName { get; }
        string ProductVersion { get; }
        LicenseState State { get; }
        IEnumerable<IFeature> Features { get; }
        DateTime ActualExpirationDate { get; }
        DateTime IssueDate { get; }
        ILimitations Limitations { get; }
        string ActivationKey { get; }
        void Uninstall();
    }

    public interface ISession
    {
        IFeatureLock LockFeature(string feature, int count, bool wait);
        uint GetFeatureLockCount(string feature);
        void UnlockAllFeatures();
    }

    public interface ILicenses
    {
        ILicense OpenLicense(byte[] licenseKey);
        IEnumerable<ILicense> GetLicenses(string productName, string productVersion);
        ILicense GetLicense(string activationKey);
        void InstallLicense(ILicense license);
    }

    public interface ISLMRuntime
    {
        ISession Session { get; }
        ILicenses Licenses { get; }
        void OpenSession(string productName, string productVersion);
        void CloseSession();
    }

    /// <summary>Checks the runtime's installation; the stand-in is complete as it is.</summary>
    public sealed class LicenseInstaller : IDisposable
    {
        public void VerifyInstalled()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class SLMRuntimeFactory
    {
        /// <summary>There is never a cached runtime.</summary>
        public static ISLMRuntime CachedForProtectedAssembly(Assembly assembly)
        {
            return null;
        }
    }

    public sealed class SLMRuntime : ISLMRuntime, ILicenses
    {
        internal const string Refused = "No license server is available; the license request was refused.";

        public SLMRuntime(string runtimeId)
        {
        }

        public ISession Session { get { return null; } }

        public ILicenses Licenses { get { return this; } }

        public void OpenSession(string productName, string productVersion)
        {
            throw new InvalidOperationException(Refused);
        }

        public void CloseSession()
        {
        }

        public ILicense OpenLicense(byte[] licenseKey)
        {
            throw new InvalidOperationException(Refused);
        }

        public IEnumerable<ILicense> GetLicenses(string productName, string productVersion)
        {
            return new ILicense[0];
        }

        public ILicense GetLicense(string activationKey)
        {
            return null;
        }

        public void InstallLicense(ILicense license)
        {
            throw new InvalidOperationException(Refused);
        }

        /// <summary>Protected methods run only inside the real runtime; every call is refused.</summary>
        public static object ExecuteMethod(object instance, string methodId, string signature, object[] parameters, object context, object callback)
        {
            throw new InvalidOperationException(Refused);
        }
    }
}
