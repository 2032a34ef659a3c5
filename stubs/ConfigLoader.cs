// Stand-in for the phone system's API: reads the start-up state of the store from the JSON file named by
// PBX_CONFIG (keys described in the README). IDs are given in file order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TCX.Configuration
{
    internal static class ConfigLoader
    {
        internal static (PhoneSystem, ApplicationConfiguration) Load(string path)
        {
            var root = new PhoneSystem();
            var configuration = new ApplicationConfiguration();
            if (string.IsNullOrEmpty(path))
                return (root, configuration);
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var section in doc.RootElement.EnumerateObject())
                    LoadSection(root, configuration, section.Name, section.Value);
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidOperationException
                || e is UnauthorizedAccessException || e is ArgumentException || e is FormatException)
            {
                throw new InvalidOperationException($"PBX_CONFIG: cannot load '{path}': {e.Message}", e);
            }
            return (root, configuration);
        }

        static void LoadSection(PhoneSystem root, ApplicationConfiguration configuration, string name, JsonElement value)
        {
            switch (name)
            {
                case "DBConnectionString": configuration.DBConnectionString = value.GetString(); break;
                case "LogFolder": configuration.Log.Folder = value.GetString(); break;
                case "Parameters":
                    foreach (var p in value.EnumerateObject())
                        root.Add(new Parameter { Name = p.Name, Value = p.Value.GetString(), Description = "" });
                    break;
                case "TenantProperties":
                    foreach (var p in value.EnumerateObject())
                        root.Add(new TenantProperty { Name = p.Name, Value = p.Value.GetString() });
                    break;
                case "Statistics":
                    foreach (var set in value.EnumerateObject())
                        foreach (var key in set.Value.EnumerateObject())
                            root.Add(new Statistics { SetName = set.Name, Key = key.Name, Fields = Strings(key.Value) });
                    break;
                case "PhoneBook":
                    foreach (var e in value.EnumerateArray())
                        root.Add(Fill(new PhoneBookEntry(), e));
                    break;
                case "PromptSets":
                    foreach (var e in value.EnumerateArray())
                        root.Add(Fill(new PromptSet(), e));
                    break;
                case "Extensions": AddDNs<Extension>(root, value); break;
                case "Queues": AddDNs<Queue>(root, value); break;
                case "IVRs": AddDNs<IVR>(root, value); break;
                case "RingGroups": AddDNs<RingGroup>(root, value); break;
                case "ExternalLines": AddDNs<ExternalLine>(root, value); break;
                case "FaxExtensions": AddDNs<FaxExtension>(root, value); break;
                case "Conferences": AddDNs<ConferencePlaceExtension>(root, value); break;
                case "SpecialMenus": AddDNs<SpecialMenu>(root, value); break;
                case "ParkExtensions": AddDNs<ParkExtension>(root, value); break;
                default: throw new InvalidOperationException($"unknown key '{name}'");
            }
        }

        static void AddDNs<T>(PhoneSystem root, JsonElement list) where T : DN, new()
        {
            foreach (var e in list.EnumerateArray())
            {
                var dn = Fill(new T(), e);
                if (e.TryGetProperty("Properties", out var properties))
                    dn.Properties = Strings(properties);
                if (dn is ExternalLine line && e.TryGetProperty("GatewayType", out var gateway))
                    line.Gateway = new Gateway { Type = Enum.Parse<GatewayType>(gateway.GetString()) };
                root.Add(dn);
            }
        }

        static Dictionary<string, string> Strings(JsonElement obj) =>
            obj.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());

        /// <summary>Sets each string or enum property of the object named by a string field of the entry.</summary>
        static T Fill<T>(T obj, JsonElement e)
        {
            foreach (var field in e.EnumerateObject().Where(f => f.Value.ValueKind == JsonValueKind.String))
            {
                var property = typeof(T).GetProperty(field.Name);
                if (property == null || property.Name == nameof(ConfigurationObject.ID))
                    continue;
                var text = field.Value.GetString();
                property.SetValue(obj, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text) : text);
            }
            return obj;
        }
    }
}
