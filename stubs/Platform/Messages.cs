// Stand-in for the platform's message library (audit trail, configuration and timer messages) and
// its utilities. Written from the callers in src/.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages
{
    public class AuditEntry
    {
        public AuditEntry()
        {
        }

        public AuditEntry(AuditEntry entry)
        {
            (RecordType, Originator, UserName, Subtype, Device, Detail) = (entry.RecordType, entry.Originator, entry.UserName, entry.Subtype, entry.Device, entry.Detail);
            (Int1, Int2, Int3, Int4, Str1, Str2, Str3, Str4) = (entry.Int1, entry.Int2, entry.Int3, entry.Int4, entry.Str1, entry.Str2, entry.Str3, entry.Str4);
            Timestamp = entry.Timestamp;
        }

        public string RecordType { get; set; }
        public string Originator { get; set; }
        public string UserName { get; set; }
        public string Subtype { get; set; }
        public string Device { get; set; }
        public string Detail { get; set; }
        public int Int1 { get; set; }
        public int Int2 { get; set; }
        public int Int3 { get; set; }
        public int Int4 { get; set; }
        public string Str1 { get; set; }
        public string Str2 { get; set; }
        public string Str3 { get; set; }
        public string Str4 { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    public class AuditTypeEntry
    {
        public AuditTypeEntry()
        {
        }

        public AuditTypeEntry(AuditTypeEntry entry)
        {
            ShortName = entry.ShortName;
            Description = entry.Description;
        }

        public AuditTypeEntry(string shortName)
        {
            ShortName = shortName;
        }

        public string ShortName { get; set; }
        public string Description { get; set; }
    }

    public class AuditQueryParameters : AuditEntry
    {
        public List<int> QueryUsingInts { get; set; }
        public bool QueryUsingTimestamps { get; set; }
        public DateTime TimestampFrom { get; set; }
        public DateTime TimestampTo { get; set; }
        public string OrderBy { get; set; }
    }

    public class AuditAddRoutedMessage : GenericMessage
    {
        public List<AuditEntry> Entries { get; set; } = new();
    }

    public class AuditDeleteRoutedMessage : GenericMessage
    {
        public string Id { get; set; }
    }

    public class AuditQueryRequest : GenericMessage
    {
        public AuditQueryParameters Parameters { get; set; } = new();
        public int? SkipCount { get; set; }
        public int? TakeCount { get; set; }
        public bool? CalculateFullCount { get; set; }
    }

    public class AuditTypeAddRoutedMessage : GenericMessage
    {
        public AuditTypeEntry Entry { get; set; } = new();
    }

    public class AuditTypeDeleteRequest : GenericMessage
    {
        public string Id { get; set; }
    }

    public class AuditTypeListRequest : GenericMessage
    {
    }

    public class AuditQueryResponse : GenericResponse
    {
        public AuditQueryResponse(GenericMessage request, List<AuditEntry> entries, int totalCount) : base(request)
        {
            Entries = entries;
            TotalCount = totalCount;
        }

        public List<AuditEntry> Entries { get; }
        public int TotalCount { get; }
    }

    public class AuditTypeDeleteResponse : GenericResponse
    {
        public AuditTypeDeleteResponse(GenericMessage request, Error error = null) : base(request, error)
        {
        }
    }

    public class AuditTypeListResponse : GenericResponse
    {
        public AuditTypeListResponse(GenericMessage request, List<AuditTypeEntry> entries) : base(request)
        {
            Entries = entries;
        }

        public List<AuditTypeEntry> Entries { get; }
    }

    public static class AuditTrailMessageExtensions
    {
        public static AuditAddRoutedMessage ToAuditAddRoutedMessage(this GenericMessage message) => (AuditAddRoutedMessage)message;
        public static AuditDeleteRoutedMessage ToAuditDeleteRoutedMessage(this GenericMessage message) => (AuditDeleteRoutedMessage)message;
        public static AuditQueryRequest ToAuditQueryRequest(this GenericMessage message) => (AuditQueryRequest)message;
        public static AuditTypeAddRoutedMessage ToAuditTypeAddRoutedMessage(this GenericMessage message) => (AuditTypeAddRoutedMessage)message;
        public static AuditTypeDeleteRequest ToAuditTypeDeleteRequest(this GenericMessage message) => (AuditTypeDeleteRequest)message;
        public static AuditTypeListRequest ToAuditTypeListRequest(this GenericMessage message) => (AuditTypeListRequest)message;
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages
{
    public enum TimerCallbackType
    {
        OneShot,
    }

    public class TimerRegisterCallbackRoutedMessage : GenericMessage
    {
        public TimerRegisterCallbackRoutedMessage(TimerCallbackType type, double minutes, string token, bool repeatOnStart)
        {
            (Type, Minutes, Token, RepeatOnStart) = (type, minutes, token, repeatOnStart);
        }

        public TimerCallbackType Type { get; }
        public double Minutes { get; }
        public string Token { get; }
        public bool RepeatOnStart { get; }
    }

    public class TimerCallbackResponseRoutedMessage : GenericMessage
    {
    }

    public static class TimerMessageExtensions
    {
        public static TimerCallbackResponseRoutedMessage ToTimerCallbackResponseRoutedMessage(this GenericMessage message) => (TimerCallbackResponseRoutedMessage)message;
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public string Section { get; set; }
        public Dictionary<string, string> KeyValues { get; set; }
    }

    /// <summary>The configuration store: the sections of the JSON files in the Config folder.</summary>
    public static class ConfigurationManagerService
    {
        public static string ConfigDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Config");

        public static List<SectionKeyValues> Read(IEnumerable<string> sectionNames) =>
            Directory.GetFiles(ConfigDirectory, "*.json")
                .SelectMany(file => JObject.Parse(File.ReadAllText(file)).Properties())
                .Where(section => sectionNames.Contains(section.Name))
                .Select(section => new SectionKeyValues { Section = section.Name, KeyValues = section.Value.ToObject<Dictionary<string, string>>() })
                .ToList();

        public static SectionKeyValues GetSection(List<SectionKeyValues> sections, string name) => sections.FirstOrDefault(s => s.Section == name);

        public static T GetValue<T>(SectionKeyValues section, string key, T defaultValue) =>
            section != null && section.KeyValues.TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities
{
    using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

    /// <summary>The MongoDB connection named by a configuration section's Host, Port, Database, User and Password.</summary>
    public class MongoConnectionSettings
    {
        public MongoConnectionSettings(SectionKeyValues section, string defaultUser, string defaultPassword, string defaultDatabase, ITraceLogger traceLogger)
        {
            var host = ConfigurationManagerService.GetValue(section, "Host", string.Empty);
            var port = ConfigurationManagerService.GetValue(section, "Port", 27017);
            var user = Uri.EscapeDataString(ConfigurationManagerService.GetValue(section, "User", defaultUser));
            var password = Uri.EscapeDataString(ConfigurationManagerService.GetValue(section, "Password", defaultPassword));
            Database = ConfigurationManagerService.GetValue(section, "Database", defaultDatabase);
            ConnectionString = string.IsNullOrEmpty(host) ? string.Empty : $"mongodb://{user}:{password}@{host}:{port}/{Database}";
            traceLogger.Log(traceLogger.MakeTracePoint("Info"), "MongoDB: {0}:{1}/{2} as {3}", host, port, Database, user);
        }

        public string ConnectionString { get; }
        public string Database { get; }
    }
}
