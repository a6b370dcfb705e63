using DRAVEVIO.Robotics.RobotStudio.API.Internal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using RobotStudio.API.Internal;
using Microsoft.Licensing;
using System.Runtime.CompilerServices;
using RobotStudio.Resources;

namespace DRAVEVIO.Robotics.RobotStudio
{
    /// <summary>
    /// License validator for the RobotStudio products
    /// LicenseValidator class contains methods for checking license status.
    /// </summary>
    public sealed class LicenseValidator
    {
        private static string _lastError = string.Empty;

        /// <summary>The version for the license functions to validate against.</summary>
        /// <remarks>Deprecated since release 5.14.</remarks>
        public static string CurrentVersion { get { return "5.x"; } }

        /// <summary>Gets license runtime</summary>
        [Obsolete("No longer supported")]
        public static LicenseRuntime Runtime { get { return LicenseRuntime.SLP; } }

        /// <summary>
        /// Use this property in context where licensing is involved in parameter passing and return values. It is true
        /// after Initialize and false after Shutdown.
        /// </summary>
        public static bool Initialized { get { return _initialized; } }
        private static bool _initialized;

        /// <summary>Initializes licensing. Must be called before any other method can be called.</summary>
        public static void Initialize()
        {
            // A non-null runtime means Initialize already ran, so a second call does nothing.
            // Shutdown clears the runtime, which allows a later call to start over.
            if (_slm != null) return;

            System.Exception ex = null;
            try
            {
                // Installer problems are logged and then ignored, so startup goes on even if the
                // licensing installation is incomplete.
                using (var installer = new LicenseInstaller())
                {
                    installer.VerifyInstalled();
                }
            }
            catch (Exception e) //licence install issue
            {
                Logger.AddMessage(new ExceptionLogMessage(
                    "Licensing install issue",  //message text describing where exception comes from
                    e));
                //never mind, better to work with a possibly incomplete installation than nothing at all
            }
            // With no build tag, a failed cached lookup is swallowed and the runtime is opened
            // directly below. With any tag other than "Developer", a failure in the cached lookup
            // propagates out of Initialize.
            if (ApiConfiguration.BuildTag == null)
            {
                try
                {
                    _slm = SLMRuntimeFactory.CachedForProtectedAssembly(Assembly.GetExecutingAssembly());
                }
                catch { }
            }
            else if (ApiConfiguration.BuildTag != "Developer")
                _slm = SLMRuntimeFactory.CachedForProtectedAssembly(Assembly.GetExecutingAssembly());

            // Reached with a "Developer" tag, or when the cached lookup threw under a null tag.
            if(_slm == null)   //not cached but has to open (on developer build)
                _slm = new SLMRuntime("6e3db");

            // Created here and not at declaration, so Shutdown, ReleaseLicense and AcquireLicense
            // with AllowRelease depend on Initialize having run first.
            _allowReleaseLicenses = new Dictionary<string, IFeatureLock>();

            // Clears any value from the install step so the network log message below only reports
            // an acquire failure.
            ex = null;
            try
            {
                // If this throws, _anyValidLicense keeps its previous value, which is false on
                // first start, and IsValidLicenseAvailable then returns false for every feature.
                _anyValidLicense = AcquireExecute();
            }
            catch (Exception e)
            {
                ex = e;
                _lastError = e.Message;
                // When a message starts with a 36-character GUID, the GUID is removed before the
                // text is stored. For example, "<guid> No license" becomes "No license".
                Guid dummy;
                if (_lastError.Length >= 36 && Guid.TryParse(_lastError.Substring(0, 36), out dummy))
                    _lastError = _lastError.Substring(36).Trim();
            }

            // Set even when acquisition failed, so Initialized means "Initialize ran", not "a
            // license is available".
            _initialized = true;

            // The edition setup and the network warning only apply when a distributor base URI is
            // configured in the application settings.
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["Slps.Distributor.Service.BaseUri"]))
            {
                if (_anyValidLicense)
                {
                    // Each edition setup is tried on its own, so a failure in one still lets the
                    // other run.
                    try { InitSchoolEdition(); }
                    catch { }

                    try { InitPartnerEdition(); }
                    catch { }
                }
                else
                    Logger.AddMessage(new ExceptionLogMessage(Strings.NetworkLicenseNotAvailable, ex));
            }
        }

        /// <summary>Shutdown licensing. You must not call any other license method after calling this method.</summary>
        public static void Shutdown()
        {
            // Safe to call before Initialize or twice in a row.
            if (_slm == null) return;   //is not initialized or not available

            try
            {
                // Releases the locks held under AllowRelease before the session closes. Errors in
                // this step are swallowed so that teardown still completes.
                foreach (var fl in _allowReleaseLicenses.Values)
                    fl.Release();

                _allowReleaseLicenses.Clear();

                // Releases every lock still held in the session, including any the dictionary does
                // not track.
                if (_slm.Session != null)
                {
                    _slm.Session.UnlockAllFeatures();
                    _slm.CloseSession();
                }
            }
            catch { }

            // Cleared even if teardown threw, so Initialize can reopen a fresh runtime.
            _slm = null;
            _initialized = false;
        }

        /// <summary>
        /// Returns license information for the specified (PowerPac) feature. 
        /// The method doesn't acquire any license but merely gives information via the LicenseInformation struct. 
        /// The LicenseInformation struct has a field State that represents the State of the underlying license license - 
        /// Valid, NotFound, Expired etc. Pick up any installed license that contains the feature. 
        /// If there are several licenses for the feature pick the one that is valid (if any). 
        /// If no license can be found with the specified feature return "NotFound" in the State. 
        /// The license itself resides in the SLM environment.
        /// </summary>
        [Obsolete]
        public static LicenseInformation GetLicenseInformation(string feature, string version)
        {
            // Only the exact string "5.x" is accepted. Any other version throws instead of
            // returning a result.
            if (version != CurrentVersion) throw new InvalidOperationException("Wrong product version");
            LicenseInformation li;
            GetLicenseInformation(feature, out li);
            return li;
        }
        /// <summary>
        /// Returns license information for the specified (PowerPac) feature. 
        /// The method doesn't acquire any license but merely gives information via the LicenseInformation struct. 
        /// The LicenseInformation struct has a field State that represents the State of the underlying license license - 
        /// Valid, NotFound, Expired etc. Pick up any installed license that contains the feature. 
        /// If there are several licenses for the feature pick the one that is valid (if any). 
        /// If no license can be found with the specified feature return "NotFound" in the State. 
        /// The license itself resides in the SLM environment.
        /// </summary>
        public static bool GetLicenseInformation(string feature, out LicenseInformation licenseInformation)
        {
            // Uses the cached list. Install, uninstall, acquire and release clear that cache, so a
            // state change made outside this class only shows up after one of those calls.
            var matches = GetLicenseInformationList()
                .Where(li => li.Features.Contains(feature))
                .ToList();

            if (matches.Count == 0)
            {
                // An unknown feature falls back to its mapped name through recursion. A mapping
                // that forms a cycle would recurse without end.
                if (_mappedFeatures.ContainsKey(feature))
                    return GetLicenseInformation(_mappedFeatures[feature], out licenseInformation);

                _lastError = Strings.LicenseFeatureNotFound;
                licenseInformation = new LicenseInformation();
                return false;
            }
            else if (matches.Count > 1)
                matches.Sort(CompareLicenses);

            licenseInformation = matches[0];
            // Only the public lookup resets _lastError. A failed lookup leaves the "not found"
            // text there for GetLastError.
            _lastError = "OK";
            return true;
        }

        /// <summary>Returns "Valid" if the specified feature or equivalent is found in a license and the license is valid.</summary>
        public static string GetLicenseState(string feature)
        {
            LicenseInformation li;

            // An empty string means no license has the feature. This is different from a state
            // name such as "Expired".
            if (!GetLicenseInformation(feature, out li))
                return string.Empty;

            return li.State;
        }
        /// <summary>Checks if a valid license is available with the specified feature. Returns true if this is the case. false otherwise.</summary>
        public static bool IsValidLicenseAvailable(string feature)
        {
            // Returns false whenever startup acquisition failed, even if a valid license for the
            // feature is installed.
            return _anyValidLicense && GetLicenseState(feature)=="Valid";
        }

        /// <summary>Returns an array of licenses installed. May contain zero elements for none installed.</summary>
        public static ReadOnlyCollection<LicenseInformation> GetInstalledLicenses()
        {
            List<LicenseInformation> licensesList = GetLicenseInformationList().ToList();
            // Sorts a copy, so the cached list keeps its original order.
            licensesList.Sort(CompareLicenses);
            return new ReadOnlyCollection<LicenseInformation>(licensesList);
        }

        /// <summary>See <see cref="InstallLicense(byte[], out LicenseInformation, bool)"/></summary>
        public static bool InstallLicense(byte[] licenseKey, out LicenseInformation licenseInformation)
        {
            return InstallLicense(licenseKey, out licenseInformation, false);
        }

        /// <summary>Installs the specified license key.</summary>
        /// <param name="licenseKey">The byte array containing the license key. </param>
        /// <param name="licenseInformation">Structure containing information about the installed license. </param>
        /// <param name="checkOverwrite">Specifies whether a target-specific license key is allowed to overwrite a target-nonspecific license key. </param>
        /// <returns>True if the license key was successfully installed.</returns>
        /// <remarks>
        /// The function returns false if the installation of the license key failed or if the <b>checkOverwrite</b>
        /// parameter was true and the license key had a target-specific license level which already existed as a non 
        /// target-specific.
        /// </remarks>
        public static bool InstallLicense(byte[] licenseKey, out LicenseInformation licenseInformation, bool checkOverwrite)
        {
            CheckInit();

            // Cleared before the attempt, so the next query re-reads the licenses even if the
            // install fails.
            _cachedLicenseInformation = null;
            try
            {
                ILicense license = _slm.Licenses.OpenLicense(licenseKey);
                // A target-specific key is refused only when checkOverwrite is true and a valid
                // target-nonspecific license already exists for the same product and version.
                if (checkOverwrite && license.LicenseLevel == LicenseLevel.TargetSpecific)
                {
                    if (_slm.Licenses.GetLicenses(license.ProductName, license.ProductVersion).Any(l => 
                        l.LicenseLevel == LicenseLevel.TargetNonSpecific && 
                        l.State == LicenseState.Valid))
                    {
                        _lastError = "Not allowed to overwrite non-commercial license";
                        licenseInformation = default(LicenseInformation);
                        return false;
                    }
                }
                _slm.Licenses.InstallLicense(license);
                GetLicenseInformation(license, out licenseInformation);
                _lastError = "OK";
                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                // An exception with an empty message still leaves a readable error.
                if (string.IsNullOrEmpty(_lastError)) _lastError = Strings.LicenseFailedToRead;
                licenseInformation = default(LicenseInformation);
                return false;
            }
        }
        /// <summary>Uninstalls the license with the specified activation key. </summary>
        /// <param name="activationKey">Specifies the license to be uninstalled. </param>
        /// <returns>True if the license was successfully uninstalled. False if it was not.</returns>
        /// <remarks>
        /// The function may fail if the specified activation key can't be found or if the license
        /// can't be uninstalled because applications are using it.
        /// </remarks>
        public static bool UninstallLicense(string activationKey)
        {
            CheckInit();

            _cachedLicenseInformation = null;
            try
            {
                // A missing key is turned into an exception so that it takes the same error path
                // as a failed uninstall.
                ILicense license = _slm.Licenses.GetLicense(activationKey);
                if (license == null)
                    throw new Exception("License not found");
                license.Uninstall();
                _lastError = "OK";
                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                if (string.IsNullOrEmpty(_lastError)) _lastError = Strings.LicenseFailedToRead;
                return false;
            }
        }
        /// <summary>
        /// Locks and unlocks PowerPac features (floating licenses allowed).
        /// </summary>
        /// <param name="feature">
        /// Specifies the feature, eg. LicenseValidator.RobotStudio_PowerPac.
        /// </param>
        /// <param name="version">
        /// Specifies the version. Should be the same as LicenseValidator.CurrentVersion.
        /// </param>
        /// <param name="keep">If true the feature is kept acquired until release or until Shutdown is called.</param>
        /// <remarks>Deprecated since 5.14. Use AcquireLicense(string feature, LicenseHoldType hold) instead.</remarks>
        [Obsolete("Starting with RobotStudio 5.14 the license key is version independent. Use AcquireLicense(string feature, LicenseHoldType hold) instead.")]
        public static bool AcquireLicense(string feature, string version, bool keep)
        {
            if (version != CurrentVersion) throw new InvalidOperationException("Wrong license version");

            // keep=true keeps the lock until it is released, and keep=false releases it right away
            // after a successful check.
            return AcquireLicense(feature, keep ? LicenseHoldType.AllowRelease : LicenseHoldType.Discard);
        }

        /// <summary>Acquires a license with the specified feature. </summary>
        /// <param name="feature">
        /// Specifies the feature, eg. LicenseValidator.RobotStudio_PowerPac.
        /// </param>
        /// <param name="hold">The license hold type.</param>
        /// <returns>True if the license was successfully acquired. False if it was not.</returns>
        /// <remarks>
        /// The acquired license can be found with the <see cref="GetLicenseInformation"/> method. 
        /// </remarks>
        public static bool AcquireLicense(string feature, LicenseHoldType hold)
        {
            return AcquireLicense(feature, hold, true, true);
        }

        public static IDisposable AcquireLicenseToken(string feature)
        {
            // A null or empty feature skips acquisition and still returns a token. On failure the
            // last error text is thrown.
            if (!string.IsNullOrEmpty(feature) && !AcquireLicense(feature, LicenseHoldType.AllowRelease))
                throw new RobotStudioLicenseException(GetLastError());

            return new LicenseToken(feature);
        }

        /// <summary>Acquires a license with the specified feature. </summary>
        /// <param name="feature">
        /// Specifies the feature, eg. LicenseValidator.RobotStudio_PowerPac.
        /// </param>
        /// <param name="hold">The license hold type.</param>
        /// <param name="allowLocal">Specifies if it is allowed to acquire a local license.</param>
        /// <param name="allowFloating">Specifies if it is allowed to acquire a floating license.</param>
        /// <returns>True if the license was successfully acquired. False if it was not.</returns>
        /// <remarks>
        /// The acquired license can be found with the <see cref="GetLicenseInformation"/> method. 
        /// </remarks>
        public static bool AcquireLicense(string feature, LicenseHoldType hold, bool allowLocal, bool allowFloating)
        {
            // Before Initialize, or after Shutdown, this returns false without setting _lastError.
            if (_slm == null) return false;

            _cachedLicenseInformation = null;
            try
            {
                //check current acquired licenses
                if (_floatingLicenses.Any(l => l.Features.Contains(feature)))
                {
                    return true;
                }

                // Once no floating license covers the feature, a call that disallows local
                // licenses always fails with this message.
                if (!allowLocal) throw new Exception("Floating licenses not supported");

                // The session is opened lazily on the first local acquire and closed in Shutdown.
                if (_slm.Session == null)
                    _slm.OpenSession("RobotStudio", CurrentVersion);

                IFeatureLock flock;
                try
                {
                    // Locks one unit of the feature. If the direct name fails, the mapped name is
                    // tried, and if there is no mapping the original error is rethrown.
                    flock = _slm.Session.LockFeature(feature, 1, true);
                }
                catch//maybe mapped
                {
                    if (_mappedFeatures.ContainsKey(feature))
                        flock = _slm.Session.LockFeature(_mappedFeatures[feature], 1, true);
                    else throw;
                }

                // Discard only checks that a lock can be taken. AllowRelease keeps only the first
                // lock per feature, so a second acquire of the same feature is not tracked here
                // for release.
                if (hold == LicenseHoldType.Discard)
                    flock.Release();
                else if (hold == LicenseHoldType.AllowRelease && !_allowReleaseLicenses.ContainsKey(feature))
                    _allowReleaseLicenses.Add(feature, flock);

                _lastError = "OK";

                return true;
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                // Cuts off everything from the network-usage hint onward, so only the leading
                // error sentence is kept.
                int pos = _lastError.IndexOf(" If you're using Network");
                if (pos != -1) _lastError = _lastError.Substring(0, pos);
                return false;
            }
        }

        /// <summary>Releases the license for the specified feature.</summary>
        /// <param name="feature">The feature to release, eg. LicenseValidator.RobotStudio_PowerPac.</param>
        /// <param name="version">The version to release. Must be the same as LicenseValidator.CurrentVersion.</param>
        [Obsolete]
        public static void ReleaseLicense(string feature, string version)
        {
            ReleaseLicense(feature);
        }

        /// <summary>Releases the license for the specified feature.</summary>
        /// <param name="feature">The feature to release, eg. LicenseValidator.RobotStudio_PowerPac.</param>
        public static void ReleaseLicense(string feature)
        {
            if (_slm == null) return;

            _cachedLicenseInformation = null;
            IFeatureLock flock1;
            // Only features acquired with AllowRelease can be released. Any other feature is
            // ignored without an error.
            if (_allowReleaseLicenses.TryGetValue(feature, out flock1))
            {
                flock1.Release();
                // The entry is dropped only when the lock count reaches zero. Otherwise the lock
                // stays tracked for a later release.
                if (flock1.Count == 0)
                    _allowReleaseLicenses.Remove(feature);
            }
        }

        /// <summary>Returns the last error that occured.</summary>
        /// <returns>The last error.</returns>
        public static string GetLastError()
        {
            return _lastError;
        }

        private static void CheckInit() { if (_slm == null) throw new InvalidOperationException("LicenseValidator not initialized"); }

        private static IEnumerable<LicenseInformation> GetLicenseInformationList()
        {
            // Built once and reused until some call sets the cache to null. Before Initialize it
            // stays empty, and that empty list is cached too.
            if (_cachedLicenseInformation == null)
            {
                _cachedLicenseInformation = new List<LicenseInformation>();
                if (_slm != null)
                {
                    foreach (ILicense license in _slm.Licenses.GetLicenses("RobotStudio", CurrentVersion))
                    {
                        LicenseInformation li;
                        GetLicenseInformation(license, out li);
                        _cachedLicenseInformation.Add(li);
                    }

                    // Floating licenses are appended after the local ones, so both show up in
                    // lookups.
                    _cachedLicenseInformation.AddRange(_floatingLicenses);
                }
            }
            return _cachedLicenseInformation;
        }

        private static void GetLicenseInformation(ILicense license, out LicenseInformation li)
        {
            li = new LicenseInformation();

            List<string> featureList = new List<string>();
            int maxFeatureCount = 0;
            foreach (IFeature f in license.Features)
            {
                // A feature named "Trial" marks the license as a trial and is not listed among its
                // features.
                if (f.Name == "Trial")
                {
                    li.IsTrial = true;
                }
                else
                    featureList.Add(f.Name);

                // In-use counts are read only while a session is open. Available = total - busiest
                // feature; for example, a concurrency limit of 5 with 2 locks held gives 3.
                int fc = _slm.Session == null ? 0 : (int)_slm.Session.GetFeatureLockCount(f.Name);
                if (fc > maxFeatureCount)
                    maxFeatureCount = fc;
            }
            
            li.Features = featureList.ToArray();
            li.Version = license.ProductVersion;
            li.ExpirationDate = license.ActualExpirationDate;
            // Any expiry in year 9000 or later counts as permanent.
            li.IsPermanent = li.ExpirationDate.Year >= 9000;
            li.StartDate = license.IssueDate;
            li.TotalLicenses = (int)license.Limitations.ConcurrentUsageLimit;
            li.AvailableLicenses = li.TotalLicenses - maxFeatureCount;
            li.Type = LicenseType.Standalone;
            li.MaxCheckoutTime = TimeSpan.Zero;
            li.VendorInfo = "";

            LicenseState lstate = license.State;
            li.State = lstate.ToString();
            if (lstate == LicenseState.Mismatch)
                li.State = Strings.LicenseIDMismatch;

            // Any non-empty FeatureLevel setting forces every license to show as "Disabled". Later
            // state checks then never see "Valid".
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["FeatureLevel"]))
                li.State = "Disabled";

            li.ActivationKey = license.ActivationKey;
        }

        private static int CompareLicenses(LicenseInformation lhs, LicenseInformation rhs)
        {
            // Both branches order by trial status, type and expiry in the same way. State only
            // matters when it differs and one side is "Valid". Two different non-valid states are
            // then ranked as if they were equal.
            if (lhs.State == rhs.State)
            {
                if (lhs.IsTrial == rhs.IsTrial)
                {
                    if (lhs.Type == rhs.Type)
                    {
                        if (lhs.IsPermanent && rhs.IsPermanent) return 0;
                        else if (lhs.IsPermanent) return -1;
                        else if (rhs.IsPermanent) return 1;
                        // The arguments are reversed so that the later expiry sorts first.
                        return DateTime.Compare(rhs.ExpirationDate, lhs.ExpirationDate);
                    }
                    else if (lhs.Type == LicenseType.Standalone) return -1;
                    else return 1;
                }
                else if (!lhs.IsTrial) return -1;
                else return 1;
            }
            else if (lhs.State == "Valid") return -1;
            else if (rhs.State == "Valid") return 1;
            else if (lhs.IsTrial == rhs.IsTrial)
            {
                if (lhs.Type == rhs.Type)
                {
                    if (lhs.IsPermanent && rhs.IsPermanent) return 0;
                    else if (lhs.IsPermanent) return -1;
                    else if (rhs.IsPermanent) return 1;
                    return DateTime.Compare(rhs.ExpirationDate, lhs.ExpirationDate);
                }
                else if (lhs.Type == LicenseType.Standalone) return -1;
                else return 1;
            }
            else if (!lhs.IsTrial) return -1;
            else return 1;
        }

        #region school edition / cluster license

        /// <summary>
        /// NoInlining keeps each of these methods as its own method body for the runtime's
        /// ExecuteMethod dispatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitSchoolEdition()
        {
            object[] parameters = new object[] {};
            SLMRuntime.ExecuteMethod(null, "125EB68834BD4E4ABC3C135C9950C3CD", string.Empty, parameters, null,
                null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitPartnerEdition()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null, "F502D7B48CB14BAE99E8F86F7AFBF055", string.Empty, parameters, null,
                null);
        }

        public static void AcquireFeatures(IEnumerable<string> features)
        {
            Type t = typeof (LicenseValidator);
            foreach (var feature in features)
            {
                // Each feature name is resolved to a private static method "Acquire<feature>".
                // Names with no such method are skipped, and failures are swallowed.
                var mi = t.GetMethod("Acquire" + feature, BindingFlags.NonPublic | BindingFlags.Static);
                if (mi != null)
                {
                    try
                    {
                        mi.Invoke(null, new object[] {});
                    }
                    catch
                    {}
                }
            }
        }
                                                       

        #endregion


        internal static void UpdateFloatingLicenses()
        {
            // Does nothing until the distributor exists, and the distributor only exists after
            // Initialize.
            if (_floatingLicenses == null || Distributor == null) return;

            var exp = Distributor.GetCurrentExpirationDate();

            for (int i = 0; i < _floatingLicenses.Count; i++)
            {
                var li = _floatingLicenses[i];
                // A missing expiry date from the distributor means permanent, stored as
                // DateTime.MaxValue.
                li.IsPermanent = !exp.HasValue;
                li.ExpirationDate = exp ?? DateTime.MaxValue;
                // LicenseInformation is written back by index, because the loop variable holds a
                // copy.
                _floatingLicenses[i] = li;
            }

            _cachedLicenseInformation = null;
        }
        /// <summary>
        /// Returns the legacy distributor client
        /// </summary>
        public static Distributor Distributor
        {
            get
            {
                // Created lazily, and only after Initialize. Before that this returns null.
                if (_distributor == null && Initialized)
                    _distributor = new Distributor();

                return _distributor;
            }
        }

        private static List<LicenseInformation> _floatingLicenses = new List<LicenseInformation>();

        internal static bool _anyValidLicense = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CheckCadLicense(string format)
        {
            object[] parameters = new object[] { format };
            SLMRuntime.ExecuteMethod(null,
                "335AFD5CEE1C4EBD80245C750794551D",
                string.Empty,
                parameters,
                null, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AcquireExecute()
        {
            object[] parameters = new object[] { };
            var result = SLMRuntime.ExecuteMethod(null,
                "49C53BF6EB88402B958245B263359F1C",
                string.Empty,
                parameters,
                null, null);

            // Throws if the runtime call returns null or a non-bool value. Initialize catches
            // that.
            return (bool)result;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquirePremium()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "A468DD1593E4406990A8AAD822D36596",
                string.Empty,
                parameters,
                null, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquireSchoolEdition()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "8FE47ABCBDB240BAA54DBE5F96C8075A",
                string.Empty,
                parameters,
                null, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquirePartnerEdition()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "0669427D40814DC38CB2597A90454091",
                string.Empty,
                parameters,
                null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquireKMT_PowerPac()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "213B631D892C4DD180FF8024C37B2AE4",
                string.Empty,
                parameters,
                null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquireDRS_PowerPac()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "2613E9F6519C472EAA7449CEDF7037AC",
                string.Empty,
                parameters,
                null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquireEPS_Emulator()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "9E3D42D24576465696532653BA496658",
                string.Empty,
                parameters,
                null, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AcquireWolf_Additive()
        {
            object[] parameters = new object[] { };
            SLMRuntime.ExecuteMethod(null,
                "EB772E166930478880D1DD689F1730E9",
                string.Empty,
                parameters,
                null, null);
        }

        private static ISLMRuntime _slm = null;
        private static Dictionary<string, IFeatureLock> _allowReleaseLicenses;

        internal static List<LicenseInformation> _cachedLicenseInformation = null;
        private static Dictionary<string, string> _mappedFeatures = new Dictionary<string, string>();
        private static Distributor _distributor;
        
    }											
}
