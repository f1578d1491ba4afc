// Stands in for the MvvmCross Json plugin (MvvmCross.Plugin.Json), on Newtonsoft.Json as the real one is. Not the program.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MvvmCross.Base
{
    public interface IMvxJsonConverter
    {
        T DeserializeObject<T>(string inputText);
        T DeserializeObject<T>(Stream stream);
        object DeserializeObject(Type type, string inputText);
        string SerializeObject(object toSerialise);
    }

}

namespace MvvmCross.Plugin.Json
{
    using MvvmCross.Base;

    public class MvxJsonConverter : IMvxJsonConverter
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = new List<JsonConverter> { new MvxEnumJsonConverter() },
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
        };

        public T DeserializeObject<T>(string inputText) => JsonConvert.DeserializeObject<T>(inputText, Settings);

        public T DeserializeObject<T>(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            using (var json = new JsonTextReader(reader))
                return JsonSerializer.Create(Settings).Deserialize<T>(json);
        }

        public object DeserializeObject(Type type, string inputText) => JsonConvert.DeserializeObject(inputText, type, Settings);

        public string SerializeObject(object toSerialise) => JsonConvert.SerializeObject(toSerialise, Formatting.None, Settings);
    }

    /// <summary>Writes enums by name and reads them by name or number.</summary>
    public class MvxEnumJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            return Enum.Parse(Nullable.GetUnderlyingType(objectType) ?? objectType, reader.Value.ToString(), true);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
    }
}
