/*
 * Drives ProjectConversionService.UploadConvertedProject with hand-built converted projects, then
 * reads back what was stored through the folder, configuration storage and tagging services.
 * Helpers build steps, flows and connections, and ReadFlow deserializes a stored flow by its id.
 * The first test checks the new folder, the stored flows and forms, tags, input and mapping
 * conversion, placeholders for unknown step types and renaming of connection paths. The second
 * test expects the converter class declared here to take over the "Legacy.Timer" step type. The
 * constructor sets the current user context, and xUnit runs it again for every test.
 */
using System;
using System.IO;
using System.Linq;
using TorveNor.Design.ConfigurationStorage;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.CoreSteps.StandardSteps;
using TorveNor.Design.Flow.Mapping.InputImpl;
using TorveNor.Design.Flow.StepImplementations;
using TorveNor.ProjectConversion;
using TorveNor.ServiceLayer.Services.ConfigurationStorage;
using TorveNor.ServiceLayer.Services.Folder;
using TorveNor.ServiceLayer.Services.Tagging;
using TorveNor.ServiceLayer.Utilities;
using TorveNor.Utilities;
using Xunit;

namespace TorveNor.Tests
{
    /// <summary>A converter that another module would hand in for its own step type.</summary>
    public class LegacyTimerConverter : IStepConverter
    {
        /// <summary>
        /// Ignores both arguments and always returns a placeholder step with a single "Elapsed"
        /// outcome that carries no data.
        /// </summary>
        public FlowStep ConvertStep(ConversionData allConversionData, ConvertedStep stepToConvert)
        {
            return new FlowStep(new PlaceholderStep { Outcomes = new[] { new PlaceholderOutcome("Elapsed", new PlaceholderData[0]) } });
        }

        /// <summary>
        /// This type name must equal a step's FullTypeName for the second test to see this
        /// converter's step in place of a generic placeholder.
        /// </summary>
        public string GetTypeICanConvertFrom()
        {
            return "Legacy.Timer";
        }

        /// <summary>
        /// Only "timeout" is renamed; every other path passes through unchanged. For example, the
        /// t→u connection "timeout" becomes "Elapsed", while "other" stays "other".
        /// </summary>
        public string ConvertPath(string originalPath)
        {
            return originalPath == "timeout" ? "Elapsed" : originalPath;
        }
    }

    public class ProjectConversionServiceTests
    {
        /// <summary>
        /// Every service call and read in these tests goes through this one signed-in context,
        /// which the constructor also makes current.
        /// </summary>
        private readonly AbstractUserContext _user = new SignedInUserContext("converter");

        public ProjectConversionServiceTests()
        {
            UserContextHolder.SetCurrent(_user);
        }

        /// <summary>
        /// Every step is placed at (10, 20), and each outcome carries one string data item named
        /// "Note". With no outcomes given, OutcomeData is an empty array.
        /// </summary>
        private static ConvertedStep Step(string id, string typeName, params string[] outcomes)
        {
            return new ConvertedStep
            {
                UniqueStepIdForConnections = id,
                StepName = "Step " + id,
                FullTypeName = typeName,
                X = 10,
                Y = 20,
                OutcomeData = outcomes.Select(o => new StepOutcome { PathName = o, OutcomeData = new[] { new DataDefinition { Name = "Note", FullTypeName = "System.String" } } }).ToArray()
            };
        }

        /// <summary>
        /// The name is "Flow " plus the id, so a null id gives "Flow " with a trailing space, which
        /// the first test looks for. The single tag is "tag-" plus the id.
        /// </summary>
        private static ConvertedFlow Flow(string id, ConvertedStep[] steps, params ConvertedConnection[] connections)
        {
            return new ConvertedFlow { FlowId = id, FlowName = "Flow " + id, Tags = new[] { "tag-" + id }, InputData = new DataDefinition[0], Steps = steps, Connections = connections };
        }

        private static ConvertedConnection Connect(string source, string path, string target)
        {
            return new ConvertedConnection { SourceStepId = source, PathName = path, TargetStepId = target };
        }

        /// <summary>
        /// Takes the stored entity id, which for flows with an id is the FlowId, as the reads of
        /// "conv-main" and "conv-custom" rely on.
        /// </summary>
        private Flow ReadFlow(string id)
        {
            return (Flow)ObjectGraphSerializer.Deserialize(ConfigurationStorageService.Instance.GetByID(_user, id).GetData(false));
        }

        [Fact]
        public void UploadStoresTheProjectInANewFolder()
        {
            var main = Flow("conv-main", new[] { Step("s1", typeof(RegexStep).FullName), Step("s2", "Legacy.Approval", "Approved", "Rejected") },
                Connect("s1", "DONE", "s2"), Connect("s2", "rejected", "s1"));
            // Text is a nullable string, while Order has a legacy type that the test expects to be
            // dropped with a warning on standard error.
            main.InputData = new[] { new DataDefinition { Name = "Text", FullTypeName = "System.String", CanBeNull = true }, new DataDefinition { Name = "Order", FullTypeName = "Legacy.Order" } };
            main.Steps[0].InputData = new[] { new StepInput { Name = "Input", MappingType = InputMappingType.SelectValue, SelectValuePathName = "Text" } };
            main.Steps[1].InputData = new[] { new StepInput { Name = "Approver", MappingType = InputMappingType.Constant, ConstantValue = "boss" } };
            // The second flow has a null id and no steps. The form carries two raw bytes and one
            // tag, which should be stored unchanged.
            var project = new ConvertedProject
            {
                ProjectName = "Conversion test",
                Flows = new[] { main, Flow(null, new ConvertedStep[0]) },
                Forms = new[] { new ConvertedForm { FormId = "old", FormName = "Entry", FormData = new byte[] { 1, 2 }, Tags = new[] { "ui" } } }
            };

            // Standard error is captured only to read the unconverted-input warning, and it is
            // restored in finally even if the upload throws.
            var log = new StringWriter();
            TextWriter standardError = Console.Error;
            Console.SetError(log);
            ConversionResult result;
            try
            {
                result = new ProjectConversionService().UploadConvertedProject(_user, project);
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Equal("Conversion test", FolderService.Instance.GetByID(_user, result.NewProjectId).FolderName);
            // Converted flow names come back in input order, including the unnamed flow's "Flow ".
            Assert.Equal(new[] { "Flow conv-main", "Flow " }, result.ConvertedFlows);
            Assert.Equal(new[] { "Entry" }, result.ConvertedForms);
            Assert.Empty(result.ConvertedRules);
            // No temporary working folder may be left behind after the upload.
            Assert.DoesNotContain(FolderService.Instance.GetAllFolders(_user), f => f.FolderName == "Temporary Conversion Work");

            EntityHeaderData[] stored = FolderService.Instance.GetAllEntities(_user, result.NewProjectId);
            // Three entities are expected: the two flows and the one form.
            Assert.Equal(3, stored.Length);
            ElementRegistration form = ConfigurationStorageService.Instance.GetByID(_user, stored.Single(e => e.EntityName == "Entry").Id);
            Assert.Equal(new byte[] { 1, 2 }, form.GetData(false));
            Assert.Equal(new[] { "ui" }, TaggingService.Instance.GetTags(form.ComponentRegistrationId));
            Assert.Equal(new[] { "tag-conv-main" }, TaggingService.Instance.GetTags("conv-main"));
            // A flow uploaded with a null id should still be stored with a generated, non-empty
            // id.
            Assert.False(string.IsNullOrEmpty(ReadFlow(stored.Single(e => e.EntityName == "Flow ").Id).Id));

            Flow flow = ReadFlow("conv-main");
            Assert.Equal("Text", flow.Input.Single().Name);
            Assert.Contains("Flow input Order of type Legacy.Order was not converted", log.ToString());
            Assert.Equal(new[] { "Step s1", "Step s2" }, flow.Steps.Select(s => s.Name));
            Assert.IsType<RegexStep>(flow.Steps[0].WrappedStep);
            // A SelectValue input becomes a SelectValueInputMapping whose DataPath is the selected
            // flow input name.
            Assert.Equal("Text", Assert.IsType<SelectValueInputMapping>(flow.Steps[0].InputMappings.Single()).DataPath);
            Assert.Equal("boss", Assert.IsType<ConstantInputMapping>(flow.Steps[1].InputMappings.Single()).Value);
            var placeholder = Assert.IsType<PlaceholderStep>(flow.Steps[1].WrappedStep);
            Assert.Equal(new[] { "Approved", "Rejected" }, placeholder.Outcomes.Select(o => o.Name));
            // The "System.String" type name of the outcome data resolves to the native string
            // type.
            Assert.Equal(typeof(string), placeholder.Outcomes[0].Data.Single().DataType.GetNativeType());
            Assert.Equal(new[] { "Done", "Rejected" }, flow.Connections.Select(c => c.PathName));
            // Connections must point at the converted steps' own ids, not at the source ids such
            // as "s1".
            Assert.Equal(flow.Steps[0].Id, flow.Connections[0].SourceStepId);
            // Positions carry over from the converted step.
            Assert.Equal(10, flow.Steps[1].X);
        }

        [Fact]
        public void ACustomConverterTakesOverItsStepTypeAndPaths()
        {
            // t should be built by the custom converter. u is an unknown type whose only outcome
            // is "Done", so its "other" path matches no outcome and is expected to stay as
            // written.
            var project = new ConvertedProject
            {
                ProjectName = "Custom converter",
                Flows = new[] { Flow("conv-custom", new[] { Step("t", "Legacy.Timer"), Step("u", "Legacy.Unknown", "Done") }, Connect("t", "timeout", "u"), Connect("u", "other", "t")) },
                Forms = new ConvertedForm[0]
            };

            new ProjectConversionService().UploadConvertedProject(_user, project);

            Flow flow = ReadFlow("conv-custom");
            Assert.Equal("Step t", flow.Steps[0].Name);
            // The step keeps the name from ConvertedStep even though the custom converter created
            // the wrapped step.
            Assert.Equal("Elapsed", ((PlaceholderStep)flow.Steps[0].WrappedStep).Outcomes.Single().Name);
            Assert.Equal(new[] { "Elapsed", "other" }, flow.Connections.Select(c => c.PathName));
        }
    }
}
