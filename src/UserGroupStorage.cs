namespace Brimerel.MIP.Platform.FileStorage
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Brimerel.MIP.Platform.Domain;
	using Brimerel.MIP.Platform.Domain.FileSerialization;

	/// <summary>
	/// Storage for user group
	/// </summary>
	public class UserGroupStorage : EntityPersistor<UserGroup>
	{
		/// <summary>
		/// Fixed list of every privilege a group can hold. Its order is the order the UI shows them
		/// in, so new entries go where they should appear on screen.
		/// </summary>
		private readonly Privilege[] _privileges;

		/// <summary>
		/// Constructor that set up all the privileges
		/// This is the all privileges, ordered by the UI
		/// </summary>
		public UserGroupStorage()
		{
			this._privileges = new[]
			{
				new Privilege
				{
					// These ids are fixed so that privileges stored in a group match across runs;
					// changing one leaves stored groups pointing at an id that no longer exists.
					Id = new Guid("126D2156-2727-4F90-B6F0-644FCF630544"),
					Name = StorageResources.Privilege_ModifySessions_Name,
					Description = StorageResources.Privilege_ModifySessions_Description,
					Type = Activity.CreateAndModifySession
				},
				new Privilege
				{
					Id = new Guid("78230D78-7165-460F-B9A8-404A5F1860A9"),
					Name =StorageResources.Privilege_ExecuteSessions_Name,
					Description = StorageResources.Privilege_ExecuteSessions_Description,
					Type = Activity.ExecuteSession
				},
				new Privilege
				{
					Id = new Guid("C12186C1-BC09-478A-8471-FC22D5B8AEE2"),
					Name =StorageResources.Privilege_ExportImportData_Name,
					Description = StorageResources.Privilege_ExportImportData_Description,
					Type = Activity.ExportImportCvsAndSessions
				},
				new Privilege
				{
					Id = new Guid("1191B683-C37C-42E2-8F86-636BBFBFC642"),
					Name = StorageResources.Privilege_ModifySettings_Name,
					Description = StorageResources.Privilege_ModifySettings_Description,
					Type = Activity.ModifySettings
				},
				new Privilege
				{
					Id = new Guid("C5E2151C-08FE-4BAC-90B0-7C098CD655AF"),
					Name = StorageResources.Privilege_UserAccounts_Name,
					Description = StorageResources.Privilege_UserAccounts_Description,
					Type = Activity.UserAccounts
				},
				new Privilege
				{
					Id = new Guid("F8143058-38A1-49C7-9B43-D66A86E373ED"),
					Name = StorageResources.Privilege_ElectronicSignatures_Name,
					Description = StorageResources.Privilege_ElectronicSignatures_Description,
					Type = Activity.ElectronicSignatures
				}
			};
		}

		/// <summary>
		/// Creates the built in user groups.
		/// </summary>
		/// <param name="integrity">The integrity.</param>
		public void CreateBuiltInUserGroups(Guid integrity)
		{
			// Passes the three built-in groups to SetDefault together with the caller's integrity
			// value.
			this.SetDefault(CreateBuiltInUserGroups(), integrity);
		}

		/// <summary>
		/// Gets the default user groups.
		/// </summary>
		/// <returns>The default user groups.</returns>
		public IEnumerable<UserGroup> GetDefaultUserGroups()
		{
			// Filters on IsSysAdmin and passes true to GetItems, so only groups whose IsSysAdmin
			// flag is set come back.
			return this.GetItems(g => g.IsSysAdmin, true);
		}

		/// <summary>
		/// Get the security privilege collection
		/// </summary>
		/// <returns> The privilege collection</returns>
		public IEnumerable<Privilege> GetPrivileges()
		{
			// With IsDde set, every privilege is offered, electronic signatures included.
			if (this.IsDde)
			{
				return this._privileges;
			}
			// Without IsDde, the electronic signatures privilege is hidden, so groups built from
			// this list never receive it.
			return this._privileges.Where(s => s.Type != Activity.ElectronicSignatures);
		}

		/// <summary>
		/// Gets the user group.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns>The user group.</returns>
		public UserGroup GetUserGroup(Guid id)
		{
			return GetItem(id, true);
		}

		/// <summary>
		/// Deletes the user group.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns>Whether the user group was successfully deleted.</returns>
		public bool DeleteUserGroup(Guid id)
		{
			var userGroup = GetUserGroup(id);
			if (userGroup == null)
			{
				// A group that does not exist counts as deleted, so a repeated delete still
				// returns true.
				return true;
			}
			// Groups marked as not deletable are kept and the caller is told the delete failed.
			if (userGroup.CanDelete == false)
			{
				return false;
			}
			Remove(id);
			return true;
		}

		/// <summary>
		/// Add user group
		/// </summary>
		/// <param name="userGroup">The user group.</param>
		/// <returns>Whether the user group was successfully added.</returns>
		public bool AddUserGroup(UserGroup userGroup)
		{
			// Always reports success; this method does not check for duplicates.
			Add(userGroup);
			return true;
		}

		/// <summary>
		/// Update user group
		/// </summary>
		/// <param name="userGroup">The user group.</param>
		/// <returns>Whether the user group was successfully updated.</returns>
		public bool UpdateUserGroup(UserGroup userGroup)
		{
			var currentUserGroup = GetUserGroup(userGroup.Id);
			if (currentUserGroup != null)
			{
				// Groups marked as not editable are left untouched and the update reports failure.
				if (currentUserGroup.CanEdit == false)
				{
					return false;
				}
				currentUserGroup.Name = userGroup.Name;
				// The privileges are copied into a new list, so later edits to the caller's list
				// do not reach the stored group.
				currentUserGroup.Privileges = new List<Privilege>(userGroup.Privileges);
				currentUserGroup.Description = userGroup.Description;
				this.RemoveAndAdd(currentUserGroup);
				return true;
			}

			// An id that is not stored is not added here; use AddUserGroup for new groups.
			return false;
		}

		/// <summary>
		/// Create builtin groups
		/// </summary>
		/// <returns>The builtin user groups</returns>
		private IEnumerable<UserGroup> CreateBuiltInUserGroups()
		{
			// ViewSession is listed here but is not in the privilege table, so it never matches.
			// ElectronicSignatures only matches when IsDde is set.
			var advanded = new HashSet<Activity>
				{
					Activity.CreateAndModifySession
					, Activity.ViewSession
					, Activity.ExecuteSession
					, Activity.ExportImportCvsAndSessions
					, Activity.ModifySettings
					, Activity.ElectronicSignatures
				};

			var service = new HashSet<Activity>
				{
					Activity.ExecuteSession
					, Activity.ExportImportCvsAndSessions
					, Activity.ModifySettings
				};
			// The group ids are fixed so that the built-in groups keep the same identity wherever
			// they are created.
			return new[]
				{
					new UserGroup
						{
							// Administrators get every privilege GetPrivileges currently offers,
							// so the IsDde setting at creation time decides whether electronic
							// signatures are included.
							Id = new Guid("A55F5169-A9D0-424A-AA9D-1F9A3E51A30A"),
							Name = "Administrators",
							Description = "Administrators",
							Privileges = new List<Privilege>(this.GetPrivileges())
						},
					new UserGroup
						{
							Id = new Guid("1257A83E-5CDB-42EC-B379-99F2E4FCCA74"),
							Name = "AdvancedOperators",
							Description = "Advanced operators",
							Privileges = new List<Privilege>(
								this.GetPrivileges().Where(p => advanded.Contains(p.Type)))
						},
					new UserGroup
						{
							Id = new Guid("83159280-E88F-4651-BC86-244B5BB433B9"),
							Name = "Service",
							Description = "Service",
							Privileges =
								new List<Privilege>(
								this.GetPrivileges().Where(p => service.Contains(p.Type)))
						}
				};
		}
	}
}
