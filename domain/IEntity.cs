using System;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// A stored entity: the persistence keys every entity on its id.
    /// </summary>
    public interface IEntity
    {
        Guid Id { get; }
    }
}
