// Stand-in for the phone system's API: PhoneSystem.Root, an in-memory store with one lock that raises
// Inserted/Updated/Deleted after each change. It is filled from the JSON file named by PBX_CONFIG.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TCX.Configuration
{
    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string entityName, object confObject, int recId)
        {
            EntityName = entityName;
            ConfObject = confObject;
            RecID = recId;
        }
        public string EntityName { get; }
        public object ConfObject { get; }
        public int RecID { get; }
    }

    public interface IPhoneSystem
    {
        string GetParameterValue(string name);
        event NotificationEventHandler Inserted;
        event NotificationEventHandler Updated;
        event NotificationEventHandler Deleted;
        Statistics CreateStatistics(string name, string key);
        Tenant GetTenant();
        DN GetDNByNumber(string number);
    }

    public class PhoneSystem : IPhoneSystem
    {
        static readonly object RootLock = new();
        static PhoneSystem _root;
        static ApplicationConfiguration _configuration;

        readonly object _lock = new();
        readonly SortedDictionary<int, ConfigurationObject> _objects = new();
        readonly Tenant _tenant;
        int _lastId;

        internal PhoneSystem() { _tenant = new Tenant(this); }

        public static PhoneSystem Root => Loaded().root;

        internal static (PhoneSystem root, ApplicationConfiguration configuration) Loaded()
        {
            lock (RootLock)
            {
                if (_root == null)
                    (_root, _configuration) = ConfigLoader.Load(Environment.GetEnvironmentVariable("PBX_CONFIG"));
                return (_root, _configuration);
            }
        }

        /// <summary>Drops Root and ApplicationConfiguration.Instance; the next access reloads PBX_CONFIG.</summary>
        public static void ResetRoot()
        {
            lock (RootLock)
            {
                _root = null;
                _configuration = null;
            }
        }

        public event NotificationEventHandler Inserted;
        public event NotificationEventHandler Updated;
        public event NotificationEventHandler Deleted;

        void Raise(NotificationEventHandler handler, NotificationEventArgs e)
        {
            if (handler == null)
                return;
            foreach (NotificationEventHandler h in handler.GetInvocationList())
            {
                try
                {
                    h(this, e);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"PhoneSystem: a {e.EntityName} notification handler failed: {ex}");
                }
            }
        }

        internal T[] Read<T>(Func<T, bool> filter) where T : ConfigurationObject
        {
            lock (_lock)
            {
                return _objects.Values.OfType<T>().Where(filter).Select(x => (T)x.Copy()).ToArray();
            }
        }

        internal void Add(ConfigurationObject obj)
        {
            lock (_lock)
            {
                obj.ID = ++_lastId;
                obj.Owner = this;
                _objects.Add(obj.ID, obj);
            }
        }

        /// <summary>
        /// Changes the first stored T that matches, or, when none does and create is given, stores a new one;
        /// then raises Updated or Inserted with a copy.
        /// </summary>
        void Change<T>(Func<T, bool> match, Func<T> create, Action<T> change) where T : ConfigurationObject
        {
            NotificationEventArgs e;
            bool inserted;
            lock (_lock)
            {
                var obj = _objects.Values.OfType<T>().FirstOrDefault(match);
                inserted = obj == null;
                if (inserted)
                {
                    if (create == null)
                        throw new InvalidOperationException($"No such {typeof(T).Name} in the phone system");
                    obj = create();
                    Add(obj);
                }
                change(obj);
                e = new NotificationEventArgs(obj.EntityName, obj.Copy(), obj.ID);
            }
            Raise(inserted ? Inserted : Updated, e);
        }

        void Remove<T>(Func<T, bool> match) where T : ConfigurationObject
        {
            T obj;
            lock (_lock)
            {
                obj = _objects.Values.OfType<T>().FirstOrDefault(match);
                if (obj == null)
                    return;
                _objects.Remove(obj.ID);
            }
            Raise(Deleted, new NotificationEventArgs(obj.EntityName, obj, obj.ID));
        }

        /// <summary>Stores a new object (ID 0, which then gets its ID) or writes an existing one back by ID.</summary>
        internal void Save(ConfigurationObject obj)
        {
            if (obj.ID == 0)
            {
                Change<ConfigurationObject>(x => false, () => obj.Copy(), x => obj.ID = x.ID);
                return;
            }
            lock (_lock)
            {
                if (!_objects.ContainsKey(obj.ID))
                    throw new InvalidOperationException($"{obj.EntityName} {obj.ID} does not exist");
                _objects[obj.ID] = obj.Copy();
            }
            Raise(Updated, new NotificationEventArgs(obj.EntityName, obj.Copy(), obj.ID));
        }

        public string GetParameterValue(string name) =>
            Read<Parameter>(x => x.Name == name).FirstOrDefault()?.Value;

        public void SetParameter(string name, string value) =>
            Change<Parameter>(x => x.Name == name, () => new Parameter { Name = name, Description = "" }, x => x.Value = value);

        public void SetParameter(string name, string value, ParameterType type, string description) =>
            Change<Parameter>(x => x.Name == name, () => new Parameter { Name = name }, x =>
            {
                x.Value = value;
                x.Type = type;
                x.Description = description;
            });

        public void DeleteParameter(string name) => Remove<Parameter>(x => x.Name == name);

        public T GetByID<T>(int id) where T : class => Read<ConfigurationObject>(x => x.ID == id).FirstOrDefault() as T;

        public Tenant GetTenant() => _tenant;

        public DN GetDNByNumber(string number) => Read<DN>(x => x.Number == number).FirstOrDefault();

        public ExternalLine[] GetExternalLines() => Read<ExternalLine>(x => true);

        public void SetDNProperty(string number, string name, string value) =>
            Change<DN>(x => x.Number == number, null, x => x.Properties[name] = value);

        public void SetTenantProperty(string name, string value) =>
            Change<TenantProperty>(x => x.Name == name, () => new TenantProperty { Name = name }, x => x.Value = value);

        public void DeletePhoneBookEntry(int id) => Remove<PhoneBookEntry>(x => x.ID == id);

        public PromptSet[] GetPromptSets() => Read<PromptSet>(x => true);

        public PromptSet CreatePromptSet(string name, string folder, string languageCode, string cultureCode) =>
            new PromptSet { Owner = this, PromptSetName = name, Folder = folder, LanguageCode = languageCode, CultureCode = cultureCode };

        public Statistics CreateStatistics(string name, string key) =>
            Read<Statistics>(x => x.SetName == name && x.Key == key).FirstOrDefault() ?? new Statistics { SetName = name, Key = key };

        public Statistics[] InitializeStatistics(string name) => Read<Statistics>(x => x.SetName == name);

        public ActiveConnection AddConnection(string dnNumber, string externalParty, bool isInbound, ConnectionStatus status)
        {
            ActiveConnection added = null;
            Change<ActiveConnection>(x => false, () => new ActiveConnection
            {
                DN = GetDNByNumber(dnNumber),
                ExternalParty = externalParty ?? "",
                IsInbound = isInbound,
                Status = status,
            }, x =>
            {
                x.CallConnectionID = x.ID;
                added = (ActiveConnection)x.Copy();
            });
            return added;
        }

        /// <summary>Merges the pairs into the stored connection with the same ID.</summary>
        public void AttachConnectionData(ActiveConnection connection, IDictionary<string, string> data) =>
            Change<ActiveConnection>(x => x.ID == connection.ID, null, x =>
            {
                foreach (var pair in data)
                    x.Data[pair.Key] = pair.Value;
            });
    }
}
