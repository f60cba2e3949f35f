// Stand-in for the TorveNor platform's configuration storage: element registrations (flows, forms,
// rules) and their data, kept in the in-memory store of DynamicORM.
using TorveNor.Data.ORMapper;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.Mapping;
using TorveNor.ServiceLayer.Utilities;
using TorveNor.Utilities;

namespace TorveNor.Design.ConfigurationStorage
{
    /// <summary>A designer element stored in a folder, with its configuration data.</summary>
    [ORMEntity("element_registration", KeyProperty = nameof(ComponentRegistrationId))]
    public class ElementRegistration
    {
        private byte[] _data;
        internal string ShortName;

        public string ComponentRegistrationId { get; set; }

        public string EntityName { get; set; }

        public string EntityFolderID { get; set; }

        public string ClassName { get; set; }

        public bool Deleted { get; set; }

        public bool HasConfiguratonData { get; set; }

        public AbstractEntityExtensionData ExtensionData { get; set; }

        public DataDescription[] InputData { get; set; }

        public OutcomeScenarioData[] OutcomeData { get; set; }

        /// <summary>Flow, Form or Rule.</summary>
        public string GetEntityShortName()
        {
            return ShortName;
        }

        public void SetData(byte[] data)
        {
            _data = data;
            HasConfiguratonData = data != null;
        }

        public byte[] GetData(bool refresh)
        {
            return _data;
        }

        /// <summary>A member-wise copy.</summary>
        public object CloneData()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>The behavior type of a designer project's root folder.</summary>
    public class DesignerProjectFolder
    {
    }
}

namespace TorveNor.ServiceLayer.Services.ConfigurationStorage
{
    using TorveNor.Design.ConfigurationStorage;

    public class ConfigurationStorageService
    {
        public static readonly ConfigurationStorageService Instance = new ConfigurationStorageService();

        private readonly DynamicORM _orm = new DynamicORM();

        public string CreateFlowWithId(AbstractUserContext user, string id, string folderId, string name)
        {
            return Create(id, folderId, name, "Flow", typeof(Flow).FullName);
        }

        public string CreateForm(AbstractUserContext user, string folderId, string name)
        {
            return Create(SequentialGuid.NewGuid().ToString(), folderId, name, "Form", null);
        }

        public string CreateRuleWithId(AbstractUserContext user, string id, string folderId, string name)
        {
            return Create(id, folderId, name, "Rule", typeof(Rule).FullName);
        }

        private string Create(string id, string folderId, string name, string shortName, string className)
        {
            _orm.Store(new ElementRegistration { ComponentRegistrationId = id, EntityFolderID = folderId, EntityName = name, ClassName = className, ShortName = shortName });
            return id;
        }

        public ElementRegistration GetByID(AbstractUserContext user, string id)
        {
            return (ElementRegistration)_orm.Fetch(typeof(ElementRegistration), id);
        }

        public void Save(AbstractUserContext user, ElementRegistration registration)
        {
            _orm.Store(registration);
        }
    }
}
