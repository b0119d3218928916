/*
 * Keeps one container of items in memory and, after each addition, writes the whole container to
 * its file through FilePersistor. Initialize must run first to set the path and revisions.
 * CreateEmptyFiles or Load must then set the container before GetItems or Add, which otherwise
 * meet a null container.
 */
using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// The append-only store of one file: every added item is written at once.
    /// </summary>
    public class ContainerPersistor<TContainer, TItem> where TContainer : PersistenceContainer<TItem>, new()
    {
        private readonly FilePersistor<TContainer> _filePersistor = new FilePersistor<TContainer>();

        /// <summary>
        /// Null until CreateEmptyFiles or Load runs; Load takes the file's revisions and integrity
        /// as they are.
        /// </summary>
        private TContainer _container;

        private int _dataContentRevision;

        private int _dataSchemaRevision;

        public void Initialize(string filePath, bool isDde, int dataContentRevision, int dataSchemaRevision, IEnumerable<Type> knownTypes)
        {
            _dataContentRevision = dataContentRevision;
            _dataSchemaRevision = dataSchemaRevision;
            _filePersistor.Initialize(filePath, isDde, knownTypes);
        }

        public void CreateEmptyFiles(Guid integrity)
        {
            _container = new TContainer
            {
                DataContentRevision = _dataContentRevision,
                DataSchemaRevision = _dataSchemaRevision,
                Integrity = integrity
            };
            _filePersistor.Save(_container);
        }

        public void Load()
        {
            _container = _filePersistor.LoadFromFile();
        }

        /// <summary>
        /// The integrity id in the file on disk now.
        /// </summary>
        public Guid PeekIntegrity()
        {
            // Reads the file anew and leaves the in-memory container untouched.
            return _filePersistor.LoadFromFile().Integrity;
        }

        /// <summary>
        /// The stored instances themselves.
        /// </summary>
        public IEnumerable<TItem> GetItems()
        {
            return _container.ItemList;
        }

        public void Add(TItem item)
        {
            // The item joins the list before the save, so it stays in memory even if the save that
            // follows throws.
            _container.ItemList.Add(item);
            _filePersistor.Save(_container);
        }

        public void Dispose()
        {
            _filePersistor.Dispose();
        }
    }
}
