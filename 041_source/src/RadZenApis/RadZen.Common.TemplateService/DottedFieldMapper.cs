/*
 * Resolves a dotted path such as "model.Items[2].Name" against an object graph, one segment at a
 * time. Get splits the path and strips an optional trailing [n] index from each segment. It hands
 * the name to Map, which tries a dictionary key, then a public property, field or parameterless
 * method, then a JObject key. An unresolved segment raises FieldNotFoundException carrying its
 * name, while a null value part-way down ends the walk with null.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RadZen.Common.TemplateService
{
    public class DottedFieldMapper
    {
        public DottedFieldMapper()
        {
        }

        /// <summary>
        /// Group 1 holds the name and group 2 the optional digits, so "Items[2]" yields "Items" and
        /// "2", while "Items" leaves group 2 unmatched.
        /// </summary>
        public static Regex indexExpression = new Regex(@"^(.*?)(?:\[([0-9]+)\]){0,1}$");

        public static object Get(string field, object obj) {
            dynamic current = obj;
            string[] fields = field.Split(new Char[] { '.' });
            for (int i = 0; i < fields.Length; i++)
            {
                if (current == null) {
                    return null;
                }
                Match matches = indexExpression.Match(fields[i]);
                String fieldName = matches.Groups[1].Value;

                current = Map(fieldName, current);

                // The index is applied only when the value is an ICollection; otherwise the [n]
                // part is silently dropped.
                if (matches.Groups[2].Success && current is ICollection)
                {
                    int index = int.Parse(matches.Groups[2].Value);
                    current = current[index];
                }
            }
            return current;
        }

        private static object Map(string field, dynamic obj)
        {
            if (obj is IDictionary)
            {
                IDictionary dict = (obj as IDictionary);
                // A key missing from the dictionary falls through to reflection on the dictionary
                // object itself.
                try
                {
                    return dict[field];
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    // Ignore, handle at end.
                }
            }

            TypeInfo objType = ((Type)obj.GetType()).GetTypeInfo();

            PropertyInfo pi = objType.GetProperty(field);
            if (pi != null)
            {
                return pi.GetValue(obj);
            }

            FieldInfo fi = objType.GetField(field);
            if (fi != null)
            {
                return fi.GetValue(obj);
            }

            MethodInfo mi = objType.GetMethod(field);
            if (mi != null)
            {
                return mi.Invoke(obj, null);
            }

            if (obj is JObject)
            {
                return (obj as JObject)[field];
            }

            throw new FieldNotFoundException($"Property, field or method named {field} was not found.", field);
        }
    }

    public class FieldNotFoundException : Exception
    {
        public FieldNotFoundException(string msg, string field)
            : base(msg)
        {
            this.Field = field;
        }

        public string Field { get; private set; }
    }
}
