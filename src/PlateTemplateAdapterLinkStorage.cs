using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    ///     The PlateTemplateAdapterLinkStorage class.
    /// </summary>
    public class PlateTemplateAdapterLinkStorage : EntityPersistor<PlateTemplateAdapterLinkPersistClass>
    {
        /// <summary>
        ///     Updates the links.
        /// </summary>
        /// <param name="adapterId">The adapter identifier.</param>
        /// <param name="plateTemplateIds">The plate template ids.</param>
        /// <param name="hashSetplateTemplateIds">The hash setplate template ids.</param>
        /// <param name="hashSetAdapterIds">The hash set adapter ids.</param>
        public void UpdateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds, HashSet<Guid> hashSetplateTemplateIds = null, HashSet<Guid> hashSetAdapterIds = null)
        {
            // A link is dropped when it belongs to this adapter, or when a given id set no longer
            // holds its template or its adapter; a null set skips that test.
            var linksToRemove = new List<Guid>();

            // First remove all links from the storage.
            foreach (var link in GetAllItems(false))
            {
                // ReSharper disable once InvertIf
                if (link.AdapterId == adapterId || (hashSetplateTemplateIds != null && !hashSetplateTemplateIds.Contains(link.PlateTemplateId)) ||
                    (hashSetAdapterIds != null && !hashSetAdapterIds.Contains(link.AdapterId)))
                {
                    linksToRemove.Add(link.Id);
                }
            }

            // Then add all links belonging to this adapter specified by the caller.
            var linksToAdd = new List<PlateTemplateAdapterLinkPersistClass>();
            // Each requested template gets a new link with a new id, so an id listed twice yields
            // two links.
            foreach (var plateTemplateId in plateTemplateIds)
            {
                linksToAdd.Add(
                    new PlateTemplateAdapterLinkPersistClass()
                    {
                        Id = Guid.NewGuid(),
                        AdapterId = adapterId,
                        PlateTemplateId = plateTemplateId
                    });
            }

            // Removal and addition go in one call, so this adapter's old links are replaced rather
            // than merged; an empty plateTemplateIds leaves the adapter with no links.
            RemoveAndAdd(linksToRemove, linksToAdd);
        }

        /// <summary>
        ///     Updates the links.
        /// </summary>
        /// <param name="adapterId">The adapter identifier.</param>
        /// <param name="plateTemplateIds">The plate template ids.</param>
        /// <param name="plateTemplatesDict">The plate templates dictionary.</param>
        /// <param name="adaptersDict">The adapters dictionary.</param>
        public void UpdateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds, ConcurrentDictionary<Guid, PlateTemplate> plateTemplatesDict,
            ConcurrentDictionary<Guid, PlateAdapter> adaptersDict)
        {
            // The key sets are copied into HashSets first, so stale links are purged against the
            // dictionaries as they stand at this moment.
            UpdateLinks(adapterId, plateTemplateIds, new HashSet<Guid>(plateTemplatesDict.Keys), new HashSet<Guid>(adaptersDict.Keys));
            // The in-memory lists on both sides are rebuilt afterwards, so they reflect the links
            // just stored.
            LinkTemplatesAdapters(plateTemplatesDict, adaptersDict);
        }

        /// <summary>
        ///     Removes the links.
        /// </summary>
        /// <param name="plateTemplateId">The plate template identifier.</param>
        /// <param name="plateTemplatesDict">The plate templates dictionary.</param>
        /// <param name="adaptersDict">The adapters dictionary.</param>
        public void RemoveLinks(Guid plateTemplateId, ConcurrentDictionary<Guid, PlateTemplate> plateTemplatesDict,
            ConcurrentDictionary<Guid, PlateAdapter> adaptersDict)
        {
            // The copies are never null here, so both null checks below always pass and stale
            // links are always purged.
            var plateTemplateIds = new HashSet<Guid>(plateTemplatesDict.Keys);
            var adapterIds = new HashSet<Guid>(adaptersDict.Keys);
            var linksToRemove = new List<Guid>();

            // First remove all links from the storage.
            foreach (var link in GetAllItems(false))
            {
                // ReSharper disable once InvertIf
                if (plateTemplateId == link.PlateTemplateId || (plateTemplateIds != null && !plateTemplateIds.Contains(link.PlateTemplateId)) ||
                    (adapterIds != null && !adapterIds.Contains(link.AdapterId)))
                {
                    linksToRemove.Add(link.Id);
                }
            }

            // Only removal happens here; no link is added for any template.
            Remove(linksToRemove);
            LinkTemplatesAdapters(plateTemplatesDict, adaptersDict);
        }

        /// <summary>
        ///     Purges the templates adapters links.
        /// </summary>
        /// <param name="plateTemplateIds">The plate template ids.</param>
        /// <param name="adapterIds">The adapter ids.</param>
        public void PurgeTemplatesAdaptersLinks(HashSet<Guid> plateTemplateIds, HashSet<Guid> adapterIds)
        {
            var linksToRemove = new List<Guid>();

            // First remove all links from the storage.
            foreach (var link in GetAllItems(false))
            {
                // A link survives only if both its template and its adapter are still present.
                if (!plateTemplateIds.Contains(link.PlateTemplateId) || !adapterIds.Contains(link.AdapterId))
                {
                    linksToRemove.Add(link.Id);
                }
            }

            Remove(linksToRemove);
        }

        /// <summary>
        ///     Links the templates adapters.
        /// </summary>
        /// <param name="plateTemplatesDict">The plate templates dictionary.</param>
        /// <param name="adaptersDict">The adapters dictionary.</param>
        public void LinkTemplatesAdapters(ConcurrentDictionary<Guid, PlateTemplate> plateTemplatesDict, ConcurrentDictionary<Guid, PlateAdapter> adaptersDict)
        {
            // Every list is reset before links are applied, so a link removed from storage leaves
            // no stale entry behind and repeat calls add no duplicates.
            foreach (var adapter in adaptersDict.Values)
            {
                adapter.PlateTemplates = new List<PlateTemplate>();
            }

            foreach (var template in plateTemplatesDict.Values)
            {
                template.PlateAdapters = new List<PlateAdapter>();
            }

            // Links whose template or adapter is missing are skipped here and then deleted from
            // storage by the purge at the end.
            foreach (var link in GetAllItems(false))
            {
                // ReSharper disable once InvertIf
                if (plateTemplatesDict.ContainsKey(link.PlateTemplateId) && adaptersDict.ContainsKey(link.AdapterId))
                {
                    var template = plateTemplatesDict[link.PlateTemplateId];
                    var adapter = adaptersDict[link.AdapterId];
                    // Both sides are filled, so each template lists its adapters and each adapter
                    // lists its templates.
                    template.PlateAdapters.Add(adapter);
                    adapter.PlateTemplates.Add(template);
                }
            }

            PurgeTemplatesAdaptersLinks(new HashSet<Guid>(plateTemplatesDict.Keys), new HashSet<Guid>(adaptersDict.Keys));
        }
    }
}
