/*
 * Newtonsoft.Json helpers for searching a JSON tree. They collect the values of properties with a
 * given name, read the primitive value at a property position, and find the property name that
 * owns a token. FindTokens recurses down the tree and GetName walks up it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Obdalia.Pub.Map;

namespace Obdalia.Int.Platform.FormatMapper
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Collects, depth-first in document order, the values of every property whose name matches
        /// exactly. The search continues inside a matched value, so nested properties with the same
        /// name are also returned. A primitive root gives an empty list.
        /// </summary>
        public static List<JToken> FindTokens(this JToken containerToken, string name)
        {
            List<JToken> matches = new List<JToken>();
            FindTokens(containerToken, name, matches);
            return matches;
        }

        /// <summary>
        /// For an object, reads the property at iIndex, counting from 0, and succeeds only when its
        /// value is primitive. For an array, returns the first element that succeeds. For example,
        /// [{"a":{}},{"x":"1","y":"2"}] with index 1 skips the first element, which has only one
        /// property, and yields "2".
        /// </summary>
        public static bool PropertyValueAtIndex(this JToken containerToken, int iIndex, out string sPropValue)
        {
            bool bValueFound = false;
            sPropValue = string.Empty;

            if (containerToken.Type == JTokenType.Array)
            {
                var childToken = containerToken.Children();
                int i = 0;
                while (!bValueFound && i < childToken.Count())
                {
                    bValueFound = childToken.ElementAt(i).PropertyValueAtIndex(iIndex, out sPropValue);
                    if (!bValueFound) i++;
                }
            }
            else
            {
                var props = containerToken.Children<JProperty>();
                if (props.Count() > iIndex)
                {
                    // A property's first child is its value.
                    JToken prop = ((IEnumerable<JToken>)props.ElementAt(iIndex)).First();
                    if (prop is JValue)
                    {
                        sPropValue = prop.Value<string>();
                        bValueFound = true;
                    }
                }
            }

            return bValueFound;
        }

        public static string GetName(this JToken containerToken)
        {
            string sPropValue = string.Empty;

            switch (containerToken.Type)
            {
                case JTokenType.Array:
                    // An array takes its name only from a parent property; a bare root array or
                    // an array inside an array leaves the result empty.
                    JProperty arrayProperty = containerToken.Parent as JProperty;
                    if (arrayProperty != null)
                    {
                        sPropValue = arrayProperty.Name;
                    }
                    break;
                case JTokenType.Object:
                    // An object takes the name of the nearest property above it, so each object in
                    // {"items":[{}]} gives items. A root object gives an empty string.
                    JToken parentToken = containerToken.Parent;
                    bool bValueFound = false;
                    while (!bValueFound && parentToken != null)
                    {
                        if (parentToken is JProperty)
                        {
                            sPropValue = ((JProperty)parentToken).Name;
                            bValueFound = true;
                        }
                        else
                        {
                            parentToken = parentToken.Parent;
                        }
                    }
                    break;
                case JTokenType.Property:
                    sPropValue = ((JProperty)containerToken).Name;
                    break;
                default:
                    // Values and other tokens use their parent's name; for example, the 3 in
                    // {"qty":3} gives qty.
                    if (containerToken.Parent != null)
                    {
                        sPropValue = containerToken.Parent.GetName();
                    }
                    break;
            }

            return sPropValue;
        }

        private static void FindTokens(JToken containerToken, string name, List<JToken> matches)
        {
            switch (containerToken.Type)
            {
                case JTokenType.Object:
                    foreach (JProperty child in containerToken.Children<JProperty>())
                    {
                        if (child.Name == name)
                        {
                            matches.Add(child.Value);
                        }
                        FindTokens(child.Value, name, matches);
                    }
                    break;
                case JTokenType.Array:
                    foreach (JToken child in containerToken.Children())
                    {
                        FindTokens(child, name, matches);
                    }
                    break;
            }
        }
    }
}
