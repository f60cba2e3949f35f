// Stand-in for the TorveNor platform's flow model and step contracts: plain, in memory. Steps are joined
// by step id, path and port; no step holds a reference to another.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Flow.Mapping;

namespace TorveNor.Design.Flow
{
    public class Flow
    {
        private Flow() { }

        public Flow(string name)
        {
            Name = name;
        }

        [WritableValue]
        public string Id { get; set; }

        [WritableValue]
        public string Name { get; set; }

        [WritableValue]
        public FlowInputDataDescription[] Input { get; set; }

        [WritableValue]
        public List<FlowStep> Steps { get; private set; } = new List<FlowStep>();

        [WritableValue]
        public List<StepConnection> Connections { get; private set; } = new List<StepConnection>();

        public FlowStep AddStep(FlowStep step)
        {
            Steps.Add(step);
            return step;
        }

        public void AddStepConnection(FlowStep source, string pathName, int sourcePort, FlowStep target, int targetPort)
        {
            Connections.Add(new StepConnection { SourceStepId = source.Id, PathName = pathName, SourcePort = sourcePort, TargetStepId = target.Id, TargetPort = targetPort });
        }
    }

    /// <summary>An outcome path of one step leading to another step.</summary>
    public class StepConnection
    {
        [WritableValue]
        public string SourceStepId { get; set; }

        [WritableValue]
        public string PathName { get; set; }

        [WritableValue]
        public int SourcePort { get; set; }

        [WritableValue]
        public string TargetStepId { get; set; }

        [WritableValue]
        public int TargetPort { get; set; }
    }

    /// <summary>A step placed in a flow: wraps the step and holds its position and input mappings.</summary>
    public class FlowStep
    {
        private FlowStep() { }

        public FlowStep(IStep step)
        {
            WrappedStep = step;
        }

        [WritableValue]
        public string Id { get; private set; } = Guid.NewGuid().ToString();

        [WritableValue]
        public string Name { get; set; }

        [WritableValue]
        public int X { get; set; }

        [WritableValue]
        public int Y { get; set; }

        [WritableValue]
        public IStep WrappedStep { get; private set; }

        [WritableValue]
        public List<IInputMapping> InputMappings { get; private set; } = new List<IInputMapping>();

        /// <summary>One output mapping per outcome scenario of the wrapped step.</summary>
        public IOutputMapping[] OutputMapping
        {
            get { return WrappedStep.OutcomeScenarios; }
        }

        public void AddInputMapping(IInputMapping mapping)
        {
            InputMappings.Add(mapping);
        }
    }

    public interface IStep
    {
        OutcomeScenarioData[] OutcomeScenarios { get; }
    }

    /// <summary>A step that the engine runs at once with its inputs.</summary>
    public interface ISyncStep : IStep
    {
        DataDescription[] InputData { get; }

        ResultData Run(StepStartData data);
    }

    /// <summary>A step that tells the designer when one of its properties changes.</summary>
    public abstract class BaseFlowAwareStep : IStep, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public abstract OutcomeScenarioData[] OutcomeScenarios { get; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>The inputs a step is run with; a name it lacks reads as null.</summary>
    public class StepStartData
    {
        private readonly IDictionary<string, object> _values;

        public StepStartData(IDictionary<string, object> values)
        {
            _values = values;
        }

        public StepStartData Data
        {
            get { return this; }
        }

        public object this[string name]
        {
            get { return _values.TryGetValue(name, out object value) ? value : null; }
        }
    }

    /// <summary>The outcome a step took and the values it wrote, by name.</summary>
    public class ResultData
    {
        public ResultData(string outcomeName)
        {
            OutcomeName = outcomeName;
        }

        public string OutcomeName { get; }

        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public object this[string name]
        {
            get { return Values.TryGetValue(name, out object value) ? value : null; }
            set { Values[name] = value; }
        }
    }

    /// <summary>An outcome of a step with the outputs it declares.</summary>
    public class OutcomeScenarioData : IOutputMapping
    {
        public OutcomeScenarioData(string name, params DataDescription[] outputData)
        {
            Name = name;
            OutputData.AddRange(outputData);
        }

        public string Name { get; }

        public List<DataDescription> OutputData { get; } = new List<DataDescription>();

        public string OutputScenarioName
        {
            get { return Name; }
        }

        public void AddOutputData(DataDescription outputData)
        {
            OutputData.Add(outputData);
        }
    }

    /// <summary>An input of a flow.</summary>
    public class FlowInputDataDescription : DataDescription
    {
        public FlowInputDataDescription() : base((DecisionsType)null, null) { }
    }

    public class Rule
    {
        [WritableValue]
        public string Id { get; set; }

        [WritableValue]
        public string Name { get; set; }
    }

    public interface IValidationSource
    {
        ValidationIssue[] GetValidationIssues();
    }

    public enum BreakLevel
    {
        Fatal
    }

    /// <summary>A problem the designer shows on a step; a fatal one keeps the step from running.</summary>
    public class ValidationIssue
    {
        public ValidationIssue(object source, string message, string description, BreakLevel breakLevel, string propertyName)
        {
            Message = message;
            Description = description;
            BreakLevel = breakLevel;
            PropertyName = propertyName;
        }

        public string Message { get; }

        public string Description { get; }

        public BreakLevel BreakLevel { get; }

        public string PropertyName { get; }
    }

    /// <summary>The platform registers the class as a step under its name and category path.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoRegisterStepAttribute : Attribute
    {
        public AutoRegisterStepAttribute(string name, params string[] categoryPath)
        {
            Name = name;
            CategoryPath = categoryPath;
        }

        public string Name { get; }

        public string[] CategoryPath { get; }
    }

    /// <summary>The platform registers each public method declared on the class as a step under the category path.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AutoRegisterMethodsOnClassAttribute : Attribute
    {
        public AutoRegisterMethodsOnClassAttribute(bool registerPublicMethods, params string[] categoryPath)
        {
            CategoryPath = categoryPath;
        }

        public string[] CategoryPath { get; }

        public bool RegisterForAgents { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcludeMethodOnAutoRegisterAttribute : Attribute
    {
    }
}
