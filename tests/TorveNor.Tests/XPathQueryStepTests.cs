/*
 * Tests XPathQueryStep on XML text and on plain object graphs. They check how ReturnType and
 * ReturnXml shape the "XPath Query Result" output, how namespace prefixes resolve, XPath supplied
 * as an input, and validation messages. The Run helper first asserts that the step reports no
 * validation issues, so each query here must be valid when configured on the step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.CoreSteps.StandardSteps;
using TorveNor.Design.Flow.CoreSteps.XML;
using TorveNor.Design.Flow.Mapping;
using Xunit;

namespace TorveNor.Tests
{
    public class XPathQueryStepTests
    {
        /// <summary>
        /// The document has two b elements whose text is "1" and "2".
        /// </summary>
        private const string Xml = "<a><b>1</b><b>2</b></a>";

        /// <summary>An object graph that holds itself.</summary>
        public class Loop
        {
            public string Name = "loop";
            public Loop Self;
        }

        private static object Run(XPathQueryStep step, object toQuery, string xPath = null)
        {
            Assert.Empty(step.GetValidationIssues());
            // The XPath input is always passed, and it is null unless given; the queried value
            // goes under "To Query".
            return step.Run(new StepStartData(new Dictionary<string, object> { ["To Query"] = toQuery, ["XPath"] = xPath }))["XPath Query Result"];
        }

        private static XPathQueryRetrunType ReturnType(Type type, bool isList)
        {
            return new XPathQueryRetrunType { Type = new DecisionsNativeType(type), IsList = isList };
        }

        [Fact]
        public void NodeSetOnXmlTextGivesTheNodeValues()
        {
            // Without a ReturnType, a node-set query yields the nodes' string values in an object
            // array.
            Assert.Equal(new object[] { "1", "2" }, Run(new XPathQueryStep { XPath = "//b" }, Xml));
        }

        [Fact]
        public void ReturnTypeShapesTheResult()
        {
            // An int list turns "1" and "2" into 1 and 2, while the non-list form of //b[2] gives
            // the single value 2.
            Assert.Equal(new object[] { 1, 2 }, Run(new XPathQueryStep { XPath = "//b", ReturnType = ReturnType(typeof(int), true) }, Xml));
            Assert.Equal(2, Run(new XPathQueryStep { XPath = "//b[2]", ReturnType = ReturnType(typeof(int), false) }, Xml));

            var count = new XPathQueryStep { XPath = "count(//b)" };
            // With no ReturnType set, a count() expression is expected to report double as its
            // result type.
            Assert.Equal(typeof(double), count.ReturnType.Type.GetNativeType());
            Assert.Equal(2.0, Run(count, Xml));
            Assert.Equal(false, Run(new XPathQueryStep { XPath = "boolean(//c)" }, Xml));
            Assert.Equal("2", Run(new XPathQueryStep { XPath = "string(//b[2])" }, Xml));
        }

        [Fact]
        public void NamespacesAndReturnXml()
        {
            var step = new XPathQueryStep { XPath = "//x:b", XmlNamespaces = new[] { new XPathQueryNamespace { Prefix = "x", Uri = "urn:x" } }, ReturnXml = true };
            // The returned outer XML of the matched node carries its namespace declaration.
            Assert.Equal(new object[] { "<b xmlns=\"urn:x\">1</b>" }, Run(step, "<a xmlns='urn:x'><b>1</b></a>"));
        }

        [Fact]
        public void XPathFromInput()
        {
            var step = new XPathQueryStep { IsXPathFromInput = true };
            Assert.Contains(step.InputData, d => d.Name == "XPath");
            Assert.Equal(new object[] { "2" }, Run(step, Xml, "//b[2]"));
            // The step has no XPath property set, so validation passes, and the malformed input
            // only fails at run time with an XPathException.
            Assert.Throws<XPathException>(() => Run(step, Xml, "//b["));
        }

        [Fact]
        public void ObjectsAreNavigatedByTheirMembers()
        {
            // Each array item is expected to appear as an element named after its type, with its
            // members as child elements and the boolean Success read as 'true'. The second match
            // leaves Success at its default of false.
            var matches = new[] { new RegexMatch { Value = "12", Index = 3, Success = true }, new RegexMatch { Value = "x", Index = 7 } };

            var found = (object[])Run(new XPathQueryStep { XPath = "//RegexMatch[Success='true']" }, matches);
            // A node-set match on an object returns that very instance.
            Assert.Same(matches[0], Assert.Single(found));
            Assert.Equal(new object[] { 3, 7 }, Run(new XPathQueryStep { XPath = "//Index", ReturnType = ReturnType(typeof(int), true) }, matches));
            // The Value "12" of the first match is converted to the int 12.
            Assert.Equal(12, Run(new XPathQueryStep { XPath = "//RegexMatch[1]/Value", ReturnType = ReturnType(typeof(int), false) }, matches));

            var loop = new Loop();
            loop.Self = loop;
            Assert.Equal(1.0, Run(new XPathQueryStep { XPath = "count(//Name)" }, loop));
        }

        [Fact]
        public void MissingOrMalformedXPathIsAFatalIssue()
        {
            // A whitespace XPath gives "XPath is required", and a malformed one gives a fatal
            // "XPath is invalid".
            Assert.Equal("XPath is required", Assert.Single(new XPathQueryStep { XPath = " " }.GetValidationIssues()).Message);
            ValidationIssue invalid = Assert.Single(new XPathQueryStep { XPath = "//b[" }.GetValidationIssues());
            Assert.Equal(("XPath is invalid", BreakLevel.Fatal), (invalid.Message, invalid.BreakLevel));
        }
    }
}
