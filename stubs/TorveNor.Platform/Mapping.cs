// Stand-in for the TorveNor platform's data descriptions and input/output mappings: plain, in memory.
using System;
using TorveNor.Design.ConfigurationStorage.Attributes;

namespace TorveNor.Design.Flow.Mapping
{
    /// <summary>A type as the designer sees it.</summary>
    public abstract class DecisionsType
    {
        public abstract Type GetNativeType();

        public string Name
        {
            get { return GetNativeType()?.Name; }
        }
    }

    /// <summary>A .NET type; keeps its assembly-qualified name so that it persists.</summary>
    public class DecisionsNativeType : DecisionsType
    {
        [WritableValue]
        private string _typeName;

        private DecisionsNativeType() { }

        public DecisionsNativeType(Type type)
        {
            _typeName = (type ?? throw new ArgumentNullException("type")).AssemblyQualifiedName;
        }

        public override Type GetNativeType()
        {
            return Type.GetType(_typeName);
        }
    }

    /// <summary>A named input or output of a step.</summary>
    public class DataDescription
    {
        public DataDescription(DecisionsType type, string name, bool isList = false, bool canBeNull = true, bool isOptional = false)
        {
            Type = type;
            Name = name;
            IsList = isList;
            CanBeNull = canBeNull;
        }

        public DataDescription(Type type, string name) : this(new DecisionsNativeType(type), name) { }

        [WritableValue]
        public DecisionsType Type { get; set; }

        [WritableValue]
        public string Name { get; set; }

        [WritableValue]
        public bool IsList { get; set; }

        [WritableValue]
        public bool CanBeNull { get; set; }

        public int SortIndex { get; set; }
    }

    public interface IInputMapping
    {
        string InputDataName { get; set; }
    }

    public interface IOutputMapping
    {
        string OutputScenarioName { get; }
    }
}

namespace TorveNor.Design.Flow.Mapping.InputImpl
{
    /// <summary>Maps an input from a value that an earlier step or the flow input holds under DataPath.</summary>
    public class SelectValueInputMapping : IInputMapping
    {
        [WritableValue]
        public string InputDataName { get; set; }

        [WritableValue]
        public string DataPath { get; set; }
    }

    /// <summary>Maps an input to a constant value.</summary>
    public class ConstantInputMapping : IInputMapping
    {
        [WritableValue]
        public string InputDataName { get; set; }

        [WritableValue]
        public object Value { get; set; }
    }
}
