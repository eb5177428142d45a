/*
 * Converts Godot Vector3 values to and from JSON objects with x, y and z number properties, for
 * use with System.Text.Json serialization.
 */
using Godot;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

public class Vector3JsonConverter : JsonConverter<Vector3>
{
    public override Vector3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The reader must sit on the object's opening brace; any other token, such as a bare
        // number or array, throws JsonException.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException();

        float x = 0, y = 0, z = 0;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var propertyName = reader.GetString();
            reader.Read();

            // Names match in any case, so "X" sets x; other properties are skipped, and an axis
            // that is absent stays 0.
            switch (propertyName.ToLower())
            {
                case "x":
                    x = (float)reader.GetDouble();
                    break;
                case "y":
                    y = (float)reader.GetDouble();
                    break;
                case "z":
                    z = (float)reader.GetDouble();
                    break;
            }
        }

        return new Vector3(x, y, z);
    }

    public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Writes lower-case names, which Read accepts, so written vectors read back unchanged.
        writer.WriteNumber("x", value.X);
        writer.WriteNumber("y", value.Y);
        writer.WriteNumber("z", value.Z);
        writer.WriteEndObject();
    }
}
