/*
 * Resolves a dotted path such as "Order.Items[2].Name" against an object graph, one segment at a
 * time. Map looks each segment up first as a dictionary key, then as a public property, field or
 * parameterless method through reflection, then as a JObject member, and an optional [n] suffix
 * then indexes into the result. A null anywhere along the path yields null, and a name that cannot
 * be resolved raises FieldNotFoundException.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace Soltelin.Common
{
    public class DottedFieldMapper
    {
        /// <summary>
        /// Group 1 captures the name and group 2 the optional trailing index, so "Items[2]" gives
        /// "Items" and "2".
        /// </summary>
        public static Regex indexExpression = new Regex(@"^(.*?)(?:\[([0-9]+)\]){0,1}$");

        public static object Get(string field, object obj)
        {
            dynamic current = obj;
            string[] fields = field.Split('.');
            
            for (int i = 0; i < fields.Length; i++)
            {
                if (current == null)
                {
                    return null;
                }
                Match match = indexExpression.Match(fields[i]);
                string specificField = match.Groups[1].Value;
                current = Map(specificField, current);
                // The index is ignored when the mapped value is not an ICollection, and the whole
                // value is kept as the result.
                if (match.Groups[2].Success && current is ICollection)
                {
                    int index = int.Parse(match.Groups[2].Value);
                    current = current[index];
                }
            }
            return current;
        }

        static object Map(string field, dynamic obj)
        {
            if (obj is IDictionary)
            {
                IDictionary dic = (obj as IDictionary);
                // A dictionary whose indexer throws KeyNotFoundException, such as
                // ConsolidatedDictionary, falls through to the reflection lookups below.
                try
                {
                    return dic[field];
                }
                catch (KeyNotFoundException)
                {
                }
            }

            var objType = (obj.GetType() as Type).GetTypeInfo();


            var property = objType.GetProperty(field);
            if (property != null)
            {
                return property.GetValue(obj);
            }

            var aField = objType.GetField(field);
            if (aField != null)
            {
                return aField.GetValue(obj);
            }

            var method = objType.GetMethod(field);
            if (method != null)
            {
                return method.Invoke(obj, null);
            }

            if (obj is JObject)
            {
                return (obj as JObject)[field];
            }
            
            throw new FieldNotFoundException("Property, field or method named " + field + " was not found.", field);
        }
    }

    public class FieldNotFoundException : Exception
    {
        public FieldNotFoundException(string msg, string field) : base(msg)
        {
            Field = field;
        }

        public string Field { get; private set; }
    }
}
