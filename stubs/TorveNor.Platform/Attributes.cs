// Stand-in for the TorveNor platform's designer and persistence attributes: markers the designer reads.
using System;

namespace TorveNor.Design.ConfigurationStorage.Attributes
{
    /// <summary>The class persists through its [WritableValue] members.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WritableAttribute : Attribute { }

    /// <summary>A field or property that ObjectGraphSerializer writes and reads.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class WritableValueAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class ValidationRulesAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class CheckboxListEditorAttribute : Attribute
    {
        public CheckboxListEditorAttribute(string[] options) { }
    }

    /// <summary>The designer hides the property while the named boolean property has the given value.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class BooleanPropertyHiddenAttribute : Attribute
    {
        public BooleanPropertyHiddenAttribute(string propertyName, bool hiddenWhen) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DataPairTypeListEditorAttribute : Attribute { }
}

namespace TorveNor.Design.Properties
{
    /// <summary>Where the designer shows a property: its order, label and category.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyClassificationAttribute : Attribute
    {
        public PropertyClassificationAttribute(int order, string label, string category) { }

        public PropertyClassificationAttribute(string category) { }
    }
}

namespace TorveNor.Utilities.validation.Rules
{
    /// <summary>The designer requires a value for the property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NullRuleAttribute : Attribute { }
}
