/*
 * Carries one named outcome path of a converted step and the data that path yields.
 */
using System;
using System.Runtime.Serialization;

namespace TorveNor.ProjectConversion
{
    [DataContract]
    public class StepOutcome
    {
        [DataMember]
        public String PathName { get; set; }

        [DataMember]
        public DataDefinition[] OutcomeData { get; set; }
    }
}
