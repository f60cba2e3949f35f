/*
 * Defines the data-contract types that carry the outcome of a project conversion and its converted
 * content through serialization. ConversionResult reports an error flag, the error messages, the
 * converted flows, forms and rules as string arrays, and the new project ID. ConvertedProject
 * nests arrays of ConvertedFlow, ConvertedForm and ConvertedRule. Each flow holds arrays of
 * ConvertedStep and ConvertedConnection, plus DataDefinition arrays for its inputs and outputs.
 * Only members marked DataMember are serialized by the data-contract serializer.
 */
using System.Runtime.Serialization;

namespace TorveNor.ProjectConversion
{
    [DataContract]
    public class ConversionResult
    {
        [DataMember]
        public bool ErrorsOccured { get; set; }
        [DataMember]
        public string[] Errors { get; set; }
        [DataMember]
        public string[] ConvertedFlows { get; set; }
        [DataMember]
        public string[] ConvertedForms { get; set; }
        [DataMember]
        public string[] ConvertedRules { get; set; }
        [DataMember]
        public string NewProjectId { get; set; }
    }

    [DataContract]
    public class ConvertedConnection
    {
        /// <summary>
        /// Connections name their endpoint steps by string ID rather than by object reference, so a
        /// flow's graph serializes as two flat arrays.
        /// </summary>
        [DataMember]
        public string TargetStepId { get; set; }
        [DataMember]
        public string SourceStepId { get; set; }
        [DataMember]
        public string PathName { get; set; }
        /// <summary>
        /// Port numbers pick which port on the source and target step the connection attaches to.
        /// </summary>
        [DataMember]
        public int SourcePortNumberOnStep { get; set; }
        [DataMember]
        public int TargetPortNumberOnStep { get; set; }
    }

    [DataContract]
    public class ConvertedFlow
    {
        [DataMember]
        public string FlowId { get; set; }
        [DataMember]
        public string FlowName { get; set; }
        [DataMember]
        public string[] Tags { get; set; }
        [DataMember]
        public ConvertedStep[] Steps { get; set; }
        [DataMember]
        public ConvertedConnection[] Connections { get; set; }
        /// <summary>
        /// Flow-level inputs and outputs are described only by name, type name, nullability and
        /// list flag, not by runtime type.
        /// </summary>
        [DataMember]
        public DataDefinition[] InputData { get; set; }
        [DataMember]
        public DataDefinition[] OutputData { get; set; }
    }

    [DataContract]
    public class ConvertedForm
    {
        [DataMember]
        public string FormId { get; set; }
        [DataMember]
        public string FormName { get; set; }
        /// <summary>
        /// Form content travels as raw bytes, which the data-contract serializer writes as base64
        /// in XML.
        /// </summary>
        [DataMember]
        public byte[] FormData { get; set; }
        [DataMember]
        public string[] Tags { get; set; }
    }

    [DataContract]
    public class ConvertedProject
    {
        [DataMember]
        public string ProjectName { get; set; }
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// Flows and Forms are public fields, not properties; DataMember applies to fields as well,
        /// so they serialize the same way.
        /// </summary>
        [DataMember]
        public ConvertedFlow[] Flows;
        [DataMember]
        public ConvertedForm[] Forms;
        [DataMember]
        public ConvertedRule[] Rules { get; set; }
    }

    /// <summary>
    /// ConvertedRule has no members, so each rule serializes as an empty element.
    /// </summary>
    [DataContract]
    public class ConvertedRule
    {
    }

    [DataContract]
    public class ConvertedStep
    {
        [DataMember]
        public string UniqueStepIdForConnections { get; set; }
        [DataMember]
        public string StepName { get; set; }
        [DataMember]
        public string FullTypeName { get; set; }

        [DataMember]
        public StepInput[] InputData { get; set; }
        [DataMember]
        public StepOutcome[] OutcomeData { get; set; }
        /// <summary>
        /// StepProperties reuses the StepInput type, so step properties and step inputs share one
        /// shape.
        /// </summary>
        [DataMember]
        public StepInput[] StepProperties { get; set; }

        [DataMember]
        public int X { get; set; }
        [DataMember]
        public int Y { get; set; }

    }

    [DataContract]
    public class DataDefinition
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string FullTypeName { get; set; }
        [DataMember]
        public bool CanBeNull { get; set; }
        [DataMember]
        public bool IsList { get; set; }
    }
}
