/*
 * Fills missing values in JSON data from the "default" keywords of a JSON schema. It first walks
 * the schema to build one token of defaults, where object defaults are assembled from member
 * defaults and allOf branches. It then merges that token into the loaded data so that values
 * already in the data win. Finally it walks the schema again to apply if/then/else branches whose
 * defaults depend on the merged data. Data objects are filled in place, and conflicting JSON types
 * between data and defaults, or between two defaults, raise TypeDoNotMatchException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;


namespace OtgCommon.Json
{
    /// <summary>
    /// Raised when a default and the value it is merged with have different JSON token types, or
    /// when a schema's default does not match its array or object type.
    /// </summary>
    public class TypeDoNotMatchException : System.ArgumentException
    {

        public TypeDoNotMatchException(string reason, string paramName) : base(reason, paramName) { }
    }

    internal class SchemaDefaultsInsertor
    {
        /// <summary>
        /// The schema reader is read to its end before the data reader. If the data reader
        /// validates, that validation runs here while the data is loaded, before any default is
        /// added.
        /// </summary>
        public JToken InsertDefaultValuesToJsonObject(JsonReader schemaReader, JsonReader jsonReader)
        {
            logger.Trace("+++ InsertDefaultValuesToJsonObject(JsonReader, JsonReader)");
            
            JSchema schema = JSchema.Load(schemaReader);
            JToken jsonToken = JToken.Load(jsonReader);
            JToken result = InsertDefaultValuesToJsonObject(schema, jsonToken);
            
            logger.Trace("--- InsertDefaultValuesToJsonObject(JsonReader, JsonReader)");
            return result;
        }


        /// <summary>
        /// Defaults are merged before conditionals are tested, so an if clause sees the data with
        /// schema defaults already filled in.
        /// </summary>
        public JToken InsertDefaultValuesToJsonObject(JSchema schema, JToken original)
        {
            logger.Trace("+++ InsertDefaultValuesToJsonObject(JSchema, JToken)");
            
            JToken defaults = GetDefaults(schema);
            JToken merged = MergeDefaultsToObject(original, defaults);
            JToken result = PostProcess(schema, merged);
            
            logger.Trace("--- InsertDefaultValuesToJsonObject(JSchema, JToken)");
            return result;
        }
        

        /// <summary>
        /// Get default values for a JSON schema
        /// </summary>
        /// <remarks>
        /// if 'schema' is of type JSON array (JArray): 
        ///     if schema.Default is not NULL, it must be a JArray, otherwise an Exception is thrown.
        ///     result is schema.Default.
        /// if 'schema' is of type JSON object (JObject):
        ///     if schema.Default is not NULL, it must be a JObject, otherwise an Exception is thrown.
        ///     result will be schema.Default
        ///     - OR -
        ///     result is computed by concatenating default values of its memebers (children)
        ///     - OR -
        ///     result is NULL if schema.Default is NULL and no default values can be concatenated from its members.
        /// if 'schema' is of basic types (JSON string/number/boolean/null):
        ///     result is schema.Default
        /// if 'schema.Type' is NULL,
        ///     result is schema.Default
        /// if 'schema' contains a list of sub-schemas joint by the JSON keyword 'allOf'
        ///     they are handled the same logic as above and a final result is computed by merging
        ///     their default values together.
        /// </remarks>
        public JToken GetDefaults(JSchema schema)
        {
            logger.Trace("+++ GetDefaults()");
            logger.Trace(schema.ToString());
            JToken defaults = null;
            
            JSchemaType jsonType;
            // When the schema gives no type, one is inferred: properties imply an object and items
            // imply an array; otherwise only the schema's own default is used.
            if (schema.Type.HasValue)
            {
                jsonType = schema.Type.Value;
            }
            else if (schema.Properties?.Count > 0) 
            {
                jsonType = JSchemaType.Object;
            }
            else if (schema.Items?.Count > 0)
            {
                jsonType = JSchemaType.Array;
            }
            else
            {
                jsonType = JSchemaType.None;
            }
            logger.Trace("schema.Type is {type}", jsonType);
            // Scalar flags are tested first, so a schema typed as, for example,
            // ["string","object"] is handled as a scalar and its members' defaults are not
            // collected.
            if ((jsonType & (JSchemaType.String |
                             JSchemaType.Number |
                             JSchemaType.Integer |
                             JSchemaType.Boolean |
                             JSchemaType.Null)) != 0)
            {
                defaults = schema.Default;
            }
            else if (jsonType == JSchemaType.None)
            {
                defaults = schema.Default;
            }
            else if ((jsonType & JSchemaType.Array) != 0)
            {
                defaults = GetDefaultsFromArray(schema);
            }
            else if ((jsonType & JSchemaType.Object) != 0)
            {
                defaults = GetDefaultsFromObject(schema);
            }
            else
            {
                throw new NotImplementedException($"JSON schema type: {schema.Type.ToString()} is not supportted.");
            }

            // Each allOf branch's defaults are merged over what was gathered so far, in order. A
            // later scalar or array replaces an earlier one, objects are combined member by
            // member, and differing token types throw.
            if (schema.AllOf?.Count > 0)
            {
                foreach (JSchema allOf in schema.AllOf)
                {
                    JToken tmp = GetDefaults(allOf);
                    defaults = MergeTwoDefaults(defaults, tmp);
                }
            }
            logger.Trace("--- GetDefaults()");
            return defaults;
        }


        /// <summary>
        /// See <see cref=" InsertDefaultValuesToJsonObject(JSchema, JToken) "/>
        /// </summary>
        /// <param name="original">user data</param>
        /// <param name="defaults">default values collected from json schema</param>
        /// <returns>user data merged with is default values</returns>
        private JToken MergeDefaultsToObject(JToken original, JToken defaults)
        {
            logger.Trace("+++ MergeDefaultsToObject()");
            
            // Differing token types raise an error only when both sides exist; integer and float
            // are both numbers, and a null on either side, or a JSON null in the data, is resolved
            // by the checks below.
            var numberTypes = new[] { JTokenType.Integer, JTokenType.Float };
            // Example: data 2 against default 2.5 passes this check and keeps 2, because an
            // Integer paired with a Float is the only type difference let through.
            if (original?.Type != defaults?.Type &&
                defaults != null && original != null && original.Type != JTokenType.Null &&
                !(numberTypes.Contains(original.Type) && numberTypes.Contains(defaults.Type)))
            {
                throw new TypeDoNotMatchException(
                    $"Expect types of json object and default values to be the same, got {original.Type.ToString()} and {defaults.Type.ToString()}.", 
                    nameof(original));
            }
            // A JSON null given in the data is kept as the user's value.
            if (defaults == null || original?.Type == JTokenType.Null)
            {
                logger.Trace("defaults is NULL");
                logger.Trace("--- MergeDefaultsToObject()");
                return original;
            }
            // A member absent from the data arrives here as null and takes the whole default
            // subtree.
            if (original == null)
            {
                logger.Trace("original is NULL");
                logger.Trace("--- MergeDefaultsToObject()");
                return defaults;
            }

            // From here both sides are present with matching types, so scalars and arrays keep the
            // data's value unchanged; arrays are never merged element by element.
            JToken result = original;
            logger.Trace("defaults.Type = {type}", defaults.Type.ToString());
            switch (defaults.Type)
            {
                case JTokenType.Boolean:
                case JTokenType.String:
                case JTokenType.Integer:
                case JTokenType.Float:
                    if (original == null)
                    {
                        result = defaults;
                    }
                    break;
                case JTokenType.Array:
                    if (original == null)
                    {
                        result = defaults;
                    }
                    // Arrays are not allowed to have default values for their elements.
                    break;
                // Example: data {"a":1} with defaults {"a":5,"b":{"c":true}} gives
                // {"a":1,"b":{"c":true}}.
                case JTokenType.Object:
                    JObject defaultsObject = defaults as JObject;
                    JObject originalObject = original as JObject;
                    foreach (var member in defaultsObject.Properties())
                    {
                        // The indexer returns null for a member missing from the data, which the
                        // recursive call turns into the default; the data object is modified in
                        // place.
                        originalObject[member.Name] = MergeDefaultsToObject(originalObject[member.Name], member.Value);
                    }
                    result = originalObject;
                    break;
                default:
                    if (original == null)
                    {
                        result = defaults;
                    }
                    break;
            }
            logger.Trace("--- MergeDefaultsToObject()");
            return result;
        }


        /// <summary>
        /// Applies if/then/else defaults at this schema level first, then descends into every
        /// allOf, oneOf and anyOf branch in that order, and then into each declared property, so
        /// nested conditionals are reached. Every oneOf and anyOf branch is visited without
        /// checking which one the data matches.
        /// </summary>
        private JToken PostProcess(JSchema schema, JToken merged)
        {
            logger.Trace("+++ PostProcess()");
            merged = HandleConditional(schema, merged);
            if (schema.AllOf?.Count > 0)
            {
                logger.Trace("handling conditionals in schema.AllOf");
                foreach (var subSchema in schema.AllOf)
                {
                    merged = PostProcess(subSchema, merged);
                }
            }
            if (schema.OneOf?.Count > 0)
            {
                logger.Trace("handling conditionals in schema.OneOf");
                foreach (var subSchema in schema.OneOf)
                {
                    merged = PostProcess(subSchema, merged);
                }
            }
            if (schema.AnyOf?.Count > 0)
            {
                logger.Trace("handling conditionals in schema.AnyOf");
                foreach (var subSchema in schema.AnyOf)
                {
                    merged = PostProcess(subSchema, merged);
                }
            }
            if (schema.Properties?.Count > 0)
            {
                logger.Trace("schema.Properties is not NULL, handling sub conditinoal");
                // When the data here is missing or not an object, a new object is built and used
                // only if some member yields a value; otherwise null is returned for this level.
                JObject dict = merged as JObject;
                bool canBeNull = false;
                if (dict == null)
                {
                    canBeNull = true;
                    dict = new JObject();
                }
                foreach (string memberName in schema.Properties.Keys)
                {
                    JSchema memberSchema = schema.Properties[memberName];
                    if (memberSchema != null)
                    {
                        // HandleConditional returns null for null input, so a member missing from
                        // the data comes back null, is not stored, and stays missing.
                        JToken result = PostProcess(memberSchema, dict[memberName]);
                        if (result != null)
                        {
                            dict[memberName] = result;
                            canBeNull = false;
                        }
                    }
                }
                if (canBeNull)
                {
                    merged = null;
                }
                else
                {
                    merged = dict;
                }
            }
            logger.Trace("--- PostProcess()");
            return merged;
        }
        
        
        /// <summary>
        /// Returns only the schema's own array default; defaults declared for items are not
        /// collected.
        /// </summary>
        private JToken GetDefaultsFromArray(JSchema schema)
        {
            logger.Trace("+++ GetDefaultsFromArray()");
            if (schema.Default != null && !(schema.Default is JArray))
            {
                // NOTE: according to the spec, 'default' stores the type of the JSON 
                // instance being annotated, which means JSON objects are represented
                // by JObject, JSON arrays are represented by JArray, etc...
                throw new TypeDoNotMatchException(
                    $"expect Default to be a JSON array (JArray), got: {schema.Default.Type.ToString()}", 
                    nameof(schema));
            }
            
            JToken defaults = schema.Default;
            logger.Trace("--- GetDefaultsFromArray()");
            
            return defaults;
        }


        /// <summary>
        /// Builds an object default by overlaying the members' defaults onto the schema's own
        /// object default. Example: default {"a":1,"b":2} with property a defaulting to 3 gives
        /// {"a":3,"b":2}. With no member defaults, the schema default, possibly null, is returned
        /// as is.
        /// </summary>
        private JToken GetDefaultsFromObject(JSchema schema)
        {
            logger.Trace("+++ GetDefaultsFromObject()");
            if (schema.Default != null && !(schema.Default is JObject))
            {
                throw new TypeDoNotMatchException(
                    $"expect Default to be a JSON object (JObject), got: {schema.Default.Type.ToString()}", 
                    nameof(schema));
            }
            JToken defaults = schema.Default;
            
            bool canBeNull = true;
            JToken memberDefaults = new JObject();
            
            IDictionary<string, JSchema> members = schema.Properties;
            foreach (string name in members.Keys)
            {
                JToken memberDefault = GetDefaults(members[name]);
                if (memberDefault != null)
                {
                    // memberDefaults[name] is still null here because each name appears once, so
                    // the merge yields the member's default, with nested objects rebuilt into a
                    // new JObject.
                    memberDefaults[name] = MergeTwoDefaults(memberDefaults[name], memberDefault);
                    canBeNull = false;
                }
            }

            if (canBeNull)
            {
                defaults = schema.Default;
            }
            else
            {
                // Member defaults are laid over the schema's own default, so for a name found in
                // both, the member's value wins.
                defaults = MergeTwoDefaults(defaults, memberDefaults);
            }
            
            logger.Trace("--- GetDefaultsFromObject()");
            return defaults;
        }


        /// <summary>
        /// Tests the data against the if schema and fills in defaults from then when it matches, or
        /// from else when it does not; data values still win over those defaults. A missing if, or
        /// null data, leaves the data unchanged, and a matching branch with no then adds nothing.
        /// </summary>
        private JToken HandleConditional(JSchema schema, JToken original)
        {
            logger.Trace("+++ HandleConditional()");
            if (schema.If == null || original == null)
            {
                logger.Trace("--- HandleConditional()");
                return original;
            }
            
            JToken defaults = null;
            if (original.IsValid(schema.If))
            {
                defaults = schema.Then == null ? null : GetDefaults(schema.Then);
            }
            else if (schema.Else != null)
            {
                defaults = GetDefaults(schema.Else);
            }
            
            JToken merged = original;
            if (defaults != null)
            {
                merged = MergeDefaultsToObject(original, defaults);
            }

            logger.Trace("--- HandleConditional()");
            return merged;
        }


        /// <summary>
        /// Returns the data when present, otherwise the schema's default, which is also handed back
        /// through the out parameter.
        /// </summary>
        private JToken MergeDefaultsFromBasicValue(JSchema schema, JToken original, out JToken defaults)
        {
            logger.Trace("+++ MergeDefaultsFromBasicValue()");
            defaults = schema.Default;
            JToken result = original == null ? defaults : original;
            logger.Trace("--- MergeDefaultsFromBasicValue()");
            return result;
        }


        /// <summary>
        /// Merges two default tokens where the second wins: scalars and arrays are replaced, and
        /// objects are merged member by member into the first, or into a new object when the first
        /// is null. Unlike MergeDefaultsToObject, an Integer against a Float counts as a mismatch
        /// and throws. Example: {"a":1,"b":2} then {"b":3} gives {"a":1,"b":3}.
        /// </summary>
        private JToken MergeTwoDefaults(JToken original, JToken defaults)
        {
            logger.Trace("+++ MergeTwoDefaults()");
            
            if (original?.Type != defaults?.Type &&
                defaults != null && original != null)
            {
                throw new TypeDoNotMatchException(
                    $"Expect types of json object and default values to be the same, got {original.Type.ToString()} and {defaults.Type.ToString()}.", 
                    nameof(original));
            }
            if (defaults == null)
            {
                logger.Trace("--- MergeTwoDefaults()");
                return original;
            }
            JToken result = original;
            switch (defaults.Type)
            {
                case JTokenType.Boolean:
                case JTokenType.String:
                case JTokenType.Integer:
                case JTokenType.Float:
                    result = defaults;
                    break;
                case JTokenType.Array:
                    result = defaults;
                    // Arrays are not allowed to have default values for their elements.
                    break;
                case JTokenType.Object:
                    JObject defaultsObject = defaults as JObject;
                    JObject originalObject = original as JObject;
                    if (originalObject == null)
                    {
                        originalObject = new JObject();
                    }
                    foreach (var member in defaultsObject.Properties())
                    {
                        originalObject[member.Name] = MergeTwoDefaults(originalObject[member.Name], member.Value);
                    }
                    result = originalObject;
                    break;
                default:
                    result = defaults;
                    break;
            }
            logger.Trace("--- MergeTwoDefaults()");
            return result;
        }


        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
