namespace TorveNor.Design.Flow.CoreSteps.StandardSteps {
    using System.Runtime.Serialization;
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="RegexCapture", Namespace="http://schemas.datacontract.org/2004/07/TorveNor.Design.Flow.CoreSte" +
        "ps.StandardSteps")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [KnownTypeAttribute(typeof(RegexGroup))]
    [KnownTypeAttribute(typeof(RegexMatch))]
    public class RegexCapture {
        
        private int indexField;
        
        private int lengthField;
        
        private string valueField;

        [DataMemberAttribute()]
        public int Index {
            get {
                return this.indexField;
            }
            set {
                this.indexField = value;
            }
        }

        [DataMemberAttribute()]
        public int Length {
            get {
                return this.lengthField;
            }
            set {
                this.lengthField = value;
            }
        }

        [DataMemberAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="RegexGroup", Namespace="http://schemas.datacontract.org/2004/07/TorveNor.Design.Flow.CoreSte" +
        "ps.StandardSteps")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class RegexGroup : RegexCapture {
        
        private RegexCapture[] capturesField;

        [DataMemberAttribute()]
        public RegexCapture[] Captures {
            get {
                return this.capturesField;
            }
            set {
                this.capturesField = value;
            }
        }
    }
    
    [DataContractAttribute(Name="RegexOperation", Namespace="http://schemas.datacontract.org/2004/07/TorveNor.Design.Flow.Core" +
        "Steps.StandardSteps")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public enum RegexOperation {
        
        [EnumMemberAttribute()]
        FirstOccurrence,
        
        [EnumMemberAttribute()]
        AllOccurrences,
        
        [EnumMemberAttribute()]
        IsMatch,
        
        [EnumMemberAttribute()]
        Replace,
    }
}
