/*
 * Stores plate templates in the EntityPersistor base and guards how they are read and changed. By
 * default, lookups return copies made with CloneItem, and each linked adapter is cloned separately
 * with CloneEntity, so edits by callers do not reach the stored objects. Passing cloneEntity as
 * false hands back the stored instances themselves. Add and remove refuse templates flagged
 * ReadOnly, while update copies fields onto the stored instance and writes it back through
 * RemoveAndAdd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    ///     The PlateTemplateStorage class.
    /// </summary>
    public class PlateTemplateStorage : EntityPersistor<PlateTemplate>
    {
        /// <summary>
        ///     Gets the plate template.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="cloneEntity">if set to <c>true</c> [clone entity].</param>
        /// <returns>PlateTemplate.</returns>
        public PlateTemplate GetPlateTemplate(Guid id, bool cloneEntity = true)
        {
            // Without cloning, the stored instance is returned and any change a caller makes to it
            // alters storage directly.
            if (!cloneEntity)
            {
                return GetItem(id, cloneEntity);
            }

            // The stored instance is read uncloned so its adapter list can be walked and each
            // adapter cloned individually.
            var plateTemplate = GetItem(id, false);
            if (plateTemplate == null)
            {
                return null;
            }

            var clonePlateTemplate = CloneItem(plateTemplate);
            // This loop appends to whatever list the clone already holds, unlike the two methods
            // below, which first assign a fresh list.
            foreach (var plateAdapter in plateTemplate.PlateAdapters)
            {
                clonePlateTemplate.PlateAdapters.Add(plateAdapter.CloneEntity(KnownTypes));
            }

            return clonePlateTemplate;
        }

        /// <summary>
        ///     Gets all plate templates.
        /// </summary>
        /// <param name="cloneEntity">if set to <c>true</c> [clone entity].</param>
        /// <returns>IEnumerable&lt;PlateTemplate&gt;.</returns>
        public IEnumerable<PlateTemplate> GetAllPlateTemplates(bool cloneEntity = true)
        {
            if (!cloneEntity)
            {
                return GetAllItems(cloneEntity);
            }

            var allPlateTemplates = new List<PlateTemplate>();
            // The dictionary values are read directly, so templates come back in the dictionary's
            // enumeration order.
            foreach (var plateTemplate in GetDictionary().Values)
            {
                var clonedPlateTemplate = base.CloneItem(plateTemplate);
                // A template with a null adapter list keeps whatever CloneItem produced for that
                // property, and no adapter loop runs.
                if (plateTemplate.PlateAdapters != null)
                {
                    clonedPlateTemplate.PlateAdapters = new List<PlateAdapter>();
                    foreach (var adapter in plateTemplate.PlateAdapters)
                    {
                        clonedPlateTemplate.PlateAdapters.Add(adapter.CloneEntity(KnownTypes));
                    }
                }

                allPlateTemplates.Add(clonedPlateTemplate);
            }

            return allPlateTemplates;
        }

        /// <summary>
        ///     Gets the plate templates.
        /// </summary>
        /// <param name="plateTemplateIds">The plate template ids.</param>
        /// <param name="cloneEntity">if set to <c>true</c> [clone entity].</param>
        /// <param name="includePlateAdapters">if set to <c>true</c> [include plate adapters].</param>
        /// <returns>IEnumerable&lt;PlateTemplate&gt;.</returns>
        public IEnumerable<PlateTemplate> GetPlateTemplates(IEnumerable<Guid> plateTemplateIds, bool cloneEntity = true, bool includePlateAdapters = true)
        {
            var plateTemplates = new List<PlateTemplate>();

            // A null or empty id list gives an empty list and never touches storage.
            if (plateTemplateIds == null || !plateTemplateIds.Any())
            {
                return plateTemplates;
            }

            // Building a set makes each membership test constant time and collapses duplicate ids.
            // For ids {A, A, B}, at most two templates are returned, in dictionary order rather
            // than input order.
            var plateIdsHashSet = new HashSet<Guid>(plateTemplateIds);
            foreach (var plateTemplate in GetDictionary().Values)
            {
                if (plateIdsHashSet.Contains(plateTemplate.Id))
                {
                    if (cloneEntity)
                    {
                        var clonedPlateTemplate = CloneItem(plateTemplate);
                        // With includePlateAdapters false, the adapter list is not rebuilt and the
                        // clone keeps what CloneItem gave it.
                        if (includePlateAdapters && plateTemplate.PlateAdapters != null)
                        {
                            clonedPlateTemplate.PlateAdapters = new List<PlateAdapter>();
                            foreach (var adapter in plateTemplate.PlateAdapters)
                            {
                                clonedPlateTemplate.PlateAdapters.Add(adapter.CloneEntity(KnownTypes));
                            }
                        }

                        plateTemplates.Add(clonedPlateTemplate);
                    }
                    else
                    {
                        // Uncloned results are the stored instances.
                        plateTemplates.Add(plateTemplate);
                    }
                }
            }

            return plateTemplates;
        }

        /// <summary>
        ///     Removes the plate template.
        /// </summary>
        /// <param name="templateId">The template identifier.</param>
        public bool RemovePlateTemplate(Guid templateId)
        {
            // The lookup only reads ReadOnly, so the cloned copy is enough here.
            var plateTemplate = GetPlateTemplate(templateId);
            // A missing or read-only template gives false and nothing is removed.
            if (plateTemplate == null || plateTemplate.ReadOnly)
            {
                return false;
            }

            // The result of the base Remove is passed back as the success flag.
            return Remove(plateTemplate.Id);
        }

        /// <summary>
        ///     Adds the plate template.
        /// </summary>
        /// <param name="plateTemplate">The plate template.</param>
        public bool AddPlateTemplate(PlateTemplate plateTemplate)
        {
            // The existence check also exposes the stored ReadOnly flag, which decides whether a
            // replacement is allowed.
            var exists = GetPlateTemplate(plateTemplate.Id);
            if (exists != null)
            {
                if (exists.ReadOnly)
                {
                    return false;
                }

                // An existing writable template is replaced in full by the passed object.
                RemoveAndAdd(plateTemplate);
                return true;
            }
            else
            {
                Add(plateTemplate);
                return true;
            }
        }

        /// <summary>
        ///     Updates the plate template.
        /// </summary>
        /// <param name="changed">The changed.</param>
        /// <exception cref="System.Exception">Plate Template is not in storage</exception>
        public void UpdatePlateTemplate(PlateTemplate changed)
        {
            if (changed == null)
            {
                return;
            }

            // The stored instance is fetched uncloned so the assignments below act on it directly.
            var plate = GetItem(changed.Id, false);
            if (plate == null)
            {
                // An update for an id not in storage is an error rather than a silent add.
                throw new Exception("Plate Template is not in storage");
            }

            // A read-only template takes only the favorite flag and returns before the other
            // fields and the RemoveAndAdd call.
            plate.IsFavorite = changed.IsFavorite;
            if (plate.ReadOnly)
            {
                return;
            }

            plate.Name = changed.Name;
            plate.PhysicalSizeX = changed.PhysicalSizeX;
            plate.PhysicalSizeY = changed.PhysicalSizeY;
            plate.PhysicalSizeZ = changed.PhysicalSizeZ;
            plate.WellCountX = changed.WellCountX;
            plate.WellCountY = changed.WellCountY;
            plate.WellA1PositionX = changed.WellA1PositionX;
            plate.WellA1PositionY = changed.WellA1PositionY;
            plate.WellSpacing = changed.WellSpacing;
            plate.WellTopDiameter = changed.WellTopDiameter;
            plate.WellBottomDiameter = changed.WellBottomDiameter;
            plate.WellDepth = changed.WellDepth;
            plate.WellVolume = changed.WellVolume;
            plate.WellBottomShape = changed.WellBottomShape;
            // The list is copied, so later changes to the caller's InstrumentTypes do not reach
            // the stored template. A null list would make this constructor throw.
            plate.InstrumentTypes = new List<InstrumentType>(changed.InstrumentTypes);
            // The changed stored instance is handed back to the base through RemoveAndAdd.
            this.RemoveAndAdd(plate);
        }
    }
}
