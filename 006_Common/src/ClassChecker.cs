/*
 * Reflects over a type's public properties and returns the names of those that lack a given
 * attribute, so a caller can check that every property of a class is marked. An empty array means
 * every property has the attribute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common
{
    public class ClassChecker
    {

        /// <summary>
        /// Get properties of <param name="type">type</param> without custom attribute <param name="attributeType">attributeType</param>
        /// </summary>
        /// <param name="type"></param>
        /// <param name="attributeType"></param>
        /// <returns></returns>
        public static String[] CheckCompulsaryPropertyAttributes(Type type, Type attributeType)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            if (attributeType == null)
                throw new ArgumentNullException("attributeType");

            var badAttributes = new List<string>();

            foreach (PropertyInfo prop in type.GetProperties())
            {
                bool found = false;
                foreach (var attrib in prop.GetCustomAttributes(false))
                {
                    // The test is by exact type, so an attribute class derived from attributeType
                    // does not count as a match.
                    if (attrib.GetType().Equals(attributeType))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    badAttributes.Add(prop.Name);
            }

            return badAttributes.ToArray();
        }
    }
}
