// Stand-in for the TorveNor platform's built-in steps (start, end, placeholder, registration steps): plain.
using System.Linq;
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Flow.Mapping;

namespace TorveNor.Design.Flow.StepImplementations
{
    /// <summary>Holds the place of a step whose type is unknown, with the outcomes it had.</summary>
    public class PlaceholderStep : IStep
    {
        [WritableValue]
        public PlaceholderOutcome[] Outcomes { get; set; } = new PlaceholderOutcome[0];

        public OutcomeScenarioData[] OutcomeScenarios
        {
            get
            {
                return Outcomes.Select(o => new OutcomeScenarioData(o.Name, o.Data.Select(d => new DataDescription(d.DataType, d.DataName, d.IsArray)).ToArray())).ToArray();
            }
        }
    }

    public class PlaceholderOutcome
    {
        private PlaceholderOutcome() { }

        public PlaceholderOutcome(string name, PlaceholderData[] data)
        {
            Name = name;
            Data = data;
        }

        [WritableValue]
        public string Name { get; private set; }

        [WritableValue]
        public PlaceholderData[] Data { get; private set; }
    }

    public class PlaceholderData
    {
        [WritableValue]
        public string DataName { get; set; }

        [WritableValue]
        public bool IsArray { get; set; }

        [WritableValue]
        public DecisionsType DataType { get; set; }
    }
}

namespace TorveNor.Design.Flow.CoreSteps
{
    /// <summary>Where a flow starts.</summary>
    public class StartStep : IStep
    {
        public OutcomeScenarioData[] OutcomeScenarios
        {
            get { return new[] { new OutcomeScenarioData("Done") }; }
        }
    }

    /// <summary>Where a flow ends, under the flow outcome OutcomeName.</summary>
    public class EndStep : IStep
    {
        [WritableValue]
        public string OutcomeName { get; set; }

        public OutcomeScenarioData[] OutcomeScenarios
        {
            get { return new OutcomeScenarioData[0]; }
        }
    }

    /// <summary>A step that runs another element, such as a flow or a rule, by its registration id.</summary>
    public class ElementRegistrationStepBase : IStep
    {
        [WritableValue]
        private string _registrationId;

        public string RegistrationId
        {
            get { return _registrationId; }
        }

        public OutcomeScenarioData[] OutcomeScenarios
        {
            get { return new OutcomeScenarioData[0]; }
        }

        public void SetRegistrationIdWithoutRefresh(string registrationId)
        {
            _registrationId = registrationId;
        }
    }
}
