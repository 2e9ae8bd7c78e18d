/*
 * Converts PipeMethodCalls messages to and from UTF-8 JSON bytes, using the JsonSerializerOptions
 * given at construction for both directions. Serialize writes the object into a memory stream
 * through a JSON writer and returns a copy of the bytes. Deserialize reads bytes back into the
 * runtime type the caller asks for.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using PipeMethodCalls;

namespace BelneVan.Adem.Agents.IO
{
    public class NamedPipeJsonSerializer : IPipeSerializer
    {
        private JsonSerializerOptions serializerOptions;

        public NamedPipeJsonSerializer(JsonSerializerOptions serializerOptions)
        {
            this.serializerOptions = serializerOptions;
        }

        [UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode", Justification = "The required TypeInfoResolver is passed in via the JsonSerializerOptions parameter")]
        public object Deserialize(byte[] data, Type type)
        {
            var result = JsonSerializer.Deserialize(data, type, serializerOptions);

            // A JSON payload of the literal null deserializes to null, so it is rejected here to
            // ensure callers never receive a null object.
            if (result == null)
            {
                throw new Exception("Deserilize returned a null reference");
            }

            return result;
        }

        [UnconditionalSuppressMessage("AssemblyLoadTrimming", "IL2026:RequiresUnreferencedCode", Justification = "The required TypeInfoResolver is passed in via the JsonSerializerOptions parameter")]
        public byte[] Serialize(object o)
        {
            using (var stream = new MemoryStream())
            using (var writer = new Utf8JsonWriter(stream))
            {
                JsonSerializer.Serialize(writer, o, serializerOptions);
                return stream.ToArray();
            }
        }
    }
}
