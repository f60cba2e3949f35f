// Stand-in for the TorveNor platform's service layer: module start, folders with their permissions, and
// tags, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using TorveNor.Data.ORMapper;
using TorveNor.Design.ConfigurationStorage;
using TorveNor.ServiceLayer.Utilities;

namespace TorveNor.ServiceLayer
{
    /// <summary>The platform calls Initialize once on each of a module's initializers when it loads the module.</summary>
    public interface IInitializable
    {
        void Initialize();
    }
}

namespace TorveNor.ServiceLayer.Services.Folder
{
    [ORMEntity("folder", KeyProperty = nameof(FolderID))]
    public class Folder
    {
        public string FolderID { get; set; }

        public string EntityName { get; set; }

        public string FolderName
        {
            get { return EntityName; }
        }

        public string FolderBehaviorType { get; set; }

        /// <summary>The parent folder's id; null for a root folder.</summary>
        public string EntityFolderID { get; set; }
    }

    [Flags]
    public enum FolderPermission
    {
        None = 0,
        CanAdd = 1,
        All = CanAdd
    }

    /// <summary>An entity found in a folder: its id, name and type.</summary>
    public class EntityHeaderData
    {
        public string Id { get; set; }

        public string EntityName { get; set; }

        public string TypeName { get; set; }
    }

    public class FolderNotFoundException : Exception
    {
        public FolderNotFoundException(string message) : base(message) { }

        public string FolderID { get; set; }
    }

    /// <summary>Folders in the shared store. The account that created or saved a folder has every permission on it.</summary>
    public class FolderService
    {
        public static readonly FolderService Instance = new FolderService();

        private readonly DynamicORM _orm = new DynamicORM();
        private readonly Dictionary<string, HashSet<string>> _accountsByFolder = new Dictionary<string, HashSet<string>>();

        public string CreateRootFolder(AbstractUserContext user, string folderId, string name, string folderBehaviorType)
        {
            Save(user, new Folder { FolderID = folderId, EntityName = name, FolderBehaviorType = folderBehaviorType });
            return folderId;
        }

        public void Save(AbstractUserContext user, Folder folder)
        {
            _orm.Store(folder);
            lock (_accountsByFolder)
            {
                if (!_accountsByFolder.TryGetValue(folder.FolderID, out var accounts))
                    _accountsByFolder[folder.FolderID] = accounts = new HashSet<string>();
                accounts.Add(user.GetAccount().AccountID);
            }
        }

        /// <summary>Gives null for a missing id.</summary>
        public Folder GetByID(AbstractUserContext user, string folderId)
        {
            return (Folder)_orm.Fetch(typeof(Folder), folderId);
        }

        public Folder[] GetAllFolders(AbstractUserContext user)
        {
            return _orm.All<Folder>().ToArray();
        }

        /// <summary>What lies directly in the folder: its registrations and subfolders.</summary>
        public EntityHeaderData[] GetAllEntities(AbstractUserContext user, string folderId)
        {
            return _orm.All<ElementRegistration>().Where(r => r.EntityFolderID == folderId)
                .Select(r => new EntityHeaderData { Id = r.ComponentRegistrationId, EntityName = r.EntityName, TypeName = typeof(ElementRegistration).FullName })
                .Concat(_orm.All<Folder>().Where(f => f.EntityFolderID == folderId)
                .Select(f => new EntityHeaderData { Id = f.FolderID, EntityName = f.EntityName, TypeName = typeof(Folder).FullName }))
                .ToArray();
        }

        public FolderPermission GetAccountEffectivePermission(AbstractUserContext user, string folderId, string accountId)
        {
            lock (_accountsByFolder)
                return _accountsByFolder.TryGetValue(folderId, out var accounts) && accounts.Contains(accountId) ? FolderPermission.All : FolderPermission.None;
        }

        /// <summary>Removes the folder and the registrations it holds.</summary>
        public void DeleteFolder(AbstractUserContext user, string folderId, bool logicalDelete)
        {
            foreach (ElementRegistration registration in _orm.All<ElementRegistration>().Where(r => r.EntityFolderID == folderId))
                _orm.Delete(typeof(ElementRegistration), registration.ComponentRegistrationId);
            _orm.Delete(typeof(Folder), folderId);
        }
    }
}

namespace TorveNor.ServiceLayer.Services.Tagging
{
    /// <summary>Keeps each tag by entity id.</summary>
    public class TaggingService
    {
        public static readonly TaggingService Instance = new TaggingService();

        private readonly Dictionary<string, List<string>> _tagsByEntity = new Dictionary<string, List<string>>();

        public void AddTag(AbstractUserContext user, string entityId, string entityTypeName, string entityShortName, string tag)
        {
            lock (_tagsByEntity)
            {
                if (!_tagsByEntity.TryGetValue(entityId, out var tags))
                    _tagsByEntity[entityId] = tags = new List<string>();
                tags.Add(tag);
            }
        }

        public string[] GetTags(string entityId)
        {
            lock (_tagsByEntity)
                return _tagsByEntity.TryGetValue(entityId, out var tags) ? tags.ToArray() : new string[0];
        }
    }
}
