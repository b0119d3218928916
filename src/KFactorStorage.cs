/*
 * Builds on EntityPersistor for KFactor items keyed by Guid and adds a read-only rule: a stored
 * read-only entry is never replaced through AddKFactor or UpdateKFactor.
 */
#region Using Directives

using System;

using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

#endregion

namespace Brimerel.MIP.Platform.FileStorage
{
    public class KFactorStorage : EntityPersistor<KFactor>
    {
        /// <summary>
        /// Silently ignores the call when the stored entry is read-only. Otherwise it clears the
        /// incoming ReadOnly flag, then replaces an existing entry or adds a new one.
        /// </summary>
        public void AddKFactor(KFactor kfactor)
        {
            var current = GetKFactor(kfactor.Id);
            if (current != null)
            {
                if (current.ReadOnly)
                {
                    return;
                }
            }

            kfactor.ReadOnly = false;

            if (current != null)
            {
                if (!current.ReadOnly)
                {
                    RemoveAndAdd(kfactor);
                    return;
                }
            }

            Add(kfactor);
        }

        public KFactor GetKFactor(Guid id)
        {
            return GetItem(id, true);
        }

        public void RemoveKFactor(Guid id)
        {
            Remove(id);
        }

        /// <summary>
        /// Unlike AddKFactor, the incoming ReadOnly flag is kept, and a read-only stored entry
        /// returns false.
        /// </summary>
        public bool UpdateKFactor(KFactor kfactor)
        {
            KFactor current = GetKFactor(kfactor.Id);
            if (current == null)
            {
                Add(kfactor);
            }
            else
            {
                if (current.ReadOnly)
                {
                    return false;
                }

                RemoveAndAdd(kfactor);
            }

            return true;
        }
    }
}
