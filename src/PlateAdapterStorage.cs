/*
 * Builds on EntityPersistor for plate adapters, and its cloned reads also copy each adapter's
 * plate templates one by one with SerializationMethods, using the persistor's KnownTypes.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

#endregion

namespace Brimerel.MIP.Platform.FileStorage
{
    public class PlateAdapterStorage : EntityPersistor<PlateAdapter>
    {
        /// <summary>
        /// An unknown id gives null. When cloning, the adapter is fetched uncloned and copied by
        /// CloneItem. Clones of its templates are then appended to the copy's PlateTemplates list.
        /// </summary>
        public PlateAdapter GetPlateAdapter(Guid id, bool cloneEntity = true)
        {
            if (!cloneEntity)
            {
                return GetItem(id, cloneEntity);
            }

            PlateAdapter pa = GetItem(id, false);
            if (pa == null)
            {
                return null;
            }

            PlateAdapter returnValue = CloneItem(pa);
            foreach (PlateTemplate pt in pa.PlateTemplates)
            {
                returnValue.PlateTemplates.Add(SerializationMethods.CloneEntity<PlateTemplate>(pt, KnownTypes));
            }

            return returnValue;
        }

        public IEnumerable<PlateAdapter> GetAllPlateAdapters(bool cloneEntity = true)
        {
            if (cloneEntity == false)
            {
                return GetAllItems(cloneEntity);
            }

            List<PlateAdapter> returnValue = new List<PlateAdapter>();
            // Adapters whose PlateTemplates is null keep whatever CloneItem produced. The others
            // get a fresh list of cloned templates.
            foreach (PlateAdapter plateadapter in GetDictionary().Values)
            {
                var clonedAdapter = CloneItem(plateadapter);
                if (plateadapter.PlateTemplates != null)
                {
                    clonedAdapter.PlateTemplates = new List<PlateTemplate>();
                    foreach (var plateTemplate in plateadapter.PlateTemplates)
                    {
                        clonedAdapter.PlateTemplates.Add(SerializationMethods.CloneEntity<PlateTemplate>(plateTemplate, KnownTypes));
                    }
                }

                returnValue.Add(clonedAdapter);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the TrayZHeight of the first adapter with a matching Number, looked up without
        /// cloning. An unknown number throws ArgumentOutOfRangeException naming the parameter.
        /// </summary>
        public decimal GetTrayZHight(int number)
        {
            var adapter = GetItem(s => s.Number == number, false);
            if (adapter != null)
            {
                return adapter.TrayZHeight;
            }

            throw new ArgumentOutOfRangeException(nameof(number));
        }
    }
}
