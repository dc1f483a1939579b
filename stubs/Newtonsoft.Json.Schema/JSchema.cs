// A replacement for the Newtonsoft.Json.Schema package, which can't be had here (AGPL or paid).
// It holds only the members that OtgCommon calls: the schema's keywords are read from its JSON, and
// validation is handed to NJsonSchema.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
    [Flags]
    public enum JSchemaType
    {
        None = 0,
        String = 1,
        Number = 2,
        Integer = 4,
        Boolean = 8,
        Object = 16,
        Array = 32,
        Null = 64
    }

    /// <summary>
    /// This stub's exception carries only a message; the library's exception also exposes the
    /// validation error, the path and the line position.
    /// </summary>
    public class JSchemaValidationException : JsonException
    {
        public JSchemaValidationException(string message) : base(message) { }
    }

    public class JSchema
    {
        private readonly JObject _json;
        private NJsonSchema.JsonSchema _validator;

        private JSchema(JObject json)
        {
            _json = json;
            Type = ReadType(json["type"]);
            Default = json["default"];
            If = Sub(json["if"]);
            Then = Sub(json["then"]);
            Else = Sub(json["else"]);
            // Here a single items schema and an items array both become a list, with nothing like
            // the library's ItemsPositionValidation to tell them apart.
            Items = json["items"] is JObject item ? new List<JSchema> { new JSchema(item) } : List(json["items"]);
            AllOf = List(json["allOf"]);
            AnyOf = List(json["anyOf"]);
            OneOf = List(json["oneOf"]);
            Properties = (json["properties"] as JObject)?.Properties()
                .ToDictionary(p => p.Name, p => Sub(p.Value)) ?? new Dictionary<string, JSchema>();
        }

        public static JSchema Load(JsonReader reader)
        {
            return new JSchema((JObject)JToken.Load(reader));
        }

        public JSchemaType? Type { get; }
        public IDictionary<string, JSchema> Properties { get; }
        public IList<JSchema> Items { get; }
        public IList<JSchema> AllOf { get; }
        public IList<JSchema> AnyOf { get; }
        public IList<JSchema> OneOf { get; }
        public JToken Default { get; }
        public JSchema If { get; }
        public JSchema Then { get; }
        public JSchema Else { get; }

        public override string ToString()
        {
            return _json.ToString();
        }

        internal ICollection<string> Validate(JToken token)
        {
            _validator = _validator ?? NJsonSchema.JsonSchema.FromJsonAsync(_json.ToString()).GetAwaiter().GetResult();
            return _validator.Validate(token).Select(e => e.ToString()).ToList();
        }

        private static JSchema Sub(JToken token)
        {
            return token is JObject json ? new JSchema(json) : null;
        }

        private static IList<JSchema> List(JToken token)
        {
            return (token as JArray)?.Select(Sub).Where(s => s != null).ToList() ?? new List<JSchema>();
        }

        private static JSchemaType? ReadType(JToken token)
        {
            if (token == null)
            {
                return null;
            }
            var names = token is JArray array ? array.Select(t => (string)t) : new[] { (string)token };
            return names.Aggregate(JSchemaType.None, (type, name) => type | Enum.Parse<JSchemaType>(name, true));
        }
    }

    /// <summary>
    /// Reads through another reader and validates the whole document against Schema once its last
    /// token has been read.
    /// </summary>
    public class JSchemaValidatingReader : JsonReader
    {
        private readonly JsonReader _reader;
        private JTokenWriter _document = new JTokenWriter();

        public JSchemaValidatingReader(JsonReader reader)
        {
            _reader = reader;
        }

        public JSchema Schema { get; set; }

        public override JsonToken TokenType => _reader.TokenType;
        public override object Value => _reader.Value;
        public override Type ValueType => _reader.ValueType;
        public override int Depth => _reader.Depth;
        public override string Path => _reader.Path;

        /// <summary>
        /// In this stub validation runs only after a whole top-level value has been read, and every
        /// error is reported in one exception. The library's reader checks each token as it is
        /// read.
        /// </summary>
        public override bool Read()
        {
            if (!_reader.Read())
            {
                return false;
            }
            _document.WriteToken(_reader, false);
            bool started = TokenType == JsonToken.StartObject || TokenType == JsonToken.StartArray ||
                           TokenType == JsonToken.StartConstructor || TokenType == JsonToken.PropertyName;
            if (Depth == 0 && !started && Schema != null)
            {
                var errors = Schema.Validate(_document.Token);
                _document = new JTokenWriter();
                if (errors.Count > 0)
                {
                    throw new JSchemaValidationException("JSON is not valid against the schema: " + string.Join("; ", errors));
                }
            }
            return true;
        }
    }

    public static class JTokenSchemaExtensions
    {
        public static bool IsValid(this JToken token, JSchema schema)
        {
            return schema.Validate(token).Count == 0;
        }
    }
}
