/*
 * Handles all JSON reading and writing through one shared Newtonsoft.Json settings object, and
 * defines the plain shapes that get persisted. Read turns a JSON null into an exception instead of
 * returning null. Clone writes a value to JSON text and reads it back, so the result is built from
 * that text. DeathsConverter reads a string map from either of two layouts but always writes it as
 * an object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlroTec.Domain;

namespace AlroTec.Persistence;
public static class Json
{
    /// <summary>
    /// Member names become camelCase, even names set explicitly on members, while dictionary keys
    /// keep their spelling; nesting is capped at 64 levels and type names are neither written nor
    /// honored.
    /// </summary>
    public static readonly JsonSerializerSettings Settings = new() { ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = true } }, MaxDepth = 64, TypeNameHandling = TypeNameHandling.None };
    public static string Write(object value) => JsonConvert.SerializeObject(value, Settings);
    /// <summary>
    /// JSON text "null" gives a null result, which is turned into InvalidDataException here.
    /// </summary>
    public static T Read<T>(string value) => JsonConvert.DeserializeObject<T>(value, Settings) ?? throw new InvalidDataException("Empty JSON");
    public static T Clone<T>(T value) => Read<T>(Write(value));
}
public sealed class JournalRecord { public long Revision; public bool Delta; public string State = ""; public string Hash = ""; }
public sealed class JournalChange { public bool Remove; public JToken Value; public string[] Path = Array.Empty<string>(); }
public sealed class BestFile
{
    public int SchemaVersion = 1;
    public Dictionary<string, long> Checkpoints = new();
    public List<BestRecord> Players = new();
}
public sealed class DeathsConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string> ReadJson(JsonReader reader, Type objectType, Dictionary<string, string> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var result = existingValue ?? new();
        if (reader.TokenType == JsonToken.Null) return result;
        // An array of names becomes keys with empty values, e.g. ["a","b"] gives {a:"", b:""}; a
        // null element throws.
        if (reader.TokenType == JsonToken.StartArray)
            foreach (var token in JArray.Load(reader))
                result[(string)token ?? throw new InvalidDataException("Invalid death record")] = "";
        else foreach (var property in JObject.Load(reader).Properties())
            result[property.Name] = (string)property.Value ?? "";
        return result;
    }
    public override void WriteJson(JsonWriter writer, Dictionary<string, string> value, JsonSerializer serializer)
    {
        writer.WriteStartObject();
        // A null map is written as an empty object, not as JSON null.
        if (value != null) foreach (var pair in value) { writer.WritePropertyName(pair.Key); writer.WriteValue(pair.Value); }
        writer.WriteEndObject();
    }
}
