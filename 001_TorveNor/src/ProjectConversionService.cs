/*
 * Turns an uploaded ConvertedProject into platform flows, forms and rules inside a new root
 * project folder. UploadConvertedProject first registers a placeholder for every flow and saves
 * every form, so ConversionData holds flow ids and the old-to-new form id map before any step is
 * converted. It then rebuilds each flow: steps come from a registered IStepConverter, from a
 * platform step type, or from a PlaceholderStep, then get their inputs and are reconnected with
 * translated path names. Finally it stores the flows and rules from ConversionData in the project
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using TorveNor.Data.ORMapper;
using TorveNor.Design;
using TorveNor.Design.ConfigurationStorage;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.CoreSteps;
using TorveNor.Design.Flow.Mapping;
using TorveNor.Design.Flow.Mapping.InputImpl;
using TorveNor.Design.Flow.StepImplementations;
using TorveNor.ProjectConversion;
using TorveNor.ServiceLayer.Services.ConfigurationStorage;
using TorveNor.ServiceLayer.Services.Folder;
using TorveNor.ServiceLayer.Services.Tagging;
using TorveNor.ServiceLayer.Utilities;
using TorveNor.Utilities;
using TorveNor.Utilities.Context;

namespace TorveNor
{
    [AutoRegisterService("ProjectConversionService")]
    public class ProjectConversionService : IProjectConversionService
    {
        /// <summary>
        /// Every progress message in this class goes out at warning level; only failed flow inputs
        /// are logged as errors.
        /// </summary>
        private static Log LOG = new Log("Utilities");
        /// <summary>
        /// Requires a non-null project. The FlowId chosen for each flow is written back into
        /// project.Flows, so the caller's object changes. Returns the new project folder id and the
        /// names of what was created.
        /// </summary>
        public ConversionResult UploadConvertedProject(AbstractUserContext user,

           ConvertedProject project)
        {
            LOG.LogWarn(null, "Starting Project Conversion");
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }
            LOG.LogWarn(null, "Loading custom step converters");
            // Make sure the StepConverter's are loaded when we need them.
            StepConverterTypeFactory.LoadConverters();
            // Placeholders are registered in this throwaway root folder under a fresh guid name,
            // apart from the project folder made later.
            String tempFolder = FolderService.Instance.CreateRootFolder(user, SequentialGuid.NewGuid().ToString(), "Temporary Conversion Work", typeof(DesignerProjectFolder).FullName);
            // The finally block deletes the temporary folder with a system user context, whether
            // conversion succeeds or throws.
            try
            {
                DynamicORM orm = new DynamicORM();

                ConversionResult result = new ConversionResult();
                // Passed to every custom converter through ConvertStep, so converters see the
                // placeholder flows and the form id map filled before any step is converted.
                ConversionData confData = new ConversionData();

                // First pass: one placeholder per flow, holding only a Start step and an End step
                // with outcome "Done", and no converted steps.
                foreach (ConvertedFlow oldFlow in project.Flows)
                {
                    Flow newFlow = new Flow(oldFlow.FlowName);
                    newFlow.Id = oldFlow.FlowId;
                    newFlow.AddStep(new FlowStep(new StartStep()));
                    newFlow.AddStep(new FlowStep(new EndStep() { OutcomeName = "Done" }));
                    // if the flow already has an ID, store a placeholder for it under that ID.
                    if (!String.IsNullOrEmpty(newFlow.Id))
                    {
                        // A flow with a preset id is registered under that exact id in the
                        // temporary folder, with the serialized placeholder as its data.
                        String id = ConfigurationStorageService.Instance.CreateFlowWithId(user, newFlow.Id, tempFolder, newFlow.Name);
                        var reg = (ElementRegistration)orm.Fetch(typeof(ElementRegistration), id);
                        reg.SetData(ObjectGraphSerializer.Serialize(newFlow));
                        orm.Store(reg);
                    }
                    // A flow without an ID gets one now, so that its tags find it when it is saved.
                    newFlow.Id = oldFlow.FlowId = newFlow.Id ?? SequentialGuid.NewGuid().ToString();
                    confData.ConvertedFlows.Add(newFlow);
                }
                // The project's root folder gets a fresh guid and is named after
                // project.ProjectName; its id becomes NewProjectId in the result.
                LOG.LogWarn(null, "Creating folder for converted flows.");
                // create the final project folder.
                String finalFolder = FolderService.Instance.CreateRootFolder(user, SequentialGuid.NewGuid().ToString(), project.ProjectName, typeof(DesignerProjectFolder).FullName);
                LOG.LogWarn(null, "Saving flows.");
                // Forms are saved as they are: each gets a new registration in the project folder,
                // and FormData is stored unchanged.
                foreach (ConvertedForm form in project.Forms)
                {
                    String id = ConfigurationStorageService.Instance.CreateForm(user, finalFolder, form.FormName);
                    var reg = (ElementRegistration)orm.Fetch(typeof(ElementRegistration), id);
                    reg.SetData(form.FormData);
                    orm.Store(reg);
                    // Save Tags
                    if (form.Tags != null && form.Tags.Length > 0)
                    {
                        // Null or empty tags are skipped, and a null or empty Tags array adds
                        // none.
                        foreach (String eachTag in form.Tags)
                        {
                            if (!String.IsNullOrEmpty(eachTag))
                            {
                                TaggingService.Instance.AddTag(user, reg.ComponentRegistrationId, typeof(ElementRegistration).FullName, reg.GetEntityShortName(), eachTag);
                            }
                        }
                    }
                    // Maps the form's old id to its new registration id; when two forms share an
                    // old id, the later entry wins.
                    confData.OldFormIdToNewFormIdMap[form.FormId] = reg.ComponentRegistrationId;
                }
                // Once all the flows have been created, go through each created flow and fix the steps.
                foreach (ConvertedFlow oldFlow in project.Flows)
                {
                    // The rebuilt flow reuses the FlowId set in the first pass, which is how its
                    // placeholder is found next.
                    Flow newFlow = CreateDecisionsFlow(confData, oldFlow);
                    LOG.LogWarn(null, "Flow conversion done, adding to list of flows.");
                    // Remove the placeholder..
                    Flow placeHolder = confData.ConvertedFlows.FirstOrDefault(x => x.Id == newFlow.Id);
                    if (placeHolder != null)
                    {
                        confData.ConvertedFlows.Remove(placeHolder);
                    }
                    confData.ConvertedFlows.Add(newFlow);
                }

                // Save all the flows
                foreach (Flow eachFlow in confData.ConvertedFlows)
                {
                    String flowId = eachFlow.Id ?? (eachFlow.Id = SequentialGuid.NewGuid().ToString());

                    // A flow with a preset id was stored in the first pass under that same id in
                    // the temporary folder, so this check finds that placeholder and deletes it
                    // before the flow is recreated.
                    if (orm.Exists(typeof(ElementRegistration), flowId))
                    {
                        // The flow may already exist under this id, so delete it first to be safe.
                        orm.Delete(typeof(ElementRegistration), flowId);
                    }

                    // The registration is recreated under the same id in the project folder, then
                    // fetched so the serialized flow can be set as its data.
                    String id = ConfigurationStorageService.Instance.CreateFlowWithId(user, flowId, finalFolder, eachFlow.Name);
                    var reg = (ElementRegistration)orm.Fetch(typeof(ElementRegistration), id);
                    reg.SetData(ObjectGraphSerializer.Serialize(eachFlow));
                    orm.Store(reg);
                    // Tags come from the source flow with the same FlowId; a flow with no match or
                    // with null Tags is saved untagged.
                    var sourceFlow = project.Flows.FirstOrDefault(x => x.FlowId == flowId);

                    if (sourceFlow != null && sourceFlow.Tags != null)
                    {
                        foreach(string eachTag in sourceFlow.Tags)
                        {
                            if (!String.IsNullOrEmpty(eachTag))
                            {
                                TaggingService.Instance.AddTag(user, flowId, typeof(ElementRegistration).FullName, "Flow", eachTag);
                            }
                        }
                    }
                }
                // Rules are whatever ended up in confData.ConvertedRules during step conversion;
                // each is saved like a flow, with a null id replaced by a new guid.
                foreach (Rule eachRule in confData.ConvertedRules)
                {
                    String ruleId = eachRule.Id ?? (eachRule.Id = SequentialGuid.NewGuid().ToString());
                    String id = ConfigurationStorageService.Instance.CreateRuleWithId(user, ruleId, finalFolder, eachRule.Name);
                    var reg = (ElementRegistration)orm.Fetch(typeof(ElementRegistration), id);
                    reg.SetData(ObjectGraphSerializer.Serialize(eachRule));
                    orm.Store(reg);
                }

                result.NewProjectId = finalFolder;
                result.ConvertedFlows = confData.ConvertedFlows.Select(x => x.Name).ToArray();
                result.ConvertedForms = project.Forms.Select(x => x.FormName).ToArray();
                result.ConvertedRules = confData.ConvertedRules.Select(x => x.Name).ToArray();
                LOG.LogWarn(null, "Conversion complete");
                return result;
            }
            finally
            {
                // delete this folder.
                FolderService.Instance.DeleteFolder(new SystemUserContext(), tempFolder, false);
            }
        }

        /// <summary>
        /// Builds a new Flow rather than editing the placeholder, giving it the old flow's name and
        /// id, flow inputs from InputData, and the converted, connected steps.
        /// </summary>
        private Flow CreateDecisionsFlow(ConversionData allConversionData, ConvertedFlow flow)
        {
            LOG.LogWarn(null, "Creating flow: {0}", flow.FlowName);
            Flow newFlow = new Flow(flow.FlowName);
            newFlow.Id = flow.FlowId;
            newFlow.Input = ProcessInputDataForFlow(flow.InputData);
            AddStepsFromFlowToNewFlow(allConversionData, flow, newFlow);
            return newFlow;
        }

        /// <summary>
        /// Converts every old step and copies its X and Y position, then rebuilds each connection
        /// between the new steps with a translated path name.
        /// </summary>
        private void AddStepsFromFlowToNewFlow(ConversionData allConversionData, ConvertedFlow flow, Flow newFlow)
        {
            LOG.LogWarn(null, "Starting Step Conversion");
            // Keyed by UniqueStepIdForConnections; if two old steps share an id, connections go to
            // the later step.
            Dictionary<String, FlowStep> stepUniqueIdMap = new Dictionary<string, FlowStep>();
            // Remembers each new step's old FullTypeName, since ConvertPath needs the old type to
            // pick a converter.
            Dictionary<FlowStep, String> decisionsStepToTypeNameMap = new Dictionary<FlowStep, string>();
            foreach (ConvertedStep eachOldStep in flow.Steps)
            {
                // Translate from the converted steps to Decisions steps..
                FlowStep eachAddedStep = newFlow.AddStep(ConvertStep(allConversionData, eachOldStep));

                eachAddedStep.X = eachOldStep.X;
                eachAddedStep.Y = eachOldStep.Y;

                stepUniqueIdMap[eachOldStep.UniqueStepIdForConnections] = eachAddedStep;
                decisionsStepToTypeNameMap[eachAddedStep] = eachOldStep.FullTypeName;
            }
            // Every connection's SourceStepId and TargetStepId must be a step id from this flow's
            // Steps; port numbers pass through unchanged.
            foreach (ConvertedConnection eachConnection in flow.Connections)
            {
                var target = stepUniqueIdMap[eachConnection.TargetStepId];
                var source = stepUniqueIdMap[eachConnection.SourceStepId];
                // try to convert the paths (like done paths for capture step end up being named.
                var path = ConvertPath(decisionsStepToTypeNameMap[source], source, eachConnection.PathName);

                newFlow.AddStepConnection(source, path, eachConnection.SourcePortNumberOnStep, target, eachConnection.TargetPortNumberOnStep);
            }
        }

        /// <summary>
        /// Chooses the outgoing path name. A converter registered for the old step type decides
        /// alone. Otherwise an output mapping name that matches ignoring case is returned in its
        /// own spelling, and failing that the original name is kept.
        /// </summary>
        private string ConvertPath(String oldStepType, FlowStep source, string originalPath)
        {
            // See if we have a converter registered:
            IStepConverter customConverter = StepConverterTypeFactory.GetConverterFor(oldStepType);
            if (customConverter != null)
            {
                return customConverter.ConvertPath(originalPath);
            }
            else
            {
                // just look and see if the names match:
                foreach (IOutputMapping eachMapping in source.OutputMapping)
                {
                    // Example: an old path "done" on a step whose output mapping is named "Done"
                    // returns "Done".
                    if (eachMapping.OutputScenarioName.Equals(originalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return eachMapping.OutputScenarioName;
                    }
                }

                return originalPath;
            }
        }

        /// <summary>
        /// Produces a named FlowStep in one of three ways: from a registered converter for
        /// FullTypeName, as a direct instance when FullTypeName is a platform type implementing
        /// IStep, or else as a PlaceholderStep carrying the old outcomes. The name and input
        /// mappings are applied afterwards in every case.
        /// </summary>
        private FlowStep ConvertStep(ConversionData allConversionData, ConvertedStep eachOldStep)
        {
            LOG.LogWarn(null, "Converting Step: {0} [{1}]", eachOldStep.StepName, eachOldStep.FullTypeName);
            IStepConverter customConverter = StepConverterTypeFactory.GetConverterFor(eachOldStep.FullTypeName);
            FlowStep retVal = null;
            if (customConverter != null)
            {
                LOG.LogWarn(null, "Custom converter registered for this step and is doing the work.");
                retVal = customConverter.ConvertStep(allConversionData, eachOldStep);
            }
            else
            {
                var type = TypeUtilities.FindTypeByFullName(eachOldStep.FullTypeName, true);
                // A type that is found but does not implement IStep is treated the same as an
                // unknown type.
                if (type == null || !typeof(IStep).IsAssignableFrom(type))
                {
                    LOG.LogWarn(null, "Placeholder Step being used because this step has no converter and is not a platform step type.");
                    // no step type was found create a place holder step.
                    var ph = new PlaceholderStep();
                    var outcomes = new List<PlaceholderOutcome>();
                    if (eachOldStep.OutcomeData != null)
                    {
                        foreach (var eachOutcome in eachOldStep.OutcomeData)
                        {
                            outcomes.Add(new PlaceholderOutcome(eachOutcome.PathName, GetDataDescriptionsFromOutcomeData(eachOutcome.OutcomeData)));
                        }
                    }
                    ph.Outcomes = outcomes.ToArray();
                    retVal = new FlowStep(
                        ph);
                }
                else
                {
                    LOG.LogWarn(null, "Converter not found, but FullTypeName is a platform step type, creating step.");
                    var step = (IStep)Activator.CreateInstance(type);
                    retVal = new FlowStep(step);
                }
            }

            // Set after conversion, so StepName replaces any name a custom converter gave the
            // step.
            retVal.Name = eachOldStep.StepName;

            LOG.LogWarn(null, "Creating input mapping for step.");
            // Null InputData leaves the step with no mappings added here.
            if (eachOldStep.InputData != null)
            {
                foreach (var eachMapping in eachOldStep.InputData)
                {
                    LOG.LogWarn(null, "Add Input Mapping for: {0}", eachMapping.Name);
                    retVal.AddInputMapping(CreateInputMappingFrom(eachMapping));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Turns each outcome data definition into PlaceholderData with the same name and list
        /// flag, in the same order.
        /// </summary>
        private PlaceholderData[] GetDataDescriptionsFromOutcomeData(DataDefinition[] dataDefinition)
        {
            List<PlaceholderData> retVal = new List<PlaceholderData>();
            foreach (DataDefinition eachDef in dataDefinition)
            {
                PlaceholderData newData = new PlaceholderData();
                newData.DataName = eachDef.Name;
                // Try to create the data type.
                newData.IsArray = eachDef.IsList;
                // When the type name does not resolve, DataType stays unset and the data is still
                // added.
                var type = TypeUtilities.FindTypeByFullName(eachDef.FullTypeName, true);
                if (type != null)
                {
                    newData.DataType = new DecisionsNativeType(type);
                }
                else
                {
                    LOG.LogWarn(null, "Creating an outcome with no datatype");
                }
                retVal.Add(newData);
            }
            return retVal.ToArray();
        }

        /// <summary>
        /// Only SelectValue and Constant are translated, copying the input name along with the path
        /// or the constant text.
        /// </summary>
        private IInputMapping CreateInputMappingFrom(StepInput dataDef)
        {
            LOG.LogWarn(null, "Checking Mapping Type {0}", dataDef.MappingType);
            if (dataDef.MappingType == InputMappingType.SelectValue)
            {
                LOG.LogWarn(null, "Creating a select value mapping");
                return new SelectValueInputMapping()
                {
                    InputDataName = dataDef.Name,
                    DataPath = dataDef.SelectValuePathName
                };
            }
            else if (dataDef.MappingType == InputMappingType.Constant)
            {
                LOG.LogWarn(null, "Creating a constant mapping");
                return new ConstantInputMapping()
                {
                    InputDataName = dataDef.Name,
                    Value = dataDef.ConstantValue
                };
            }


            // MergeText, ArrayBuilder or any other type returns a ConstantInputMapping with no
            // input name or value set.
            return new ConstantInputMapping();
        }

        /// <summary>
        /// Builds the flow's input descriptions one by one from the old data definitions.
        /// </summary>
        private FlowInputDataDescription[] ProcessInputDataForFlow(DataDefinition[] inputDataToCreate)
        {
            List<FlowInputDataDescription> retVal = new List<FlowInputDataDescription>();
            foreach (var eachInputDef in inputDataToCreate)
            {
                // Any exception while building one input, including a null entry, is logged and
                // that input is left out; the others are still returned.
                try
                {
                    var newInputDef = new FlowInputDataDescription();
                    newInputDef.CanBeNull = eachInputDef.CanBeNull;
                    newInputDef.IsList = eachInputDef.IsList;
                    newInputDef.Type = new DecisionsNativeType(TypeUtilities.FindTypeByFullName(eachInputDef.FullTypeName, true));
                    newInputDef.Name = eachInputDef.Name;
                    retVal.Add(newInputDef);
                }
                catch (Exception ex)
                {
                    if (eachInputDef == null)
                    {                        
                        LOG.LogError(this, "Tried to parse null input value");
                    }
                    else
                    {
                        LOG.LogError(this, string.Format("Flow input {0} of type {1} was not converted: {2}", eachInputDef.Name, eachInputDef.FullTypeName, ex.Message));
                    }
                }
            }
            return retVal.ToArray();
        }
    }
}
