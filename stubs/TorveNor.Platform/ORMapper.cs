// Stand-in for the TorveNor platform's object-relational mapper: one in-memory store of entities by type
// and id, shared by every ORM, FolderService and ConfigurationStorageService. A query counts stored
// entities of a table that meet its where conditions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TorveNor.Data.ORMapper
{
    /// <summary>Names an entity's table and the property that holds its id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ORMEntityAttribute : Attribute
    {
        public ORMEntityAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        public string KeyProperty { get; set; }

        public static ORMEntityAttribute Of(Type type)
        {
            return type.GetCustomAttribute<ORMEntityAttribute>();
        }

        public string GetTableName(Type type)
        {
            return TableName;
        }
    }

    public class DynamicORM
    {
        private static readonly Dictionary<Type, Dictionary<string, object>> Entities = new Dictionary<Type, Dictionary<string, object>>();

        private static Dictionary<string, object> Table(Type type)
        {
            if (!Entities.TryGetValue(type, out var table))
                Entities[type] = table = new Dictionary<string, object>();
            return table;
        }

        /// <summary>Gives null for a missing id.</summary>
        public object Fetch(Type type, string id)
        {
            lock (Entities)
                return Table(type).TryGetValue(id, out object entity) ? entity : null;
        }

        public bool Exists(Type type, string id)
        {
            return Fetch(type, id) != null;
        }

        public void Store(object entity)
        {
            Type type = entity.GetType();
            string id = (string)type.GetProperty(ORMEntityAttribute.Of(type).KeyProperty).GetValue(entity);
            lock (Entities)
                Table(type)[id] = entity;
        }

        public void Delete(Type type, string id)
        {
            lock (Entities)
                Table(type).Remove(id);
        }

        internal List<T> All<T>()
        {
            lock (Entities)
                return Table(typeof(T)).Values.Cast<T>().ToList();
        }

        public int RunQueryForCount(SimpleSelectStatement statement)
        {
            lock (Entities)
                return Entities.Where(t => ORMEntityAttribute.Of(t.Key)?.GetTableName(t.Key) == statement.TableName)
                               .SelectMany(t => t.Value.Values)
                               .Count(statement.Where.Matches);
        }
    }

    public class ORM<T> : DynamicORM
    {
        public T Fetch(string id)
        {
            return (T)Fetch(typeof(T), id);
        }
    }

    public class SimpleSelectStatement
    {
        public SimpleSelectStatement(string tableName, WhereCondition where)
        {
            TableName = tableName;
            Where = where;
        }

        public string TableName { get; }

        public WhereCondition Where { get; }
    }

    public abstract class WhereCondition
    {
        internal abstract bool Matches(object entity);
    }

    public enum QueryMatchType
    {
        Equals,
        IsNull
    }

    /// <summary>Compares a field, named in snake case after the entity's property (entity_folder_id is EntityFolderID).</summary>
    public class FieldWhereCondition : WhereCondition
    {
        private readonly string _field;
        private readonly QueryMatchType _matchType;
        private readonly object _value;

        public FieldWhereCondition(string field, QueryMatchType matchType, object value)
        {
            _field = field;
            _matchType = matchType;
            _value = value;
        }

        public KeyFieldConverter FieldConverter { get; set; }

        internal override bool Matches(object entity)
        {
            PropertyInfo property = entity.GetType().GetProperties()
                .Single(p => string.Equals(p.Name, _field.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
            object actual = property.GetValue(entity);
            return _matchType == QueryMatchType.IsNull ? actual == null : Equals(actual, _value);
        }
    }

    /// <summary>Marks a field that holds an entity's key.</summary>
    public class KeyFieldConverter
    {
    }

    public class AndWhereSet : WhereCondition
    {
        private readonly WhereCondition[] _conditions;

        public AndWhereSet(WhereCondition[] conditions)
        {
            _conditions = conditions;
        }

        internal override bool Matches(object entity)
        {
            return _conditions.All(c => c.Matches(entity));
        }
    }

    public static class LogicalDeleteHelper
    {
        /// <summary>Keeps the entities that are not deleted.</summary>
        public static WhereCondition GetDeletedWhere()
        {
            return new FieldWhereCondition("deleted", QueryMatchType.Equals, false);
        }
    }

    public abstract class AbstractEntityExtensionData
    {
        public string ExtensionId { get; set; }

        public string EntityId { get; set; }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }

        public string EntityTypeName { get; set; }

        public string EntityID { get; set; }
    }
}
