using System;
using System.Text.Json;

namespace JalraRix.DPeM.Broker
{
    /// <summary>
    /// One element of the metadata's "updates" array. A missing field reads as null, and a "type"
    /// or "severity" that names no member reads as the Unknown member.
    /// </summary>
    internal class UpdateItem : IUpdateItem
    {
        private UpdateType _type;
        private UpdateSeverity _severity;
        private string _newVersion;
        private string _description;

        public UpdateType Type => _type;
        public UpdateSeverity Severity => _severity;
        public string NewVersion => _newVersion;
        public string Description => _description;

        /// <summary>
        /// version is the metadata's format version; every format so far has the same fields.
        /// </summary>
        public UpdateItem(int version, JsonElement updateItem)
        {
            _type = ReadEnum(updateItem, "type", UpdateType.UpdateTypeUknown);
            _severity = ReadEnum(updateItem, "severity", UpdateSeverity.UpdateSeverityUnknown);
            _newVersion = ReadString(updateItem, "newVersion");
            _description = ReadString(updateItem, "description");
        }

        private static T ReadEnum<T>(JsonElement updateItem, string name, T unknown) where T : struct, Enum
        {
            if (updateItem.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out int number) && Enum.IsDefined(typeof(T), number))
            {
                return (T)(object)number;
            }
            return unknown;
        }

        private static string ReadString(JsonElement updateItem, string name)
        {
            return updateItem.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;
        }
    }
}
