namespace Brimerel.MIP.Platform.FileStorage
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Brimerel.MIP.Platform.Domain;
	using Brimerel.MIP.Platform.Domain.FileSerialization;

	using UserSetting = Brimerel.MIP.Platform.Domain.FileSerialization.UserSettingPersistClass;

	/// <summary>
	/// User setting storage
	/// </summary>
	public class UserSettingStorage : EntityPersistor<UserSetting>
	{
		/// <summary>
		/// Max number of allowed recent files
		/// </summary>
		private const int MAXRECENT = 10;

		/// <summary>
		/// Id for the default, built in plate template (used if no other default is set up)
		/// </summary>
		public Guid FallbackPlateTemplateID
		{
			get
			{
				// A new Guid is built on each read, but the value is always the same.
				return new Guid("3ACBA95D-98CF-4BBD-BD07-911533130D00");
			}
		}

		/// <summary>
		/// Loads or sets default value.
		/// </summary>
		public void LoadOrSetDefaultValues()
		{
			// If loading fails, the store starts with an empty settings list instead of keeping
			// stale state.
			if (!this.Load())
			{
				this.SetAllItems(new List<UserSetting>());
			}
		}

		/// <summary>
		/// Sets the default values.
		/// </summary>
		/// <param name="integrity">The integrity.</param>
		public void SetDefaultValues(Guid integrity)
		{
			this.SetDefault(new List<UserSetting>(), integrity);
		}

		/// <summary>
		/// Get all recent files (aka sessions)
		/// </summary>
		/// <param name="userId">the id of the user to get recent files for</param>
		/// <returns>An array of recent files</returns>
		public IEnumerable<RecentSessionPersistClass> GetRecentSessions(Guid userId)
		{
			// Reading recent sessions also prunes them: entries whose file is gone are removed
			// from storage.
			var userSetting = this.GetOrCreate(userId);
			var unavailablePaths = new List<RecentSessionPersistClass>();

			var available = new List<RecentSessionPersistClass>();

			foreach (var session in userSetting.RecentSessions)
			{
				if (!File.Exists(session.Path))
				{
					unavailablePaths.Add(session);
				}
				else
				{
					available.Add(session);
				}
			}

			// Settings are only written back when something was actually removed, so a plain read
			// causes no write.
			if (unavailablePaths.Any())
			{
				foreach (var file in unavailablePaths)
				{
					userSetting.RecentSessions.Remove(file);
				}

				this.RemoveAndAdd(userSetting);
			}

			// Newest first. For example, entries opened at 09:00 and 11:00 come back in the order
			// 11:00, 09:00.
			return available.OrderByDescending(o => o.OpenTime).ToArray();
		}

		/// <summary>
		/// Updates the or add recent session.
		/// </summary>
		/// <param name="session">The Session either just opened or about to be executed.</param>
		/// <param name="userId">The user id.</param>
		/// <returns>Return reference of the updated or added recent session</returns>
		public RecentSessionPersistClass UpdateOrAddRecentSession(Session session, Guid userId)
		{
			RecentSessionPersistClass alreadyExisting = null;
			// A null session or a session with no load path is not recorded, and null is returned.
			if (session == null)
			{
				return alreadyExisting;
			}

			var loadPath = session.GetLoadedPath();
			if (string.IsNullOrWhiteSpace(loadPath))
			{
				return alreadyExisting;
			}

			var recentTime = DateTime.UtcNow;
			var isExecutingOrExecuted = session.IsExecutingOrExecuted;
			var isSigned = session.State.HasFlag(SessionState.SignedBySystemOk) || session.State.HasFlag(SessionState.SignedByUser);

			var userSetting = this.GetOrCreate(userId);
			// Paths are compared without regard to case, so "C:\A.ses" and "c:\a.ses" are the same
			// entry.
			alreadyExisting =
				userSetting.RecentSessions.FirstOrDefault(s => s.Path.Equals(loadPath, StringComparison.InvariantCultureIgnoreCase));
			if (alreadyExisting != null)
			{
				alreadyExisting.OpenTime = recentTime;
				alreadyExisting.IsExecutingOrExecuted = isExecutingOrExecuted;
				alreadyExisting.IsSigned = isSigned;
			}

			if (alreadyExisting == null)
			{
				// At 10 entries, the oldest unpinned entry is dropped to make room. If all 10 are
				// pinned, nothing is added and null is returned.
				if (userSetting.RecentSessions.Count == MAXRECENT)
				{
					var oldestNotPinned = userSetting.RecentSessions.Where(e => !e.IsPinned).OrderBy(e => e.OpenTime).FirstOrDefault();
					if (oldestNotPinned == null)
					{
						return null;
					}

					userSetting.RecentSessions.Remove(oldestNotPinned);
				}

				alreadyExisting = new RecentSessionPersistClass
				{
					Path = loadPath, 
					IsPinned = false,
					InstrumentName = session.Instrument.InstrumentType.Name,
					OpenTime = recentTime,
					IsExecutingOrExecuted = isExecutingOrExecuted,
					IsSigned = isSigned
				};

				userSetting.RecentSessions.Add(alreadyExisting);
			}

			// The current user's settings are saved before the other users' entries are updated.
			this.RemoveAndAdd(userSetting);

			// update all other usersettings
			foreach (var setting in this.GetItems(s => s.Id != userId, false))
			{
				// Other users who have the same file in their list get the same time, run state
				// and signed state.
				foreach (var sess in setting.RecentSessions)
				{
					if (!string.IsNullOrWhiteSpace(sess.Path) && sess.Path.Equals(loadPath, StringComparison.InvariantCultureIgnoreCase))
					{
						sess.OpenTime = recentTime;
						sess.IsExecutingOrExecuted = isExecutingOrExecuted;
						sess.IsSigned = isSigned;
					}
				}
			}

			return alreadyExisting;
		}

		/// <summary>
		/// Gets the cloud search strings.
		/// </summary>
		/// <param name="userId">The user identifier.</param>
		/// <returns> The search strings</returns>
		public IEnumerable<string> GetCloudSearchStrings(Guid userId)
		{
			return this.GetOrCreate(userId).CloudSearchStrings;
		}

		/// <summary>
		/// Sets the search strings
		/// </summary>
		/// <param name="userId">The user to update search strings for</param>
		/// <param name="searchStrings">The server/instrument ids to search for</param>
		public void SetCloudSearchStrings(Guid userId, IEnumerable<string> searchStrings)
		{
			var userSetting = this.GetOrCreate(userId);
			// The strings are copied into a new list, so the caller's sequence is read only once
			// here.
			userSetting.CloudSearchStrings = searchStrings.ToList();
			this.RemoveAndAdd(userSetting);
		}

		/// <summary>
		/// Gets the is predefined cloud search strings set.
		/// </summary>
		/// <param name="userId">The user identifier.</param>
		/// <returns> The is set flag</returns>
		public bool GetIsPredefinedCloudSearchStringsSet(Guid userId)
		{
			// The property name is spelled this way in the persisted class.
			return this.GetOrCreate(userId).IsPredifedCloudSearchStringsSet;
		}

		/// <summary>
		/// Sets the is predefined cloud search strings set.
		/// </summary>
		/// <param name="userId">Id of used</param>
		/// <param name="isSet"> is set or not</param>
		public void SetIsPredefinedCloudSearchStringsSet(Guid userId, bool isSet)
		{
			var userSetting = this.GetOrCreate(userId);
			userSetting.IsPredifedCloudSearchStringsSet = isSet;
			this.RemoveAndAdd(userSetting);
		}

		/// <summary>
		/// Changes the is pinned.
		/// </summary>
		/// <param name="userId">The user id.</param>
		/// <param name="sessionPath">The session path.</param>
		/// <param name="isPinned">if set to <c>true</c> [is pinned].</param>
		/// <returns>The recent session where the pinned is changed.</returns>
		public RecentSessionPersistClass ChangeIsPinned(Guid userId, string sessionPath, bool isPinned)
		{
			var userSetting = this.GetOrCreate(userId);
			var session =
				userSetting.RecentSessions.FirstOrDefault(
					s => s.Path.Equals(sessionPath, StringComparison.InvariantCultureIgnoreCase));
			if (session != null)
			{
				session.IsPinned = isPinned;
				this.RemoveAndAdd(userSetting);
			}

			return session;
		}

		/// <summary>
		/// Gets the default plate template id.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns>Default template Id</returns>
		public Guid GetDefaultPlateTemplateId(Guid id)
		{
			var userSetting = this.GetOrCreate(id);
			return userSetting.DefaultPlateTemplateId;
		}

		/// <summary>
		/// Sets the default plate template id.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="plateTemplateId">The plate template id.</param>
		public void SetDefaultPlateTemplateId(Guid id, Guid plateTemplateId)
		{
			var userSetting = this.GetOrCreate(id);
			userSetting.DefaultPlateTemplateId = plateTemplateId;
			this.RemoveAndAdd(userSetting);
		}

		/// <summary>
		/// Gets the default instrument serial number.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns>Return the instrument serial number</returns>
		public string GetDefaultInstrumentSerialNumber(Guid id)
		{
			var userSetting = this.GetOrCreate(id);
			return userSetting.DefaultInstrumentSerialNumber;
		}

		/// <summary>
		/// Sets the default instrument serial number.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="serialNumber">The serial number.</param>
		public void SetDefaultInstrumentSerialNumber(Guid id, string serialNumber)
		{
			var userSetting = this.GetOrCreate(id);
			userSetting.DefaultInstrumentSerialNumber = serialNumber;
			this.RemoveAndAdd(userSetting);
		}

		/// <summary>
		/// Sets all default instrument serial numbers.
		/// </summary>
		/// <param name="serialNumber">The serial number.</param>
		public void SetAllDefaultInstrumentSerialNumbers(string serialNumber)
		{
			foreach (var setting in this.GetAllItems(true))
			{
				setting.DefaultInstrumentSerialNumber = serialNumber;
				this.RemoveAndAdd(setting);
			}
		}

		/// <summary>
		/// Tests if a setting with the given Serial Number exists
		/// </summary>
		/// <param name="serialNumber">The serial number.</param>
		/// <returns> a bool that indicates if setting was found</returns>
		public bool HasDefaultInstrumentSerialNumber(string serialNumber)
		{
			// Assumes every stored setting has a serial number; settings made through GetOrCreate
			// hold string.Empty rather than null.
			return this.GetAllItems(true).Any(s => s.DefaultInstrumentSerialNumber.Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Changes the default instrument serial number.
		/// </summary>
		/// <param name="oldSerialNumber">The old serial number.</param>
		/// <param name="newSerialNumber">The new serial number.</param>
		public void ChangeDefaultInstrumentSerialNumber(string oldSerialNumber, string newSerialNumber)
		{
			foreach (var setting in this.GetAllItems(true))
			{
				// Serial numbers are matched without regard to case, and every matching setting is
				// saved individually.
				if (setting.DefaultInstrumentSerialNumber.Equals(oldSerialNumber, StringComparison.InvariantCultureIgnoreCase))
				{
					setting.DefaultInstrumentSerialNumber = newSerialNumber;
					this.RemoveAndAdd(setting);
				}
			}
		}

		/// <summary>
		/// Retrieves the custom settings set by a user (user paths, etc)
		/// </summary>
		/// <param name="id"> id of the user that we will </param>
		/// <returns> the user custom settings </returns>
		public UserSettings GetUserUISettings(Guid id)
		{
			var setting = this.GetOrCreate(id);
			// UISettings is held as an XML string and is deserialized on every call.
			return SerializationMethods.XmlDeserializeFromString<UserSettings>(setting.UISettings);
		}

		/// <summary>
		/// Sets the UISettings settings for the selected id.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <param name="userSettings">The user settings.</param>
		public void UpdateUserUISettings(Guid id, UserSettings userSettings)
		{
			var setting = this.GetOrCreate(id);
			setting.UISettings = SerializationMethods.XmlSerializeToString(userSettings);
			this.RemoveAndAdd(setting);
		}

		/// <summary>
		/// Creates the default user settings.
		/// </summary>
		/// <param name="userId">The user id.</param>
		/// <param name="instrumentSerialNumber"> The serial number of the selected instrument </param>
		/// <returns>The default user setting.</returns>
		public UserSetting CreateDefaultUserSettings(Guid userId, string instrumentSerialNumber)
		{
			var settings = new UserSettings();
			var setting = new UserSetting
			{
				Id = userId,
				UISettings = SerializationMethods.XmlSerializeToString(settings),
				DefaultInstrumentSerialNumber = instrumentSerialNumber,

				// the user settings will have the built in default plate template as the default.
				DefaultPlateTemplateId = this.FallbackPlateTemplateID
			};

			// The new setting is stored right away, so callers do not need to add it themselves.
			this.Add(setting);
			return setting;
		}

		/// <summary>
		/// Gets the user setting for the specified user id, or, if it does not exist yet, creates a default one.
		/// </summary>
		/// <param name="id">The user id.</param>
		/// <returns>The user setting for the specified id.</returns>
		private UserSetting GetOrCreate(Guid id)
		{
			// Every getter and setter goes through here, so reading a setting for an unknown user
			// also creates and stores a default one.
			var userSetting = this.GetItem(id, true);

			if (userSetting == null)
			{
				// Settings created here have no default instrument; the serial number is the empty
				// string, not null.
				userSetting = this.CreateDefaultUserSettings(id, string.Empty);
			}

			return userSetting;
		}
	}
}
