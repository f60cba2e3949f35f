/*
 * Runs an XPath query over either an XML string or an arbitrary object graph, and publishes the
 * answer under a single "Done" outcome. The XPath comes from the XPath property, or from an
 * "XPath" input at run time when IsXPathFromInput is set. Run, validation and type inference all
 * share one cache of compiled expressions. Setting XPath infers a result type and may overwrite
 * ReturnType, which in turn drives OutcomeScenarios. Run converts each matched node to ReturnType,
 * or to its outer XML when ReturnXml is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.Mapping;
using TorveNor.Utilities.validation.Rules;
using System.Xml.XPath;
using System.IO;
using System.Xml;
using TorveNor.Design.Properties;
using TorveNor.Design;
using sdf.XPath;


namespace TorveNor.Design.Flow.CoreSteps.XML
{
    [AutoRegisterStep("XPath Query", "Data", "XML")]
    [ValidationRules]
    [Writable]
    public class XPathQueryStep : BaseFlowAwareStep, ISyncStep, IValidationSource
    {
        #region Properties

        /// <summary>
        /// Holds compiled expressions keyed by the exact XPath text and is built with two
        /// ten-minute spans. GetXPathExpression is its only reader and writer, and it stores
        /// successful compiles only.
        /// </summary>
        private TimeBoundCache<string, XPathExpression> _cachedXPathExpressions =
            new TimeBoundCache<string, XPathExpression>(new TimeSpan(0, 10, 0), new TimeSpan(0, 10, 0));

        [WritableValue]
        private bool _isXPathFromInput;

        [WritableValue]
        private string _xPath;

        [WritableValue]
        private XPathQueryNamespace[] _xmlNamespaces;

        [WritableValue]
        private bool _returnXml;

        [WritableValue]
        private XPathQueryRetrunType _returnType;

        /// <summary>
        /// Run, GetDataDescriptionFromXPath and OutcomeScenarios all use these names, so renaming
        /// one without the others would break the declared outputs.
        /// </summary>
        private const string _outcomeName = "Done";
        private const string _resultName = "XPath Query Result";

        [PropertyClassification(1, "Get XPath from Input", "Query")]
        [NullRule]
        public bool IsXPathFromInput
        {
            get { return _isXPathFromInput; }
            set
            {
                _isXPathFromInput = value;

                OnPropertyChanged("IsXPathFromInput");
                // InputData is raised as well, because its "XPath" entry appears only while this
                // flag is true.
                OnPropertyChanged("InputData");
            }
        }

        [PropertyClassification(1, "XPath", "Query")]
        [BooleanPropertyHidden("IsXPathFromInput", true)]
        public string XPath
        {
            get { return _xPath; }
            set
            {
                _xPath = value;

                OnPropertyChanged("XPath");
                // Infers the type from the compiled expression. For example, count(//a) compiles
                // to Number, giving a single Double, which replaces ReturnType unless ReturnType
                // is already Double.
                var newType = GetDataDescriptionFromXPath(_xPath);
                if (newType != null)
                {
                    var newNativeType = newType.Type.GetNativeType();
                    // Node-set queries infer object, and that case is skipped so a user-chosen
                    // type for a query like //a is kept. An uncompilable XPath infers null and
                    // also leaves ReturnType alone.
                    if (newNativeType != typeof(object) && newNativeType != ReturnType.Type.GetNativeType())
                    {
                        ReturnType = new XPathQueryRetrunType
                        {
                            Type = newType.Type,
                            IsList = newType.IsList
                        };
                    }
                }

                // Raised even when ReturnType was not replaced, because the outcome list depends
                // on whether the XPath compiles.
                OnPropertyChanged("OutcomeScenarios");
            }
        }

        [PropertyClassification(2, "Namespaces", "Query")]
        public XPathQueryNamespace[] XmlNamespaces
        {
            get { return _xmlNamespaces; }
            set
            {
                _xmlNamespaces = value;
                OnPropertyChanged("XmlNamespaces");
            }
        }

        [PropertyClassification(3, "Return Xml", "Query")]
        public bool ReturnXml
        {
            get { return _returnXml; }
            set
            {
                _returnXml = value;

                OnPropertyChanged("ReturnXml");
                // Every assignment, true or false, resets ReturnType to a list of strings, which
                // is the shape Run produces from OuterXml when ReturnXml is true.
                ReturnType = new XPathQueryRetrunType
                {
                    Type = new DecisionsNativeType(typeof(string)),
                    IsList = true
                };
            }
        }

        [BooleanPropertyHidden("ReturnXml", true)]
        [NullRule]
        [PropertyClassification(4, "Return Type", "Query")]
        public XPathQueryRetrunType ReturnType
        {
            // Never returns null: when unset it falls back to a list of object, so callers read
            // ReturnType.Type and ReturnType.IsList without checking ReturnType itself.
            get { return _returnType ?? new XPathQueryRetrunType { Type = new DecisionsNativeType(typeof(object)), IsList = true }; }
            set
            {
                _returnType = value;

                OnPropertyChanged("ReturnType");
                OnPropertyChanged("OutcomeScenarios");
            }
        }

        public DataDescription[] InputData
        {
            get
            {
                // These input names must match the keys that Run reads from data.Data.
                var dd = new List<DataDescription>
                {
                    new DataDescription(new DecisionsNativeType(typeof(Object)), "To Query")
                };

                if (_isXPathFromInput)
                    dd.Add(new DataDescription(new DecisionsNativeType(typeof(String)), "XPath"));

                return dd.ToArray();
            }
        }

        #endregion

        #region Methods

        public ResultData Run(StepStartData data)
        {
            // A null document or a blank XPath skips the query, and the Done outcome is returned
            // with no result value set.
            var document = data.Data["To Query"];
            // A non-string value in the XPath input becomes null through the as cast, so it also
            // skips the query.
            var xPath = _isXPathFromInput ? data.Data["XPath"] as string : _xPath;
            XPathNavigator navigator = null;
            var isObjectNavigator = false;

            ResultData resultData = new ResultData(_outcomeName);

            if (document != null && !String.IsNullOrWhiteSpace(xPath))
            {
                // Strings are parsed as XML text, and any other object is navigated as an object
                // graph.
                if (document is String)
                {
                    // DTDs are parsed, but with no resolver external resources are not fetched.
                    // Character range checks are off, and entity expansion is capped at 10,000,000
                    // characters.
                    using (var stringReader = new StringReader(document as String))
                    using (var xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, CheckCharacters = false, MaxCharactersFromEntities = 10000000 }))
                    {
                        // XPathDocument loads the whole document into memory, so the navigator
                        // stays usable after both readers are disposed.
                        XPathDocument doc = new XPathDocument(xmlReader);
                        navigator = doc.CreateNavigator();
                    }
                }
                else
                {
                    var context = new ObjectXPathContext
                    {
                        DetectLoops = true
                    };
                    navigator = context.CreateNavigator(document);
                    // Tells the node loop below to read the wrapped objects rather than text
                    // values.
                    isObjectNavigator = true;
                }

                if (navigator != null)
                {
                    var xPathExpression = GetXPathExpression(xPath);
                    // GetXPathExpression returns null for uncompilable text, so an invalid XPath
                    // supplied at run time surfaces here as an XPathException.
                    if (xPathExpression == null)
                        throw new XPathException(String.Format("XPath expression {0} is invalid", xPath));

                    // Created even when no namespaces are configured, because ValueAs below takes
                    // it as its namespace resolver.
                    var nsm = new XmlNamespaceManager(navigator.NameTable);
                    if (_xmlNamespaces != null && _xmlNamespaces.Length > 0)
                    {
                        foreach (var ns in _xmlNamespaces)
                        {
                            nsm.AddNamespace(ns.Prefix, ns.Uri);
                        }
                        // The cached expression is cloned before SetContext, so this run's
                        // namespace manager is not attached to the instance that other callers
                        // share through the cache.
                        xPathExpression = xPathExpression.Clone();
                        xPathExpression.SetContext(nsm);
                    }

                    var result = navigator.Evaluate(xPathExpression);

                    switch (xPathExpression.ReturnType)
                    {
                        case XPathResultType.NodeSet:
                        case XPathResultType.Any:
                            var nodeIterator = result as XPathNodeIterator;
                            var resultList = new List<object>(nodeIterator.Count);

                            // ReturnType is read once per run, and a non-list ReturnType makes the
                            // loop stop after the first node.
                            var returnType = ReturnType.Type.GetNativeType();
                            bool isList = ReturnType.IsList;

                            while (nodeIterator.MoveNext())
                            {
                                Type currentType;
                                if (_returnXml)
                                {
                                    // OuterXml includes the node's own markup, so ReturnXml yields
                                    // element strings rather than their text.
                                    resultList.Add(nodeIterator.Current.OuterXml);
                                }
                                else
                                {
                                    object value;
                                    if (isObjectNavigator)
                                    {
                                        // Object navigation hands back the wrapped object and its
                                        // runtime type instead of text.
                                        var nav = nodeIterator.Current as ObjectXPathNavigator;
                                        currentType = nav.Object.GetType();
                                        value = nav.Object;
                                    }
                                    else
                                    {
                                        // An XPathDocument built from a string carries no schema
                                        // types, so the value type here is string and the value is
                                        // the node's text.
                                        currentType = nodeIterator.Current.ValueType;
                                        value = nodeIterator.Current.Value;
                                    }

                                    // Values already of the target type are kept as they are;
                                    // others go through ValueAs. For example, text "3" with
                                    // ReturnType Double becomes 3.0, and with ReturnType object
                                    // every value passes unchanged.
                                    if (returnType.IsAssignableFrom(currentType))
                                    {
                                        resultList.Add(value);
                                    }
                                    else
                                    {
                                        resultList.Add(nodeIterator.Current.ValueAs(returnType, nsm));
                                    }

                                }
                                if (!isList) break;
                            }
                            // In single-value mode, FirstOrDefault gives null when nothing
                            // matched, while list mode gives an empty array.
                            if (isList)
                                resultData[_resultName] = resultList.ToArray();
                            else
                                resultData[_resultName] = resultList.FirstOrDefault();
                            break;
                        // Scalar results, such as boolean tests, counts and string functions, are
                        // stored as they come and ignore both ReturnType and ReturnXml.
                        case XPathResultType.Boolean:
                            resultData[_resultName] = (Boolean)result;
                            break;
                        case XPathResultType.Number:
                            resultData[_resultName] = (Double)result;
                            break;
                        case XPathResultType.String:
                            resultData[_resultName] = (String)result;
                            break;
                        // An Error result type leaves the result unset.
                        case XPathResultType.Error:
                        default:
                            break;
                    }
                }
            }

            return resultData;
        }

        public XPathExpression GetXPathExpression(string xPath)
        {
            XPathExpression result = null;
            // Blank text yields null without touching the cache.
            if (!String.IsNullOrWhiteSpace(xPath))
            {
                result = _cachedXPathExpressions[xPath];
                // A null from the cache means the text is compiled now. Compile exceptions are
                // swallowed so callers see null, and because failures are not cached, an invalid
                // XPath is recompiled on every call.
                if (result == null)
                {
                    try
                    {
                        result = XPathExpression.Compile(xPath);
                    }
                    catch (Exception)
                    {
                    }
                    if (result != null) _cachedXPathExpressions[xPath] = result;
                }
            }
            return result;
        }

        public DataDescription GetDataDescriptionFromXPath(string xPath)
        {
            XPathExpression compiledXpath = GetXPathExpression(xPath);
            if (compiledXpath != null)
            {
                // Node sets map to a list of object, and scalar results map to a single Boolean,
                // Double or String. Error gives null, the same as an uncompilable XPath.
                switch (compiledXpath.ReturnType)
                {
                    case XPathResultType.NodeSet:
                    case XPathResultType.Any:
                        return new DataDescription(new DecisionsNativeType(typeof(object)), _resultName, true, true);
                    case XPathResultType.Boolean:
                        return new DataDescription(new DecisionsNativeType(typeof(Boolean)), _resultName, false, true);
                    case XPathResultType.Number:
                        return new DataDescription(new DecisionsNativeType(typeof(Double)), _resultName, false, true);
                    case XPathResultType.String:
                        return new DataDescription(new DecisionsNativeType(typeof(String)), _resultName, false, true);
                    case XPathResultType.Error:
                    default:
                        return null;
                }
            }
            return null;
        }

        public override OutcomeScenarioData[] OutcomeScenarios
        {
            get
            {
                // An XPath set at design time yields an outcome only when it compiles. The
                // inferred description serves as a template, but its type and list flag are taken
                // from ReturnType.
                if (!_isXPathFromInput)
                {
                    var xPathDataDesc = GetDataDescriptionFromXPath(XPath);
                    if (xPathDataDesc != null)
                    {
                        xPathDataDesc.Type = ReturnType.Type;
                        xPathDataDesc.IsList = ReturnType.IsList;
                        return new OutcomeScenarioData[] {
                            new OutcomeScenarioData(_outcomeName,
                            xPathDataDesc)
                        };
                    }
                    else
                    {
                        return new OutcomeScenarioData[0];
                    }
                }
                else
                {
                    // An XPath supplied at run time cannot be checked at design time, so one
                    // outcome is always declared from ReturnType.
                    var xpathReturnType = ReturnType;
                    return new OutcomeScenarioData[] {
                        new OutcomeScenarioData(_outcomeName,
                        new DataDescription(xpathReturnType.Type, _resultName, xpathReturnType.IsList, true))
                    };
                }
            }
        }

        #endregion

        #region IValidationSource Members

        public ValidationIssue[] GetValidationIssues()
        {
            var issues = new List<ValidationIssue>();

            // Checks apply only to an XPath set at design time; in from-input mode an invalid
            // XPath is reported by the exception in Run instead.
            if (!IsXPathFromInput)
            {
                if (String.IsNullOrWhiteSpace(_xPath))
                {
                    issues.Add(new ValidationIssue(this, "XPath is required", "An XPath statement is required", BreakLevel.Fatal, "XPath"));
                }
                else if (GetXPathExpression(_xPath) == null)
                {
                    issues.Add(new ValidationIssue(this, "XPath is invalid", "The XPath statement is invalid", BreakLevel.Fatal, "XPath"));
                }
            }

            return issues.ToArray();
        }

        #endregion
    }

    /// <summary>
    /// Pairs the target type with a list flag; Run converts each node to Type and returns either
    /// every node or only the first, according to IsList.
    /// </summary>
    [ValidationRules]
    public class XPathQueryRetrunType
    {
        [DataPairTypeListEditor]
        [WritableValue]
        [PropertyClassification(0, "Type", "Return Type")]
        [NullRule]
        public DecisionsType Type { get; set; }

        [PropertyClassification(1, "Is List", "Return Type")]
        [WritableValue]
        public bool IsList { get; set; }

        public override string ToString()
        {
            // Displays as "List of X" or just "X", using the type's name.
            if (IsList)
            {
                return "List of " + Type.Name;
            } else
                return Type.Name;
        }
    }

    [ValidationRules]
    public class XPathQueryNamespace
    {
        [WritableValue]
        [NullRule]
        [PropertyClassification("XML Namespace")]
        public string Prefix { get; set; }

        [WritableValue]
        [NullRule]
        [PropertyClassification("XML Namespace")]
        public string Uri { get; set; }

        public override string ToString()
        {
            // Blank parts show as ?, so Prefix a with an empty Uri displays as a="?".
            return String.Format("{0}=\"{1}\"", String.IsNullOrWhiteSpace(Prefix) ? "?" : Prefix, String.IsNullOrWhiteSpace(Uri) ? "?" : Uri);
        }
    }
}
