/*
 * Keeps every persisted store of the platform (application and user settings, user groups, users,
 * k-factors, curves, plate adapters, plate templates, their links, instruments and, for the DDE
 * application type, audit trail files) behind one lazily created singleton. Files live in a folder
 * chosen by the configured application type under the common application data folder. The
 * constructor initializes each store, then loads it or creates defaults depending on mode; in DDE
 * mode every store must carry the same integrity Guid as the application settings, or construction
 * throws. Public members mostly delegate to one store, but several also keep stores consistent
 * with each other, such as template–adapter links, group membership and per-user default
 * instruments. Session and instrument locks are kept only in memory.
 */
using System;
using System.Configuration;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.FileStorage.Resources;


namespace Brimerel.MIP.Platform.FileStorage
{
  /// <summary>
  /// Has only a private constructor, so the one instance is reached through Instance; field
  /// initializers run before the constructor body, so all store objects exist before any Initialize
  /// call below.
  /// </summary>
  public sealed class Repository
  {

    #region Singleton pattern

	/// <summary>
	/// Runs once, from the Lazy factory on the first read of Instance, and fixes the order in which
	/// stores are initialized, loaded and verified.
	/// </summary>
	private Repository()
	{
      // A fresh Guid that stamps any defaults created during this construction; in DDE mode it is
      // replaced by the stored application settings value before verification.
      Integrity = Guid.NewGuid();

      // These persist classes are added to the serializer type list before any store receives the
      // list in Initialize.
      _knownTypes.Add(typeof(UserSettingPersistClass));
      _knownTypes.Add(typeof(RecentSessionPersistClass));
      _knownTypes.Add(typeof(PlateTemplateAdapterLinkPersistClass));

      // The "version" section must exist and its "id" entry must parse as a Guid; otherwise
      // construction fails with an exception.
      NameValueCollection section = ConfigurationManager.GetSection("version") as NameValueCollection;
      _applicationId = new Guid(section["id"]);
      _applicationVersion = section["type"];
      // Each application type gets its own folder under the common application data folder. For
      // example, type "DDE" maps to ...\Brimerel\MIP\Platform\Storage\DDE.
      StoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                 string.Format(@"Brimerel\MIP\Platform\Storage\{0}", _applicationVersion));
      // Creates the folder on first run and does nothing when it already exists.
      Directory.CreateDirectory(StoragePath);
      // Only the exact, case-sensitive type "DDE" selects DDE mode; any other value is treated as
      // Qualifier here and later overridden from stored settings.
      if (_applicationVersion == "DDE")
      {
        _isDDE = true;
        ApplicationVersion = ApplicationVersion.Dde;
      }
      else ApplicationVersion = ApplicationVersion.Qualifier;
      // These four stores are only initialized here; whether they are loaded or defaulted is
      // decided per mode below, and CheckNotInstalled relies on them being initialized already.
      _appSettingsStorage.Initialize(Path.Combine(StoragePath, APPLICATION_SETTINGS_FILE), _knownTypes, _isDDE, DataContentRevision, DataSchemaRevision);
      _userSettingStorage.Initialize(Path.Combine(StoragePath, USER_SETTINGS_FILE), _knownTypes, _isDDE, DataContentRevision, DataSchemaRevision);
      _userGroupStorage.Initialize(Path.Combine(StoragePath, USER_GROUPS_FILE), _knownTypes, _isDDE, DataContentRevision, DataSchemaRevision);
      _userStorage.Initialize(Path.Combine(StoragePath, USERS_FILE), _knownTypes, _isDDE, DataContentRevision, DataSchemaRevision); 
      // The audit trail store is created only in this branch, so _auditTrailStorage stays null
      // outside DDE mode.
      if (_isDDE)
      {
        // first: audit trail files must created, so other storage, even if loaded successfully, can be verified
        _auditTrailStorage = new AuditTrailStorage();
        // Audit trail files are set up before the other stores are loaded, so the integrity check
        // further down can compare against them.
        _auditTrailStorage.Initialize(StoragePath, _knownTypes, DataContentRevision, DataSchemaRevision);
        CheckNotInstalled();
      }
      else
      {
        // Outside DDE mode, missing or unreadable files are replaced by defaults instead of
        // failing.
        _appSettingsStorage.LoadOrSetDefaultValues();
        // Groups are loaded or created before users because default users are given the default
        // groups.
        if (!_userGroupStorage.Load())
        {
          _userGroupStorage.CreateBuiltInUserGroups(Integrity);
        }
        if (!_userStorage.Load())
        {
          _userStorage.SetDefault(_userGroupStorage.GetDefaultUserGroups(), Integrity);
        }

        _userSettingStorage.LoadOrSetDefaultValues();
      }
      // Read after both branches have loaded or defaulted the settings, so the cached copy
      // reflects storage.
      StoredApplicationSettings = _appSettingsStorage.GetApplicationSettings();
      if (!_isDDE)
      {
        // Outside DDE mode, the stored setting decides the application version, replacing the
        // value set from configuration.
        ApplicationVersion = (ApplicationVersion)StoredApplicationSettings.ApplicationVersion;
      }
      // Integrity here is still the Guid from the start of the constructor in both modes; it is
      // reassigned only in the verification block.
      _kfactorStorage.Initialize(Path.Combine(StoragePath, KFACTORS_FILE), _knownTypes, DataContentRevision, DataSchemaRevision, _isDDE, Integrity, Platform_FileStorage.KFactors);
      _curveStorage.Initialize(Path.Combine(StoragePath, CURVE_FILE), _knownTypes, DataContentRevision, DataSchemaRevision, _isDDE, Integrity);
      _plateAdapterStorage.Initialize(Path.Combine(StoragePath, PLATE_ADAPTERS_FILE), _knownTypes, DataContentRevision, DataSchemaRevision, _isDDE, Integrity, Platform_FileStorage.PlateAdapters);
      _plateTemplateStorage.Initialize(Path.Combine(StoragePath, PLATE_TEMPLATES_FILE), _knownTypes, DataContentRevision, DataSchemaRevision, _isDDE, Integrity, Platform_FileStorage.PlateTemplates);
      _plateTemplateAdapterLinkStorage.Initialize(Path.Combine(StoragePath, PLATE_TEMPLATE_ADAPTER_FILE), _knownTypes, DataContentRevision, DataSchemaRevision, _isDDE, Integrity, Platform_FileStorage.PlateTempalatesAdapters);
      // Runs after templates and adapters are initialized, because linking needs the dictionaries
      // of both stores.
      _plateTemplateAdapterLinkStorage.LinkTemplatesAdapters(_plateTemplateStorage.GetDictionary(), _plateAdapterStorage.GetDictionary());
      StoredInstruments = new InstrumentStorage();
      StoredInstruments.Initialize(Path.Combine(StoragePath, INSTRUMENT_FILE), _knownTypes, DataContentRevision, DataSchemaRevision, _isDDE, Integrity, Platform_FileStorage.Instruments);
      
      //verify integrity
      if (_isDDE)
      {
        // The application settings Guid becomes the reference; each store below must match it, and
        // the first mismatch aborts construction with an exception.
        Integrity = _appSettingsStorage.Integrity;
        if (_userGroupStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_userStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_kfactorStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_curveStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_userSettingStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_plateAdapterStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_plateTemplateStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (_plateTemplateAdapterLinkStorage.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        if (StoredInstruments.Integrity != Integrity)
        {
          throw new Exception("Integrity is broken");
        }
        // Every audit trail file must carry the same Guid as the other stores.
        foreach (Guid id in _auditTrailStorage.GetIntegrity())
        {
          if (id != Integrity)
          {
            throw new Exception("Integrity is broken");
          }
        }

      }
    }

    /// <summary>
    /// Fixed template id used by GetUserDefaultPlateTemplate when a user has no usable default;
    /// each read builds an equal Guid.
    /// </summary>
    public Guid FallbackPlateTemplateID
    {
      get
      {
        return new Guid(@"3ACBA95D-98CF-4BBD-BD07-911533130D00");
      }
    }

    /// <summary>
    /// Releases each store; the audit trail store is checked for null because only DDE mode creates
    /// it.
    /// </summary>
    public void Dispose()
    {
      StoredInstruments.Dispose();
      _kfactorStorage.Dispose();
      _appSettingsStorage.Dispose();
      _userGroupStorage.Dispose();
      _userSettingStorage.Dispose();
      _userStorage.Dispose();
      _plateAdapterStorage.Dispose();
      _plateTemplateAdapterLinkStorage.Dispose();
      _plateTemplateStorage.Dispose();
      if (_auditTrailStorage != null)
        _auditTrailStorage.Dispose();
    }

    #endregion

    /// <summary>
    /// The first read runs the constructor; later reads return the same object.
    /// </summary>
    public static Repository Instance
    {
      get
      {
        return lazy.Value;
      }
    }



    #region public methods and properties

    public IEnumerable<PlateAdapter> PlateAdapters
    {
      get { return _plateAdapterStorage.GetAllPlateAdapters(true); }
    }
    public IEnumerable<PlateTemplate> PlateTemplates
    {
      get { return _plateTemplateStorage.GetAllPlateTemplates(true); }
    }

    /// <summary>
    /// Copies the items into a new list, so the caller gets a snapshot taken at the time of the
    /// call.
    /// </summary>
    public IEnumerable<KFactor> KFactors
    {
      get { return new List<KFactor>(_kfactorStorage.GetAllItems(true)); }
    }

    /// <summary>
    /// Fixed revision handed to every store's Initialize in the constructor.
    /// </summary>
    public int DataContentRevision
    {
      get { return SUPPORTED_DATA_CONTENT_REVISION; }
    }

    public int DataSchemaRevision
    {
      get { return SUPPORTED_DATA_SCHEMA_REVISION; }
    }

    /// <summary>
    /// DDE when the configured type is "DDE"; otherwise taken from the stored application settings.
    /// </summary>
    public ApplicationVersion ApplicationVersion
    {
      get;
      private set;
    }

    /// <summary>
    /// Cached copy, refreshed by the constructor and by SaveApplicationSettings.
    /// </summary>
    public ApplicationSettings StoredApplicationSettings
    {
      get;
      private set;
    }

    public Guid Integrity
    {
      get;
      private set;
    }

    /// <summary>
    /// Storage folder that contains imported system files.
    /// </summary>
    public string StoragePath
    {
      get;
      private set;
    }

    /// <summary>
    /// Reads from the cached settings, so it reflects the last SaveApplicationSettings or the
    /// startup load.
    /// </summary>
    public string InstrumentFamilyType
    {
      get
      {
        return StoredApplicationSettings.InstrumentFamilyType;
      }
    }

    public string UILanguage
    {
      get
      {
        return StoredApplicationSettings.UILanguage;
      }
    }

    /// <summary>
    /// Saves the application settings object.
    /// </summary>
    /// <param name="settings">The settings.</param>
    public void SaveApplicationSettings(ApplicationSettings settings)
    {
      // Re-reads after saving so the cache holds what storage keeps rather than the caller's
      // object.
      _appSettingsStorage.SetApplicationSettings(settings);
      StoredApplicationSettings = _appSettingsStorage.GetApplicationSettings();
    }

    #region Session and instrument lock

    /// <summary>
    /// Session locks compare paths with ordinary case-sensitive string equality, and the Contains
    /// check keeps each path listed at most once.
    /// </summary>
    public void LockSession(string path)
    {
      if (_lockedSessions.Contains(path))
        return;
      _lockedSessions.Add(path);
    }

    /// <summary>
    /// Because LockSession never adds duplicates, removing the first occurrence fully unlocks the
    /// path.
    /// </summary>
    public void UnlockSession(string path)
    {
      if (!_lockedSessions.Contains(path))
        return;
      _lockedSessions.Remove(path);
    }

    public bool IsSessionLocked(string path)
    {
      return _lockedSessions.Contains(path);
    }

    /// <summary>
    /// Instrument locks ignore case, so "SN01" and "sn01" count as the same instrument.
    /// </summary>
    public void LockInstrument(string instrumentSerialNumber)
    {
      if (_lockedInstruments.Any(s => s.Equals(instrumentSerialNumber, StringComparison.InvariantCultureIgnoreCase)))
        return;
      _lockedInstruments.Add(instrumentSerialNumber);
    }

    public bool IsLockedInstrument(string instrumentSerialNumber)
    {
      if (_lockedInstruments.Any(s => s.Equals(instrumentSerialNumber, StringComparison.InvariantCultureIgnoreCase)))
        return true;
      return false;
    }

    public void UnlockInstrument(string instrumentSerialNumber)
    {
      // Removes every entry matching without regard to case; unknown serial numbers are a no-op.
      _lockedInstruments.RemoveAll(s => s.Equals(instrumentSerialNumber, StringComparison.InvariantCultureIgnoreCase));
    }

    #endregion
    #region User group management

    public IEnumerable<Privilege> GetPrivileges()
    {
      return _userGroupStorage.GetPrivileges();
    }

    #endregion

    #region Plate Template & Plate Adapter

    public PlateTemplate GetPlateTemplate(Guid id)
    {
      return _plateTemplateStorage.GetPlateTemplate(id, true);
    }

    /// <summary>
    /// Links are cleaned up only after the template was actually removed; when removal fails, no
    /// links change and false is returned.
    /// </summary>
    public bool RemovePlateTemplate(Guid templateId)
    {
      if (_plateTemplateStorage.RemovePlateTemplate(templateId))
      {
        _plateTemplateAdapterLinkStorage.RemoveLinks(templateId, _plateTemplateStorage.GetDictionary(), _plateAdapterStorage.GetDictionary());
        return true;
      }
      return false;
    }

    public bool AddPlateTemplate(PlateTemplate plateTemplate)
    {
      return _plateTemplateStorage.AddPlateTemplate(plateTemplate);
    }

    public void UpdatePlateTemplate(PlateTemplate plateTemplate)
    {
      _plateTemplateStorage.UpdatePlateTemplate(plateTemplate);
    }

    public IEnumerable<PlateTemplate> GetPlateTemplates(IEnumerable<Guid> plateTemplateIds, bool cloneEntity = true, bool includePlateAdapters = true)
    {
      return _plateTemplateStorage.GetPlateTemplates(plateTemplateIds, cloneEntity, includePlateAdapters);
    }

    public decimal GetTrayZHight(int number)
    {
      return _plateAdapterStorage.GetTrayZHight(number);
    }

    /// <summary>
    /// Both dictionaries are passed so the link store can resolve the adapter and template ids
    /// against current data.
    /// </summary>
    public void UpdateAdapterPlateTemplateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds)
    {
      _plateTemplateAdapterLinkStorage.UpdateLinks(adapterId, plateTemplateIds, _plateTemplateStorage.GetDictionary(), _plateAdapterStorage.GetDictionary());
    }

    public PlateAdapter GetPlateAdapter(Guid id, bool cloneEntity = true)
    {
      return _plateAdapterStorage.GetPlateAdapter(id, cloneEntity);
    }

    #endregion

    #region KFactors

    public void AddKFactor(KFactor kfactor)
    {
      _kfactorStorage.AddKFactor(kfactor);
    }

    public KFactor GetKFactor(Guid id)
    {
      return _kfactorStorage.GetKFactor(id);
    }

    public void RemoveKFactor(Guid id)
    {
      _kfactorStorage.Remove(id);
    }

    public bool UpdateKFactor(KFactor kfactor)
    {
      return _kfactorStorage.UpdateKFactor(kfactor);
    }

    #endregion

    #region Curve

    public IEnumerable<Curve> GetCurves(Func<Curve, bool> predicate, bool cloneEntity = true)
    {
      return _curveStorage.GetItems(predicate, cloneEntity);
    }

    /// <summary>
    /// Gets the curve.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <returns></returns>
    public Curve GetCurve(Guid id)
    {
      return _curveStorage.GetItem(id, true);
    }

    /// <summary>
    /// Removes the curve.
    /// </summary>
    /// <param name="id">The id.</param>
    public void RemoveCurve(Guid id)
    {
      _curveStorage.Remove(id);
    }

    /// <summary>
    /// Adds the curve.
    /// </summary>
    /// <param name="curve">The curve.</param>
    public void AddCurve(Curve curve)
    {
      _curveStorage.Add(curve);
    }

    #endregion

    #region UserGroup

    /// <summary>
    /// Gets all user groups.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<UserGroup> GetAllUserGroups()
    {
      // Each returned group has its Users list replaced by the users that reference the group, one
      // user-store query per group.
      IEnumerable<UserGroup> list = _userGroupStorage.GetAllItems(true);
      foreach (UserGroup userGroup in list)
      {
        IEnumerable<User> users = _userStorage.GetUsersHavingUserGroup(userGroup.Id);
        userGroup.Users = new List<User>(users);
      }
      return list;
    }

    /// <summary>
    /// Gets the user group.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <returns></returns>
    public UserGroup GetUserGroup(Guid id)
    {
      // Returns null for an unknown id; users are attached only when the group is found.
      UserGroup userGroup = _userGroupStorage.GetItem(id, true);
      if (userGroup != null)
      {
        IEnumerable<User> users = _userStorage.GetUsersHavingUserGroup(userGroup.Id);
        userGroup.Users = new List<User>(users);
      }
      return userGroup;
    }

    /// <summary>
    /// Deletes the user group.
    /// </summary>
    /// <param name="id">The id.</param>
    /// <returns></returns>
    public bool DeleteUserGroup(Guid id)
    {
      // A group still referenced by any user cannot be deleted; false is returned and storage is
      // left unchanged.
      if (_userStorage.IsUserGroupInUse(id)) 
        return false;
      return _userGroupStorage.DeleteUserGroup(id);
    }

    /// <summary>
    /// Adds the user group.
    /// </summary>
    /// <param name="userGroup">The user group.</param>
    /// <returns></returns>
    public bool AddUserGroup(UserGroup userGroup)
    {
      // The group store is changed first; the user store is told only when that add succeeds.
      if (_userGroupStorage.AddUserGroup(userGroup))
      {
        _userStorage.AddUserGroup(userGroup);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Updates the user group.
    /// </summary>
    /// <param name="userGroup">The user group.</param>
    /// <returns></returns>
    public bool UpdateUserGroup(UserGroup userGroup)
    {
      // Unknown groups return false with no change; for known groups user assignments are updated
      // first, and the group record itself is written only when the stored copy allows editing,
      // otherwise true is returned anyway.
      UserGroup storedUserGroup = GetUserGroup(userGroup.Id);
      if (storedUserGroup != null)
      {
         _userStorage.UpdateUserGroupToUsers(userGroup);

        if (!storedUserGroup.CanEdit)
        {
          return true;
        }
        
        return _userGroupStorage.UpdateUserGroup(userGroup);
      }
      return false;
    }

    #endregion UserGroup

    #region UserStorage

    public User GetUser(Guid id, bool clone = false)
    {
      return _userStorage.GetItem(id, clone);
    }

    public User GetUser(string sid, bool clone = false)
    {
      return _userStorage.GetUser(sid, clone);
    }

    public User GetUserByDomainName(string userDomainName, bool clone = false)
    {
      return _userStorage.GetUserByDomainName(userDomainName, clone);
    }

    /// <summary>
    /// Gets all users.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<User> GetUsers()
    {
      return _userStorage.GetAllItems(true);
    }   

    /// <summary>
    /// Updates the user.
    /// </summary>
    /// <param name="updated">The updated.</param>
    public bool UpdateUserSecurityKeys(User updated)
    {
      return _userStorage.UpdateUserSecurityKeys(updated);
    }

		/// <summary>
		/// Get the user matching the specified login info if there is a matching one. Based on the application version, login can (or cannot) be allowed even without matching user
		/// </summary>
		public User GetUserWithLoginInfo(UserLoginInfo uInfo)
    {

     // Passes the current application version so the user store can decide whether a login without
     // a matching user is allowed.
     return _userStorage.GetUserWithLoginInfo(uInfo, ApplicationVersion);
	}

    #endregion

    #region UserSettingStorage

    /// <summary>
    /// Methods in this region resolve the SID to a user and work by user Id; an unknown SID yields
    /// null, false or no change.
    /// </summary>
    public IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userSid)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        return _userSettingStorage.GetRecentSessions(u.Id);
      }
      return null;
    }

    public IEnumerable<string> GetCloudSearchStrings(string userSid)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        return _userSettingStorage.GetCloudSearchStrings(u.Id);
      }
      return null;
    }

    public void SetCloudSearchStrings(string userSid, IEnumerable<string> searchStrings)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        _userSettingStorage.SetCloudSearchStrings(u.Id, searchStrings);
      }
    }

    public bool GetIsPredefinedCloudSearchStringsSet(string userSid)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        return _userSettingStorage.GetIsPredefinedCloudSearchStringsSet(u.Id);
      }
      return false;
    }

    public void SetIsPredefinedCloudSearchStringsSet(string userSid, bool isSet)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        _userSettingStorage.SetIsPredefinedCloudSearchStringsSet(u.Id, isSet);
      }
    }

    public RecentSessionPersistClass ChangeIsPinned(string userSid, string sessionPath, bool isPinned)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        return _userSettingStorage.ChangeIsPinned(u.Id, sessionPath, isPinned);
      }
      return null;
    }

    public RecentSessionPersistClass UpdateOrAddRecentSession(Session session, string userSid)
    {
      RecentSessionPersistClass rsp = null;
      // A null session or one without a loaded path is not recorded, and null is returned.
      if (session == null)
      {
        return rsp;
      }
      if (string.IsNullOrWhiteSpace(session.GetLoadedPath()))
      {
        return rsp;
      }
      User u = GetUser(userSid);
      if (u != null)
      {
        rsp = _userSettingStorage.UpdateOrAddRecentSession(session, u.Id);
      }
      return rsp;
    }

    /// <summary>
    /// Falls back to the fixed template when the user is unknown, has no stored default, or the
    /// default does not support the given instrument type; a null type accepts any template.
    /// </summary>
    public PlateTemplate GetUserDefaultPlateTemplate(string userSid, InstrumentType instrumentType = null)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        Guid id = _userSettingStorage.GetDefaultPlateTemplateId(u.Id);
        PlateTemplate template = GetPlateTemplate(id);
        if (template != null)
        {
          // Example: stored default supports types A and B, requested type C, so the fallback
          // template is returned instead.
          if (instrumentType == null ||
            template.InstrumentTypes.Any(
              s => s.Id == instrumentType.Id))
          {
            return template;
          }
        }
        return GetPlateTemplate(FallbackPlateTemplateID);
      }
      return GetPlateTemplate(FallbackPlateTemplateID);
    }

    public bool SetUserDefaultPlateTemplate(string userSid, Guid plateTemplateId)
    {
      // Saves only when the template exists and the user is known; otherwise false and nothing is
      // stored.
      if (GetPlateTemplate(plateTemplateId) != null)
      {
        User u = GetUser(userSid);
        if (u != null)
        {
          _userSettingStorage.SetDefaultPlateTemplateId(u.Id, plateTemplateId);
          return true;
        }
      }
      return false;
    }

    public Instrument GetUserDefaultInstrument(string userSid)
    {
      Instrument result = null;
      User u = GetUser(userSid);
      if (u != null)
      {
        string serialNumber = _userSettingStorage.GetDefaultInstrumentSerialNumber(u.Id);
        // With no stored default, the default instrument of any family (empty product) is chosen
        // and saved for the user, so later calls find it directly.
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
          //sets a default instrument for any possible family
          Instrument standardDefault = StoredInstruments.GetDefaultInstrumentOfFamily("", true);

          if (standardDefault != null)
          {
            serialNumber = standardDefault.SerialNumber;
            _userSettingStorage.SetDefaultInstrumentSerialNumber(u.Id, serialNumber);
          }
        }
        result = StoredInstruments.GetInstrument(serialNumber, true);
      }
      return result;
    }

    /// <summary>
    /// Gets the user default instrument serial number.
    /// </summary>
    /// <param name="userSid">The user sid.</param>
    /// <returns></returns>
    public string GetUserDefaultInstrumentSerialNumber(string userSid)
    {
      // Empty string for an unknown user; for a known user, a missing default is filled in and
      // saved the same way as GetUserDefaultInstrument.
      string result = string.Empty;

      User user = GetUser(userSid);
      if (user != null)
      {
        result = _userSettingStorage.GetDefaultInstrumentSerialNumber(user.Id);
        if (string.IsNullOrWhiteSpace(result))
        {
          Instrument instrument = StoredInstruments.GetDefaultInstrumentOfFamily("", true);
          if (instrument != null)
          {
            result = instrument.SerialNumber;
            _userSettingStorage.SetDefaultInstrumentSerialNumber(user.Id, result);
          }
        }
      }

      return result;
    }

    public bool SetUserDefaultInstrument(string userSid, string serialNumber)
    {
      // The instrument must exist before any user default is pointed at it.
      if (StoredInstruments.InstrumentExists(serialNumber))
      {
        User u = GetUser(userSid);
        if (u != null)
        {
          _userSettingStorage.SetDefaultInstrumentSerialNumber(u.Id, serialNumber);
          return true;
        }
      }
      return false;
    }

    public UserSettings GetUserUISettings(string userSid)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        return _userSettingStorage.GetUserUISettings(u.Id);
      }
      return null;
    }

    public void UpdateUserUISettings(string userSid, UserSettings userSettings)
    {
      User u = GetUser(userSid);
      if (u != null)
      {
        _userSettingStorage.UpdateUserUISettings(u.Id, userSettings);
      }
    }

    #endregion UserSettingStorage

    #region InstrumentStorage

    /// <summary>
    /// Returns whether the instrument exists
    /// </summary>
    public bool InstrumentExists(string serialNumber)
    {
      return StoredInstruments.InstrumentExists(serialNumber);
    }

    /// <summary>
    /// retrieve the instrument
    /// </summary>
    public Instrument GetInstrument(string serialNumber, bool cloneEntity = true)
    {
      return StoredInstruments.GetInstrument(serialNumber, cloneEntity);
    }

    /// <summary>
    /// Gets all instruments.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Instrument> GetAllInstruments(bool cloneEntity = true)
    {
      return StoredInstruments.GetAllInstruments(cloneEntity);
    }

    /// <summary>
    /// Add instrument
    /// </summary>
    public bool AddInstrument(Instrument instrument)
    {
      // Asked before the instrument is stored: once a real one is stored, the answer is false.
      bool allSimulatorsBefore = StoredInstruments.AreAllSimulators();
      bool result = StoredInstruments.AddInstrument(instrument);
      if (result)
      {
        // Only a real instrument added while all stored ones were simulators moves the defaults.
        // Example: stored {SIM1}, adding real R1 makes R1 every user's default; adding SIM2 or a
        // later real R2 changes nothing.
        bool areAllSimulators = false;
        if (!instrument.IsSimulator)
        {
          areAllSimulators = allSimulatorsBefore;
        }
        if (areAllSimulators)
        {
          // change default for all users from simulator to first added non simulator instrument
          _userSettingStorage.SetAllDefaultInstrumentSerialNumbers(instrument.SerialNumber);
        }
      }
      return result;
    }

    /// <summary>
    /// Rename instrument
    /// </summary>
    public bool RenameInstrument(string serialNumber, string newName)
    {
      return StoredInstruments.RenameInstrument(serialNumber, newName);
    }

    /// <summary>
    /// Remove instrument
    /// </summary>
    public bool RemoveInstrument(string serialNumber)
    {
      // Fetched without cloning, and users still defaulting to it are switched before it is
      // removed.
      Instrument instrument = GetInstrument(serialNumber, false);
      if (instrument != null)
      {
        // update userstorage
        if (_userSettingStorage.HasDefaultInstrumentSerialNumber(serialNumber))
        {
          // Excludes the instrument being removed and uses no user default as input, so the
          // replacement is another stored instrument.
          Instrument closestMatch = StoredInstruments.FindClosestMatch(instrument, null, true);
          _userSettingStorage.ChangeDefaultInstrumentSerialNumber(serialNumber, closestMatch.SerialNumber);
        }
        return StoredInstruments.RemoveInstrument(serialNumber);
      }
      return false;
    }

    /// <summary>
    /// Update Instrument
    /// </summary>
    public bool UpdateInstrument(Instrument changedInstrument, bool updateAutoPrime)
    {
      // Current plate adapters are passed so the instrument store can check or adjust the
      // instrument against them.
      return StoredInstruments.UpdateInstrument(changedInstrument, updateAutoPrime, PlateAdapters);
    }

    /// <summary>
    /// Gets the default instrument of family based on InstrumentFamilyType app setting
    /// </summary>
    /// <returns></returns>
    public Instrument GetDefaultInstrumentOfFamily(string product = "",bool cloneEntity = true)
    {
      return StoredInstruments.GetDefaultInstrumentOfFamily(product,cloneEntity);
    }

    /// <summary>
    /// Finds the closest match.
    /// </summary>
    /// <param name="original">The original instrument.</param>
    /// <param name="user">The user.</param>
    /// <param name="ignoreOriginal">if set to <c>true</c> the method will not return the original</param>
    /// <returns></returns>
    public Instrument FindClosestMatch(Instrument original, User user, bool ignoreOriginal = false)
    {
      // The user must not be null; reading the default serial may also store a default for the
      // user as a side effect.
      string userDefaultInput = GetUserDefaultInstrumentSerialNumber(user.Sid);
      return StoredInstruments.FindClosestMatch(original, userDefaultInput, ignoreOriginal);
    }

    #endregion InstrumentStorage

    #region import export

    /// <summary>
    /// Export all system file: instruments, plates, plate adapters, k-factors
    /// </summary>
    /// <param name="path"></param>
    public void ExportSystemFiles(string path)
    {
      // Writes the export files with the same names used in storage; only read-only templates and
      // k-factors, and only links of exported templates, are included, while adapters, application
      // settings and instruments are written in full.
      Directory.CreateDirectory(path);

      List<PlateTemplate> plateTemplates = new List<PlateTemplate>();
      // Ids of exported templates, used below so only their adapter links are exported.
      HashSet<Guid> plateTemplatesIdFilter = new HashSet<Guid>();
      foreach (PlateTemplate plateTemplate in _plateTemplateStorage.GetAllItems(false))
      {
        if (plateTemplate.ReadOnly)
        {
          plateTemplates.Add(plateTemplate);
          plateTemplatesIdFilter.Add(plateTemplate.Id);
        }
      }

      _plateTemplateStorage.Export(Path.Combine(path, PLATE_TEMPLATES_FILE), plateTemplates);
      _plateAdapterStorage.Export(Path.Combine(path, PLATE_ADAPTERS_FILE));
      List<PlateTemplateAdapterLinkPersistClass> adapterTemplateLinks = new List<PlateTemplateAdapterLinkPersistClass>();
      foreach (PlateTemplateAdapterLinkPersistClass link in _plateTemplateAdapterLinkStorage.GetAllItems(false))
      {
        if (plateTemplatesIdFilter.Contains(link.PlateTemplateId))
        {
          adapterTemplateLinks.Add(link);
        }
      }
      _plateTemplateAdapterLinkStorage.Export(Path.Combine(path, PLATE_TEMPLATE_ADAPTER_FILE), adapterTemplateLinks);
      _appSettingsStorage.Export(Path.Combine(path, APPLICATION_SETTINGS_FILE));
      StoredInstruments.Export(Path.Combine(path, INSTRUMENT_FILE));
      // Users, groups, user settings, curves and audit trail data are not part of this export.
      List<KFactor> kFactors = _kfactorStorage.GetAllItems(true).Where(s => s.ReadOnly).ToList();
      _kfactorStorage.Export(Path.Combine(path, KFACTORS_FILE), kFactors);
    } 

    #endregion import export

    /// <summary>
    /// Get the latest record types audit trail records for a user within a specified timeframe.
    /// </summary>
    /// <param name="userId">user id or null. If null, get all users' records</param>
    /// <param name="recordTypes">record types or null. If null or empty, get all types of records</param>
    /// <param name="afterDate">records after specified date or null. If null, get all records</param>
    /// <param name="beforeDate">records before specified date or null. If null, get all records</param>
    /// <returns></returns>
    public AuditTrailRecordModel GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate)
    {
      // Null or empty type lists mean every record type.
      if (recordTypes == null || recordTypes.Count == 0)
      {
        recordTypes = Enum.GetValues<AuditTrailRecordType>();
      }
      // _auditTrailStorage is assigned only in the DDE branch of the constructor, so the audit
      // trail members here depend on DDE mode.
      return _auditTrailStorage.GetAuditTrailRecords(userId, recordTypes, afterDate, beforeDate);
    }

    /// <summary>
    /// Add an AuditTrailSettings to storage.
    /// </summary>
    public void Add(AuditTrailSettings auditTrailSettings)
    {
      _auditTrailStorage.Add(auditTrailSettings);
    }

    /// <summary>
    /// Return AuditTrailSettings, null if not exists any.
    /// </summary>
    public AuditTrailSettings GetAuditTrailSettings(Guid id)
    {
      return _auditTrailStorage.GetAuditTrailSettings(id);
    }

    /// <summary>
    /// Add an AuditTrailApplicationSetting to storage.
    /// </summary>
    public void Add(AuditTrailApplicationSetting auditTrailApplicationSetting)
    {
      _auditTrailStorage.Add(auditTrailApplicationSetting);
    }

    /// <summary>
    /// Return AuditTrailApplicationSetting, null if not exists any.
    /// </summary>
    public AuditTrailApplicationSetting GetAuditTrailApplicationSetting(Guid id)
    {
      return _auditTrailStorage.GetAuditTrailApplicationSetting(id);
    }

    /// <summary>
    /// Add an AuditTrailLogin to storage.
    /// </summary>
    public void Add(AuditTrailLogin auditTrailLogin)
    {
      _auditTrailStorage.Add(auditTrailLogin);
    }

    /// <summary>
    /// Return AuditTrailLogin, null if not exists any.
    /// </summary>
    public AuditTrailLogin GetAuditTrailLogin(Guid id)
    {
      return _auditTrailStorage.GetAuditTrailLogin(id);
    }

    #endregion

    #region "Storage Files related"

    /// <summary>
    /// Creates initial/default files, if database is not installed.
    /// Checks for all required files, if database is installed.
    /// </summary>
    private void CheckNotInstalled()
    {
      // Three cases: no required file exists, so defaults are created and stamped with Integrity;
      // some but not all exist, so construction fails; all exist, so each store is loaded and any
      // failed load throws.
      if (AreAllFilesMissing())
      {
        // not installed
        _appSettingsStorage.SetDefaultValues(Integrity);      
        _userGroupStorage.CreateBuiltInUserGroups(Integrity);
        _userStorage.SetDefault(_userGroupStorage.GetDefaultUserGroups(), Integrity);
        _userSettingStorage.SetDefaultValues(Integrity);
        // Empty audit trail files are stamped with the same Guid, so the constructor's integrity
        // check passes on a fresh install.
        _auditTrailStorage.CreateEmptyFiles(Integrity);
      }
      else if (IsSomeFileMissing())
      {
        // file must be missing, so... throw exception
        throw new Exception(Platform_FileStorage.DDE_SomeFileMissing);
      }
      else
      {
        // installed
        _auditTrailStorage.Load();
        if (!_appSettingsStorage.Load())
        {
          throw new Exception("DDE: Can not load file, storage must be corrupted.");
        }
        if (!_userGroupStorage.Load())
        {
          throw new Exception("DDE: Can not load file, storage must be corrupted.");
        }
        if (!_userStorage.Load())
        {
          throw new Exception("DDE: Can not load file, storage must be corrupted.");
        }
        if (!_userSettingStorage.Load())
        {
          throw new Exception("DDE: Can not load file, storage must be corrupted.");
        }
      }
    }

    /// <summary>
    /// Twelve files count as an installation; Curves.xml is not among them.
    /// </summary>
    private IEnumerable<string> GetFilesNeeded()
    {
      return new List<string> { Path.Combine(StoragePath, APPLICATION_SETTINGS_FILE),
                                Path.Combine(StoragePath, PLATE_TEMPLATES_FILE),
                                Path.Combine(StoragePath, PLATE_ADAPTERS_FILE),
                                Path.Combine(StoragePath, PLATE_TEMPLATE_ADAPTER_FILE),
                                Path.Combine(StoragePath, INSTRUMENT_FILE),
                                Path.Combine(StoragePath, KFACTORS_FILE),
                                Path.Combine(StoragePath, USERS_FILE),
                                Path.Combine(StoragePath, USER_GROUPS_FILE),
                                Path.Combine(StoragePath, USER_SETTINGS_FILE),
                                Path.Combine(StoragePath, AUDIT_TRAIL_SETTINGS_FILE),
                                Path.Combine(StoragePath, AUDIT_TRAIL_APP_SETTINGS_FILE),
                                Path.Combine(StoragePath, AUDIT_TRAIL_LOGIN_FILE) };
    }

    /// <summary>
    /// Returns false at the first existing file; example: only Users.xml present gives false here
    /// and true from IsSomeFileMissing, so construction fails.
    /// </summary>
    private bool AreAllFilesMissing()
    {
      foreach (string filename in GetFilesNeeded())
      {
        if (File.Exists(filename)) return false;
      }
      return true;
    }

    /// <summary>
    /// Returns true at the first missing file, and false only when all twelve exist.
    /// </summary>
    private bool IsSomeFileMissing()
    {
      foreach (string filename in GetFilesNeeded())
      {
        if (!File.Exists(filename)) return true;
      }
      return false;
    }

    #endregion "Storage Files related"

    #region private fields

    /// <summary>
    /// Returned by DataContentRevision and DataSchemaRevision and passed to every store's
    /// Initialize.
    /// </summary>
    private const int SUPPORTED_DATA_CONTENT_REVISION = 1;
    private const int SUPPORTED_DATA_SCHEMA_REVISION = 1;

    private const String PLATE_TEMPLATES_FILE = "PlateTemplates.xml";
    private const String PLATE_ADAPTERS_FILE = "PlateAdapters.xml";
    private const String PLATE_TEMPLATE_ADAPTER_FILE = "PlateTemplatesAdapters.xml";
    private const String INSTRUMENT_FILE = "Instruments.xml";
    private const String APPLICATION_SETTINGS_FILE = "ApplicationSettings.xml";
    private const String KFACTORS_FILE = "KFactors.xml";
    private const String USERS_FILE = "Users.xml";
    private const String USER_GROUPS_FILE = "UserGroups.xml";
    private const String USER_SETTINGS_FILE = "UserSettings.xml";
    private const String CURVE_FILE = "Curves.xml";
    private const String AUDIT_TRAIL_SETTINGS_FILE = "AuditTrailSettings.xml";
    private const String AUDIT_TRAIL_APP_SETTINGS_FILE = "AuditTrailApplicationSettings.xml";
    private const String AUDIT_TRAIL_LOGIN_FILE = "AuditTrailLogin.xml";

    private Guid _applicationId;
    private String _applicationVersion;
    private bool _isDDE;

    /// <summary>
    /// Starts from the assembly's serialization types; the constructor appends more before the list
    /// is handed to the stores.
    /// </summary>
    private List<Type> _knownTypes = new List<Type>(AssemblyTypes.GetTypeArrayForXMLSerialization());

    private KFactorStorage _kfactorStorage = new KFactorStorage();
    private CurveStorage _curveStorage = new CurveStorage();
    private ApplicationSettingStorage _appSettingsStorage = new ApplicationSettingStorage();
    private UserSettingStorage _userSettingStorage = new UserSettingStorage();
    private UserGroupStorage _userGroupStorage = new UserGroupStorage();
    private UserStorage _userStorage = new UserStorage();
    private PlateAdapterStorage _plateAdapterStorage = new PlateAdapterStorage();
    private PlateTemplateAdapterLinkStorage _plateTemplateAdapterLinkStorage = new PlateTemplateAdapterLinkStorage();
    private PlateTemplateStorage _plateTemplateStorage = new PlateTemplateStorage();
    /// <summary>
    /// Created in the constructor rather than in a field initializer, right before it is
    /// initialized.
    /// </summary>
    private InstrumentStorage StoredInstruments
    {
      get;
      set;
    }
    /// <summary>
    /// In-memory lock lists; they are not written to any file, so locks last only for the life of
    /// the process.
    /// </summary>
    private List<String> _lockedInstruments = new List<String>();
    private List<String> _lockedSessions = new List<String>();
    private AuditTrailStorage _auditTrailStorage;
    /// <summary>
    /// Lazy&lt;T&gt; with a factory defaults to thread-safe execution and publication, so the
    /// constructor runs once; an exception from it is cached and rethrown on every later read of
    /// Instance.
    /// </summary>
    private static readonly Lazy<Repository> lazy =
     new Lazy<Repository>(() => new Repository());
    #endregion
  }

}
