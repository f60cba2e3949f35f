// Small working replacement for sdf.XPath, an XPath navigator over objects that no registry serves;
// written from the calls that the XPath Query step makes. The document element is the object, named
// after its type; each public property and field with a value is a child element named after it; the
// items of a collection are child elements named after their type; a string, number, bool, enum or
// date is the text of its element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;

namespace sdf.XPath
{
    public class ObjectXPathContext
    {
        internal readonly NameTable NameTable = new NameTable();

        /// <summary>With DetectLoops, an object already among a node's ancestors is not expanded again.</summary>
        public bool DetectLoops { get; set; }

        public XPathNavigator CreateNavigator(object obj)
        {
            return new ObjectXPathNavigator(new ObjectNode(this, null, 0, XPathNodeType.Root, string.Empty, obj));
        }
    }

    /// <summary>One node of the object tree; its children are made when first asked for.</summary>
    internal class ObjectNode
    {
        private List<ObjectNode> _children;

        public ObjectNode(ObjectXPathContext context, ObjectNode parent, int index, XPathNodeType nodeType, string name, object obj)
        {
            Context = context;
            Parent = parent;
            Index = index;
            NodeType = nodeType;
            Name = context.NameTable.Add(name);
            Object = obj;
        }

        public ObjectXPathContext Context { get; }

        public ObjectNode Parent { get; }

        public int Index { get; }

        public XPathNodeType NodeType { get; }

        public string Name { get; }

        public object Object { get; }

        public List<ObjectNode> Children
        {
            get { return _children ??= CreateChildren().ToList(); }
        }

        public string Value
        {
            get { return NodeType == XPathNodeType.Text ? ToText(Object) : string.Concat(Children.Select(c => c.Value)); }
        }

        private static bool IsScalar(object obj)
        {
            return obj is string || obj is bool || obj is DateTime || obj is Enum || obj is decimal || obj.GetType().IsPrimitive;
        }

        private static string ToText(object obj)
        {
            switch (obj)
            {
                case bool b:
                    return XmlConvert.ToString(b);
                case DateTime d:
                    return XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind);
                default:
                    return Convert.ToString(obj, CultureInfo.InvariantCulture);
            }
        }

        private static string TypeName(object obj)
        {
            return XmlConvert.EncodeLocalName(obj.GetType().Name);
        }

        private IEnumerable<(XPathNodeType, string, object)> ChildItems()
        {
            if (NodeType == XPathNodeType.Root)
            {
                yield return (XPathNodeType.Element, TypeName(Object), Object);
                yield break;
            }
            if (NodeType != XPathNodeType.Element)
                yield break;
            if (IsScalar(Object))
            {
                yield return (XPathNodeType.Text, string.Empty, Object);
                yield break;
            }
            for (ObjectNode ancestor = Parent; Context.DetectLoops && ancestor != null && ancestor.NodeType == XPathNodeType.Element; ancestor = ancestor.Parent)
            {
                if (ReferenceEquals(ancestor.Object, Object))
                    yield break;
            }
            if (Object is IEnumerable items)
            {
                foreach (object item in items)
                    if (item != null)
                        yield return (XPathNodeType.Element, TypeName(item), item);
                yield break;
            }
            foreach (MemberInfo member in Object.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = member is FieldInfo field ? field.GetValue(Object)
                    : member is PropertyInfo property && property.CanRead && property.GetIndexParameters().Length == 0 ? property.GetValue(Object)
                    : null;
                if (value != null)
                    yield return (XPathNodeType.Element, XmlConvert.EncodeLocalName(member.Name), value);
            }
        }

        private IEnumerable<ObjectNode> CreateChildren()
        {
            int index = 0;
            foreach (var (nodeType, name, obj) in ChildItems())
                yield return new ObjectNode(Context, this, index++, nodeType, name, obj);
        }
    }

    public class ObjectXPathNavigator : XPathNavigator
    {
        private ObjectNode _node;

        internal ObjectXPathNavigator(ObjectNode node)
        {
            _node = node;
        }

        /// <summary>The object that the node stands for.</summary>
        public object Object
        {
            get { return _node.Object; }
        }

        public override XmlNameTable NameTable
        {
            get { return _node.Context.NameTable; }
        }

        public override XPathNodeType NodeType
        {
            get { return _node.NodeType; }
        }

        public override string LocalName
        {
            get { return _node.Name; }
        }

        public override string Name
        {
            get { return _node.Name; }
        }

        public override string NamespaceURI
        {
            get { return string.Empty; }
        }

        public override string Prefix
        {
            get { return string.Empty; }
        }

        public override string BaseURI
        {
            get { return string.Empty; }
        }

        public override bool IsEmptyElement
        {
            get { return _node.NodeType == XPathNodeType.Element && _node.Children.Count == 0; }
        }

        public override string Value
        {
            get { return _node.Value; }
        }

        public override XPathNavigator Clone()
        {
            return new ObjectXPathNavigator(_node);
        }

        public override bool IsSamePosition(XPathNavigator other)
        {
            return other is ObjectXPathNavigator navigator && navigator._node == _node;
        }

        public override bool MoveTo(XPathNavigator other)
        {
            if (other is not ObjectXPathNavigator navigator)
                return false;
            _node = navigator._node;
            return true;
        }

        public override bool MoveToFirstChild()
        {
            return MoveToChildOf(_node, 0);
        }

        public override bool MoveToNext()
        {
            return _node.Parent != null && MoveToChildOf(_node.Parent, _node.Index + 1);
        }

        public override bool MoveToPrevious()
        {
            return _node.Parent != null && MoveToChildOf(_node.Parent, _node.Index - 1);
        }

        private bool MoveToChildOf(ObjectNode parent, int index)
        {
            if (index < 0 || index >= parent.Children.Count)
                return false;
            _node = parent.Children[index];
            return true;
        }

        public override bool MoveToParent()
        {
            if (_node.Parent == null)
                return false;
            _node = _node.Parent;
            return true;
        }

        public override bool MoveToFirstAttribute()
        {
            return false;
        }

        public override bool MoveToNextAttribute()
        {
            return false;
        }

        public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
        {
            return false;
        }

        public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
        {
            return false;
        }

        public override bool MoveToId(string id)
        {
            return false;
        }
    }
}
