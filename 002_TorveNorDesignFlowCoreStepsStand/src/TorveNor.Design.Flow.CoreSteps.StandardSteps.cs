namespace TorveNor.Design.Flow.CoreSteps.StandardSteps {
    using System.Diagnostics;
    using System;
    using System.Runtime.Serialization;
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="RegexCapture", Namespace="http://schemas.datacontract.org/2004/07/TorveNor.Design.Flow.Cor" +
        "eSteps.StandardSteps")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RegexMatch))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RegexGroup))]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public partial class RegexCapture : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private int indexField;
        
        private int lengthField;
        
        private string valueField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Index {
            get {
                return this.indexField;
            }
            set {
                this.indexField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Length {
            get {
                return this.lengthField;
            }
            set {
                this.lengthField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegexGroup", Namespace="http://schemas.datacontract.org/2004/07/TorveNor.Design.Flow.Cor" +
        "eSteps.StandardSteps")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RegexGroup : RegexCapture {
        
        private RegexCapture[] capturesField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RegexCapture[] Captures {
            get {
                return this.capturesField;
            }
            set {
                this.capturesField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegexOperation", Namespace="http://schemas.datacontract.org/2004/07/TorveNor.Design.Flow.Cor" +
        "eSteps.StandardSteps")]
    public enum RegexOperation : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FirstOccurrence = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AllOccurrences = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IsMatch = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Replace = 3,
    }
}
