/*
 * Describes one input mapping of a converted step as sent over the service contract. MappingType
 * says which other field carries the value: SelectValuePathName for SelectValue, ConstantValue for
 * Constant.
 */
using System;
using System.Runtime.Serialization;

namespace TorveNor.ProjectConversion
{
    [DataContract]
    public class StepInput
    {
        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public InputMappingType MappingType { get; set; }

        [DataMember]
        public String SelectValuePathName { get; set; }

        [DataMember]
        public String ConstantValue { get; set; }

        [DataMember]
        public String FullTypeName { get; set; }

        [DataMember]
        public String ExtraData { get; set; }

        [DataMember]
        public StepInput[] ArrayParts { get; set; }

        
    }

    public enum InputMappingType
    {
        SelectValue,
        Constant,
        MergeText,
        ArrayBuilder
    }
}
