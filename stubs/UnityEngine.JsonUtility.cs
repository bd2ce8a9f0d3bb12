// Stand-in for Unity's JSON reader (UnityEngine.JsonUtility): FromJson fills the public fields of
// [Serializable] classes and arrays; a key missing from the text leaves its field at its default.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}
