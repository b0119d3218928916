using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// The entities of one storage file, held in memory by id. Every successful change writes the
    /// whole file at once, stamped with the revisions and the integrity id.
    /// </summary>
    public class EntityPersistor<T> where T : class, IEntity
    {
        private readonly ConcurrentDictionary<Guid, T> _items = new ConcurrentDictionary<Guid, T>();

        private readonly FilePersistor<PersistenceContainer<T>> _filePersistor = new FilePersistor<PersistenceContainer<T>>();

        private int _dataContentRevision;

        private int _dataSchemaRevision;

        public IEnumerable<Type> KnownTypes { get; private set; }

        public bool IsDde { get; private set; }

        public Guid Integrity { get; private set; }

        /// <summary>
        /// Only sets up; the store is loaded or created afterwards.
        /// </summary>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, bool isDde, int dataContentRevision, int dataSchemaRevision)
        {
            KnownTypes = new List<Type>(knownTypes);
            IsDde = isDde;
            _dataContentRevision = dataContentRevision;
            _dataSchemaRevision = dataSchemaRevision;
            _filePersistor.Initialize(filePath, isDde, KnownTypes);
        }

        /// <summary>
        /// An existing file must load or this throws; a missing file is created empty.
        /// </summary>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, int dataContentRevision, int dataSchemaRevision, bool isDde, Guid integrity)
        {
            Initialize(filePath, knownTypes, dataContentRevision, dataSchemaRevision, isDde, integrity, null);
        }

        /// <summary>
        /// An existing file must load or this throws; a missing file is created from the default
        /// content, a serialized container, stamped with the integrity id.
        /// </summary>
        public void Initialize(string filePath, IEnumerable<Type> knownTypes, int dataContentRevision, int dataSchemaRevision, bool isDde, Guid integrity, string defaultContentAsUtf8String)
        {
            Initialize(filePath, knownTypes, isDde, dataContentRevision, dataSchemaRevision);
            if (File.Exists(filePath))
            {
                if (!Load())
                {
                    throw new Exception("File corrupted");
                }
            }
            else if (defaultContentAsUtf8String == null)
            {
                SetDefault(new List<T>(), integrity);
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(defaultContentAsUtf8String)))
                {
                    var serializer = SerializationMethods.GetDataContractSerializer<PersistenceContainer<T>>(KnownTypes, null);
                    SetDefault(((PersistenceContainer<T>)serializer.ReadObject(stream)).ItemList, integrity);
                }
            }
        }

        /// <summary>
        /// False when the file is missing or cannot be read; a file of a higher revision throws.
        /// </summary>
        public bool Load()
        {
            PersistenceContainer<T> container;
            try
            {
                container = _filePersistor.LoadFromFile();
            }
            catch (Exception)
            {
                return false;
            }

            if (container.DataContentRevision > _dataContentRevision)
            {
                throw new Exception("Datacontextversion is higher than supported.");
            }
            else if (container.DataSchemaRevision > _dataSchemaRevision)
            {
                throw new Exception("Dataschemaversion is higher than supported.");
            }

            Integrity = container.Integrity;
            SetItems(container.ItemList);
            return true;
        }

        /// <summary>
        /// Replaces everything and writes.
        /// </summary>
        public void SetAllItems(IEnumerable<T> items)
        {
            SetItems(items);
            Save();
        }

        public void SetDefault(IEnumerable<T> items, Guid integrity)
        {
            Integrity = integrity;
            SetAllItems(items);
        }

        public T GetItem(Guid id, bool clone)
        {
            T item;
            if (_items.TryGetValue(id, out item) && clone)
            {
                return CloneItem(item);
            }

            return item;
        }

        public T GetItem(Func<T, bool> predicate, bool clone)
        {
            return GetItems(predicate, clone).FirstOrDefault();
        }

        public IEnumerable<T> GetItems(Func<T, bool> predicate, bool clone)
        {
            return _items.Values.Where(predicate).Select(item => clone ? CloneItem(item) : item).ToList();
        }

        public IEnumerable<T> GetAllItems(bool clone)
        {
            return GetItems(item => true, clone);
        }

        public bool IsAny(Func<T, bool> predicate)
        {
            return _items.Values.Any(predicate);
        }

        /// <summary>
        /// The live dictionary of the stored instances.
        /// </summary>
        public ConcurrentDictionary<Guid, T> GetDictionary()
        {
            return _items;
        }

        public T CloneItem(T item)
        {
            return item.CloneEntity(KnownTypes);
        }

        /// <summary>
        /// Stores the given instance; false when its id is taken.
        /// </summary>
        public bool Add(T item)
        {
            if (!_items.TryAdd(item.Id, item))
            {
                return false;
            }

            Save();
            return true;
        }

        public bool Remove(Guid id)
        {
            T item;
            if (!_items.TryRemove(id, out item))
            {
                return false;
            }

            Save();
            return true;
        }

        public void Remove(IEnumerable<Guid> ids)
        {
            RemoveAndAdd(ids, new List<T>());
        }

        /// <summary>
        /// Stores the given instance in place of the one with its id.
        /// </summary>
        public void RemoveAndAdd(T item)
        {
            RemoveAndAdd(new List<Guid>(), new[] { item });
        }

        public void RemoveAndAdd(IEnumerable<Guid> toRemove, IEnumerable<T> toAdd)
        {
            T removed;
            bool changed = false;
            foreach (Guid id in toRemove)
            {
                changed |= _items.TryRemove(id, out removed);
            }

            foreach (T item in toAdd)
            {
                _items[item.Id] = item;
                changed = true;
            }

            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// Writes all items to another file.
        /// </summary>
        public void Export(string path)
        {
            Export(path, _items.Values);
        }

        /// <summary>
        /// Writes the given items to another file.
        /// </summary>
        public void Export(string path, IEnumerable<T> items)
        {
            var exportPersistor = new FilePersistor<PersistenceContainer<T>>();
            exportPersistor.Initialize(path, IsDde, KnownTypes);
            exportPersistor.Save(CreateContainer(items));
            exportPersistor.Dispose();
        }

        public void Dispose()
        {
            _filePersistor.Dispose();
        }

        private void SetItems(IEnumerable<T> items)
        {
            _items.Clear();
            foreach (T item in items)
            {
                _items[item.Id] = item;
            }
        }

        private void Save()
        {
            _filePersistor.Save(CreateContainer(_items.Values));
        }

        private PersistenceContainer<T> CreateContainer(IEnumerable<T> items)
        {
            return new PersistenceContainer<T>
            {
                ItemList = new ConcurrentBag<T>(items),
                DataContentRevision = _dataContentRevision,
                DataSchemaRevision = _dataSchemaRevision,
                Integrity = Integrity
            };
        }
    }
}
