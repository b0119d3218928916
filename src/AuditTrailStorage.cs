using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.Domain.Security;
using Brimerel.MIP.Platform.FileStorage.Resources;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    /// A wrapper class around containers to store audit trail records in files.
    /// </summary>
    public sealed class AuditTrailStorage
    {
        #region Constants

        /// <summary>
        /// Indicates the current revision level for the data content of the audit trail records using this storage
        /// </summary>
        private const int SUPPORTED_DATA_CONTENT_REVISION = 1;

        /// <summary>
        /// Indicates the current revision level for the data schema of the audit trail records using this storage
        /// </summary>
        private const int SUPPORTED_DATA_SCHEMA_REVISION = 1;

        /// <summary>
        /// The three file names together make up the audit trail on disk. Renaming any of them
        /// leaves records written under the old name behind.
        /// </summary>
        private const string AUDIT_TRAIL_SETTINGS_FILE = "AuditTrailSettings.xml";

        private const string AUDIT_TRAIL_APP_SETTINGS_FILE = "AuditTrailApplicationSettings.xml";

        private const string AUDIT_TRAIL_LOGIN_FILE = "AuditTrailLogin.xml";

        #endregion

        #region Members

        /// <summary>
        /// The path to the common application data folder. Used for persistence of the containers.
        /// </summary>
        private string _commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// The list of known types.
        /// </summary>
        private List<Type> _knownTypes = new List<Type>(AssemblyTypes.GetTypeArrayForXMLSerialization());

        /// <summary>
        /// the audit trail login records container initializer
        /// </summary>
        private ContainerPersistor<PersistenceContainer<AuditTrailLogin>, AuditTrailLogin> _loginit = new ContainerPersistor<PersistenceContainer<AuditTrailLogin>, AuditTrailLogin>();

        /// <summary>
        /// the audit trail settings records container initializer
        /// </summary>
        private ContainerPersistor<PersistenceContainer<AuditTrailSettings>, AuditTrailSettings> _settingsit = new ContainerPersistor<PersistenceContainer<AuditTrailSettings>, AuditTrailSettings>();

        /// <summary>
        /// the audit trail application settings records container initializer
        /// </summary>
        private ContainerPersistor<PersistenceContainer<AuditTrailApplicationSetting>, AuditTrailApplicationSetting> _appSettingsit = new ContainerPersistor<PersistenceContainer<AuditTrailApplicationSetting>, AuditTrailApplicationSetting>();
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public AuditTrailStorage()
        {
            // The defaults apply unless the four-argument Initialize overrides them. The revisions
            // must be set before Initialize, because the containers receive them at that point.
            this.DataContentRevision = SUPPORTED_DATA_CONTENT_REVISION;
            this.DataSchemaRevision = SUPPORTED_DATA_SCHEMA_REVISION;
        }

        #endregion

        #region Properties

        /// <summary>
        ///  Gets the data content revision of the audit storage.
        /// </summary>
        public int DataContentRevision { get; private set; }


        /// <summary>
        ///  Gets the data schema revision of the audit storage.
        /// </summary>
        public int DataSchemaRevision { get; private set; }

        /// <summary>
        /// Set only by CreateEmptyFiles. It stays Guid.Empty for a storage that was only loaded.
        /// </summary>
        public Guid Integrity { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Initializes the components
        /// </summary>
        /// <param name="filePath">the path to the container files location</param>
        /// <param name="knownTypes">additional types that should be known by the serializer</param>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes)
        {
            // set the common application data path to the given path
            // usefull for unit testing, where several instances will be used at the same time (because of the common storage location)
            this._commonAppDataPath = filePath;

            // set the known types
            if (knownTypes != null) this._knownTypes = new List<Type>(knownTypes);

            // create the containers
            this._loginit.Initialize(
                Path.Combine(this._commonAppDataPath, AuditTrailStorage.AUDIT_TRAIL_LOGIN_FILE),
                true,
                this.DataContentRevision,
                this.DataSchemaRevision,
                this._knownTypes);

            // All three containers share the folder, the known types and the revisions. Only the
            // file name differs.
            this._settingsit.Initialize(
                Path.Combine(this._commonAppDataPath, AuditTrailStorage.AUDIT_TRAIL_SETTINGS_FILE),
                true,
                this.DataContentRevision,
                this.DataSchemaRevision,
                this._knownTypes);

            this._appSettingsit.Initialize(
                Path.Combine(this._commonAppDataPath, AuditTrailStorage.AUDIT_TRAIL_APP_SETTINGS_FILE),
                true,
                this.DataContentRevision,
                this.DataSchemaRevision,
                this._knownTypes);
        }

        /// <summary>
        /// Initializes the components
        /// </summary>
        /// <param name="filePath">the path to the container files location</param>
        /// <param name="knownTypes">additional types that should be known by the serializer</param>
        /// <param name="dataContentRevision">the data content revision</param>
        /// <param name="dataSchemaRevision">the data schema revision</param>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, int dataContentRevision, int dataSchemaRevision)
        {
            // The revisions are stored before the inner Initialize runs, because that call passes
            // the current property values to the containers.
            this.DataContentRevision = dataContentRevision;
            this.DataSchemaRevision = dataSchemaRevision;

            this.Initialize(filePath, knownTypes);
        }

        /// <summary>
        /// Creates empty container files (used while creating a new application)
        /// </summary>
        public void CreateEmptyFiles(Guid integrity)
        {
            // The same Guid is stamped into all three files. GetIntegrity can then compare them to
            // spot a file that belongs to a different set.
            Integrity = integrity;
            this._settingsit.CreateEmptyFiles(integrity);
            this._appSettingsit.CreateEmptyFiles(integrity);
            this._loginit.CreateEmptyFiles(integrity);
        }

        /// <summary>
        /// Tries to load the container files
        /// </summary>
        public void Load()
        {
            this._settingsit.Load();

            this._appSettingsit.Load();

            this._loginit.Load();
        }

        /// <summary>
        /// Returns the Guid integrity of all container files persisted in this class
        /// </summary>
        /// <returns>A <see cref="IEnumerable"/> with file Guid integrity.</returns>
        public IEnumerable<Guid> GetIntegrity()
        {
            // The order is fixed as settings, application settings, login. Callers that compare by
            // position rely on this order.
            List<Guid> retVal = new List<Guid>
                                {
                                    _settingsit.PeekIntegrity(),
                                    _appSettingsit.PeekIntegrity(),
                                    _loginit.PeekIntegrity()
                                };

            return retVal;
        }

        /// <summary>
        /// dispose the files
        /// </summary>
        public void Dispose()
        {
            this._settingsit.Dispose();

            this._appSettingsit.Dispose();

            this._loginit.Dispose();
        }

        /// <summary>
        /// Gets all audit trail records persisted
        /// </summary>
        public AuditTrailRecordModel GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate)
        {
            List<IAuditTrailRecord> auditTrailRecords = new List<IAuditTrailRecord>();
            AuditTrailRecordModel retVal = new AuditTrailRecordModel { Success = true };

            // An empty recordTypes list gives an empty result with Success still true. A record
            // type that is listed twice adds its records twice.
            foreach (var recordType in recordTypes)
            {
                // A failure for one record type marks the whole result as unsuccessful. Records
                // already added are kept, and the remaining types are still processed, so the
                // result can be partial.
                try
                {
                    switch (recordType)
                    {
                        case AuditTrailRecordType.Login:

                            // Both date bounds are inclusive. A null userId, afterDate or
                            // beforeDate disables that filter. Records are sorted by date within
                            // each type only, not across types.
                            var loginRecords =
                                from a in this._loginit.GetItems()
                                where 
                                    (userId == null || a.UserId == userId.Value) &&
                                    (afterDate == null || afterDate.Value <= a.Date) &&
                                    (beforeDate == null || beforeDate.Value >= a.Date)
                                orderby a.Date
                                select a;


                            auditTrailRecords.AddRange(loginRecords);

                            break;

                        // The Settings type returns both settings records and application settings
                        // records. These are sorted separately and appended one after the other.
                        case AuditTrailRecordType.Settings:

                            var settingRecords =
                                from a in this._settingsit.GetItems()
                                where 
                                    (userId == null || a.UserId == userId.Value) &&
                                    (afterDate == null || afterDate.Value <= a.Date) &&
                                    (beforeDate == null || beforeDate.Value >= a.Date)
                                orderby a.Date
                                select a;

                            auditTrailRecords.AddRange(settingRecords);
                            foreach (var setting in settingRecords)
                            {
                                // Verified is set from the signature check of the record's
                                // DataDump. An exception from the check ends this type and sets
                                // Success to false.
                                setting.Verified =
                                    CryptoProvider.ValidateSignedData(setting.DataDump);
                            }

                            var appSettingRecords =
                                from a in this._appSettingsit.GetItems()
                                where 
                                    (userId == null || a.UserId == userId.Value) &&
                                    (afterDate == null || afterDate.Value <= a.Date) &&
                                    (beforeDate == null || beforeDate.Value >= a.Date)
                                orderby a.Date
                                select a;

                            auditTrailRecords.AddRange(appSettingRecords);
                            foreach (var appSetting in appSettingRecords)
                            {
                                appSetting.Verified =
                                    CryptoProvider.ValidateSignedData(appSetting.DataDump);
                            }

                            break;
                    }
                }
                catch (Exception)
                {
                    // The exception is swallowed. Callers learn of it only through Success.
                    retVal.Success = false;
                }
            }

            retVal.Records = auditTrailRecords;
            return retVal;
        }

        /// <summary>
        /// Adds an audit trail setting record
        /// </summary>
        /// <param name="auditTrailSettings">The audit trail setting to be persisted</param>
        public void Add(AuditTrailSettings auditTrailSettings)
        {
            this._settingsit.Add(auditTrailSettings);
        }

        /// <summary>
        /// Gets an audit trail settings record for a given id
        /// </summary>
        /// <param name="id">The Id of the AuditTrailSettings record</param>
        /// <returns>a <see cref="AuditTrailSettings"/></returns>
        public AuditTrailSettings GetAuditTrailSettings(Guid id)
        {
            return this._settingsit.GetItems().FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// Adds an audit trail application setting record
        /// </summary>
        /// <param name="auditTrailApplicationSetting">The audit trail application setting to be persisted</param>
        public void Add(AuditTrailApplicationSetting auditTrailApplicationSetting)
        {
            this._appSettingsit.Add(auditTrailApplicationSetting);
        }

        /// <summary>
        /// Gets an audit trail application settings record for a given id
        /// </summary>
        /// <param name="id">The Id of the AuditTrailApplicationSettings record</param>
        /// <returns>a <see cref="AuditTrailApplicationSetting"/></returns>
        public AuditTrailApplicationSetting GetAuditTrailApplicationSetting(Guid id)
        {
            return this._appSettingsit.GetItems().FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// Adds an audit trail login record
        /// </summary>
        /// <param name="auditTrailLogin">The audit trail login.</param>
        public void Add(AuditTrailLogin auditTrailLogin)
        {
            // A null record is ignored without any error.
            if (auditTrailLogin != null)
            {
                // Failed logins and logins with a blank domain name are stored anonymously. The
                // domain name and user id are cleared, so no user is linked to them.
                if (!auditTrailLogin.Success || string.IsNullOrWhiteSpace(auditTrailLogin.UserDomainName))
                {
                    if (!auditTrailLogin.Success)
                    {
                        // For a failed login, the attempted domain name is kept only inside the
                        // comment text. The name is cleared right after this.
                        auditTrailLogin.Comment = string.Format(Platform_FileStorage.Login_failed, auditTrailLogin.UserDomainName);                        
                    }

                    auditTrailLogin.UserDomainName = string.Empty;
                    auditTrailLogin.UserId = Guid.Empty;
                }
                else
                {
                    // A successful login is linked to the repository user, so the record carries
                    // that user's id and Sid.
                    var user = Repository.Instance.GetUserByDomainName(auditTrailLogin.UserDomainName, false);

                    auditTrailLogin.UserId = user.Id;
                    auditTrailLogin.UserSid = user.Sid;
                }

                // The id and timestamp are always set here and overwrite any values from the
                // caller. The time is UTC, so date filters must use UTC values.
                auditTrailLogin.Id = Guid.NewGuid();
                auditTrailLogin.Date = DateTime.UtcNow;

                this._loginit.Add(auditTrailLogin);
            }
        }

        /// <summary>
        /// Gets an audit trail login record for a given id
        /// </summary>
        /// <param name="id">The Id of the AuditTrailLogin record</param>
        /// <returns>a <see cref="AuditTrailLogin"/></returns>
        public AuditTrailLogin GetAuditTrailLogin(Guid id)
        {
            return this._loginit.GetItems().FirstOrDefault(s => s.Id == id);
        }

        #endregion

        /// <summary>
        /// Returns true when all containers files are missing
        /// </summary>
        /// <returns>True with all system files missing</returns>
        private bool AreAllFilesMissing()
        {
            // The method returns true only when none of the three files exists.
            var settingsExists = System.IO.File.Exists(System.IO.Path.Combine(_commonAppDataPath, AUDIT_TRAIL_SETTINGS_FILE));
            if (settingsExists)
            {
                return false;
            }

            var appSettingsExists = System.IO.File.Exists(System.IO.Path.Combine(_commonAppDataPath, AUDIT_TRAIL_APP_SETTINGS_FILE));
            if (appSettingsExists)
            {
                return false;
            }

            var loginExists = System.IO.File.Exists(System.IO.Path.Combine(_commonAppDataPath, AUDIT_TRAIL_LOGIN_FILE));
            return !loginExists;
        }
    }
}
