/*
 * Tests DecisionsUtilitySteps.CloneDesignerProject against the in-memory platform. Each test
 * builds a root project folder holding forms and flows, clones it, then finds the copy by its
 * expected name and checks the copied registrations. The constructor signs the user in on the
 * current thread and creates the folder, so every test starts with its own project even though the
 * folder and storage services are shared singletons. Flows are stored as ObjectGraphSerializer
 * bytes holding one registration step per target id, and Targets reads those ids back, so a test
 * can see whether a copied flow points at copied or original elements.
 */
using System;
using System.Linq;
using TorveNor.Design.ConfigurationStorage;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.CoreSteps;
using TorveNor.ServiceLayer.Services.ConfigurationStorage;
using TorveNor.ServiceLayer.Services.Folder;
using TorveNor.ServiceLayer.Utilities;
using TorveNor.Utilities;
using Xunit;

namespace TorveNor.Tests
{
    public class CloneDesignerProjectTests
    {
        private readonly AbstractUserContext _user = new SignedInUserContext("cloner");
        private readonly ConfigurationStorageService _storage = ConfigurationStorageService.Instance;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder id, and its
        /// copy's name "Copy of Project &lt;id&gt;" cannot clash with another test's copy in the
        /// shared store.
        /// </summary>
        private readonly string _folderId = Guid.NewGuid().ToString();

        public CloneDesignerProjectTests()
        {
            // The current user is kept per thread and must be set before cloning; NoUserIsRefused
            // clears it again to check the refusal.
            UserContextHolder.SetCurrent(_user);
            FolderService.Instance.CreateRootFolder(_user, _folderId, "Project " + _folderId, typeof(DesignerProjectFolder).FullName);
        }

        private string AddFlow(string name, params string[] targets)
        {
            // Each target becomes one registration step pointing at that id; the id need not
            // belong to any stored element, as the "outside-the-folder" target shows.
            var flow = new Flow(name) { Id = Guid.NewGuid().ToString() };
            foreach (string target in targets)
            {
                var step = new ElementRegistrationStepBase();
                step.SetRegistrationIdWithoutRefresh(target);
                flow.AddStep(new FlowStep(step));
            }
            // The registration is created first and filled in afterwards: the serialized flow is
            // set as its data and saved again, so the stored bytes are what Targets later reads.
            string id = _storage.CreateFlowWithId(_user, flow.Id, _folderId, name);
            ElementRegistration registration = _storage.GetByID(_user, id);
            registration.SetData(ObjectGraphSerializer.Serialize(flow));
            _storage.Save(_user, registration);
            return id;
        }

        private Folder Copy()
        {
            // Single fails the test if the clone made no folder of this name, or more than one.
            return FolderService.Instance.GetAllFolders(_user).Single(f => f.FolderName == "Copy of Project " + _folderId);
        }

        private ElementRegistration[] CopiedRegistrations()
        {
            // GetAllEntities lists what lies directly in the copy; each id is then looked up again
            // to get the full registration.
            return FolderService.Instance.GetAllEntities(_user, Copy().FolderID).Select(e => _storage.GetByID(_user, e.Id)).ToArray();
        }

        private string[] Targets(ElementRegistration flow)
        {
            // The cast holds only because AddFlow adds nothing but registration steps.
            return ((Flow)ObjectGraphSerializer.Deserialize(flow.GetData(false))).Steps.Select(s => ((ElementRegistrationStepBase)s.WrappedStep).RegistrationId).ToArray();
        }

        [Fact]
        public void CloneCopiesTheFolderBesideTheOriginal()
        {
            string form = _storage.CreateForm(_user, _folderId, "Entry");
            _storage.GetByID(_user, form).SetData(new byte[] { 7 });
            AddFlow("Main");

            new DecisionsUtilitySteps().CloneDesignerProject(_folderId, true);

            // A null parent id means the copy is a root folder, like the original.
            Assert.Null(Copy().EntityFolderID);
            ElementRegistration[] copies = CopiedRegistrations();
            Assert.Equal(new[] { "Entry Copy", "Main Copy" }, copies.Select(c => c.EntityName).OrderBy(n => n));
            // The form's single data byte, 7, must come through the copy unchanged.
            Assert.Equal(new byte[] { 7 }, copies.Single(c => c.EntityName == "Entry Copy").GetData(false));
            Assert.Equal("Main", ((Flow)ObjectGraphSerializer.Deserialize(copies.Single(c => c.EntityName == "Main Copy").GetData(false))).Name);
            // The original folder still holds its form and flow after cloning.
            Assert.Equal(2, FolderService.Instance.GetAllEntities(_user, _folderId).Length);
        }

        [Fact]
        public void ASharedNameAndClassGetsANumberedSuffix()
        {
            // Three forms share both name and class, so one copy keeps the plain "Entry Copy" and
            // the others get [0] and [1]; the flow, also named Entry, is of another class and gets
            // "Entry Copy" with no number.
            _storage.CreateForm(_user, _folderId, "Entry");
            _storage.CreateForm(_user, _folderId, "Entry");
            _storage.CreateForm(_user, _folderId, "Entry");
            AddFlow("Entry");

            new DecisionsUtilitySteps().CloneDesignerProject(_folderId, false);

            ElementRegistration[] copies = CopiedRegistrations();
            Assert.Equal(new[] { "Entry Copy", "Entry Copy [0]", "Entry Copy [1]" }, copies.Where(c => c.GetEntityShortName() == "Form").Select(c => c.EntityName).OrderBy(n => n));
            Assert.Equal("Entry Copy", copies.Single(c => c.GetEntityShortName() == "Flow").EntityName);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CopiedFlowsPointAtCopiesOnlyWhenAsked(bool updateReferences)
        {
            string sub = AddFlow("Sub");
            // Main points at Sub, which is inside the folder and so gets a copy, and at an id
            // outside the folder, which has none.
            AddFlow("Main", sub, "outside-the-folder");

            new DecisionsUtilitySteps().CloneDesignerProject(_folderId, updateReferences);

            ElementRegistration[] copies = CopiedRegistrations();
            string subCopy = copies.Single(c => c.EntityName == "Sub Copy").ComponentRegistrationId;
            // With updateReferences true the copied Main points at Sub's copy, otherwise at the
            // original Sub; the outside id stays the same either way.
            Assert.Equal(new[] { updateReferences ? subCopy : sub, "outside-the-folder" }, Targets(copies.Single(c => c.EntityName == "Main Copy")));
            // The original Main keeps its old targets in both cases.
            Assert.Equal(new[] { sub, "outside-the-folder" }, Targets(_storage.GetByID(_user, FolderService.Instance.GetAllEntities(_user, _folderId).Single(e => e.EntityName == "Main").Id)));
        }

        [Fact]
        public void NoUserIsRefused()
        {
            UserContextHolder.SetCurrent(null);
            // Assert.Throws matches the exact type, so the step must throw a plain Exception, not
            // a subclass, and with exactly this message.
            var error = Assert.Throws<Exception>(() => new DecisionsUtilitySteps().CloneDesignerProject(_folderId, true));
            Assert.Equal("No user present to run this flow step", error.Message);
        }
    }
}
