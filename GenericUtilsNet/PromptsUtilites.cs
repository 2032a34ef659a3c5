/*
 * Reads and sets the prompt set the phone system uses, and imports a prompt set from an XML file.
 * The active set is stored as a system parameter holding the set's folder. When no set has that
 * folder, the getter falls back to the set named "Standard English Prompts Set" and saves it as
 * active. WritePromptsToDb reads the set/info attributes, creates or updates a set with that name,
 * fills its options, description and prompts, then saves it.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using TCX.Configuration;


namespace GenericUtilsNet
{
    public static class PromptsUtilites
    {
        /// <summary>
        /// Gives an empty string when the parameter is missing, so the getter then compares folders
        /// against "".
        /// </summary>
        public static string ActivePromptSetFolder => PhoneSystem.Root.GetParameterValue(ParameterDefinitions.CurrPromptName.Name) ?? "";

        public static PromptSet ActivePromptSet
        {
            get
            {
                string current = ActivePromptSetFolder;
                // The folder is matched with string.Equals, which is exact and case-sensitive.
                var result = PhoneSystem.Root.GetPromptSets().GetDisposer(x => x.Folder.Equals(current)).ExtractFirstOrDefault();
                if (result == null)
                {
                    // Saving the fallback through the setter means the next read finds it directly
                    // by folder.
                    var def = PhoneSystem.Root.GetPromptSets().GetDisposer(x => x.PromptSetName.Equals("Standard English Prompts Set")).ExtractFirstOrDefault();
                    if (def == null)
                    {
                        throw new Exception("No standard prompt set found");
                    }
                    result = def;
                    ActivePromptSet = def;
                }
                return result;
            }
            set
            {
                // A parameter that does not exist yet must be created with its type and
                // description; an existing one only has its value updated. The timestamp is local
                // time formatted with the current culture.
                var p = PhoneSystem.Root;
                if (p.GetParameterValue(ParameterDefinitions.CurrPromptName.Name) == null)
                {
                    p.SetParameter(ParameterDefinitions.CurrPromptName.Name, value.Folder,
                        ParameterDefinitions.CurrPromptName.ParamType, ParameterDefinitions.CurrPromptName.Description);
                }
                else
                {
                    p.SetParameter(ParameterDefinitions.CurrPromptName.Name, value.Folder);
                }
                if (p.GetParameterValue(ParameterDefinitions.PromptDateTime.Name) == null)
                {
                    p.SetParameter(ParameterDefinitions.PromptDateTime.Name, DateTime.Now.ToString(),
                        ParameterDefinitions.PromptDateTime.ParamType, ParameterDefinitions.PromptDateTime.Description);
                }
                else
                {
                    p.SetParameter(ParameterDefinitions.PromptDateTime.Name, DateTime.Now.ToString());
                }
            }
        }

        public static PromptSet WritePromptsToDb(string path)
        {
            XDocument xmlContent = XDocument.Load(path);
            PhoneSystem ps = PhoneSystem.Root;
            // First() throws InvalidOperationException when there is no set or info element.
            var infoSection = xmlContent.Elements("set").First().Elements("info").First();
            // The number of attributes decides, not their names. An info element with only id,
            // language, name and version returns null and leaves the configuration untouched.
            if (infoSection == null || infoSection.Attributes().Count() <= 4) // 4 default attributes "id", "language", "name" , "version"
            {
                return null; //nothing to process
            }

            var infoAttrs = infoSection.Attributes().ToDictionary(attr => attr.Name.ToString(), attr => attr.Value);

            // An existing set is matched by exact name. If the "name" attribute is missing, a
            // KeyNotFoundException is thrown.
            var promptSet = ps.GetPromptSets().GetDisposer().ExtractFirstOrDefault(pSet => pSet.PromptSetName.Equals(infoAttrs["name"]));
            if (promptSet == null)
            {
                // A new set gets its folder from id, or "" if id is missing. The language value is
                // lowercased and passed for both of the last two arguments.
                promptSet = ps.CreatePromptSet(infoAttrs["name"],
                    infoAttrs.TryGetValue("id", out string id) ? id : "",
                    infoAttrs.TryGetValue("language", out string lang) ? lang.ToLower() : "",
                    infoAttrs.TryGetValue("language", out string lang2) ? lang2.ToLower() : "");
            }
            else
            {
                // For an existing set, only the attributes present overwrite values. The language
                // is stored as given here, without the lowercasing used on creation.
                promptSet.Folder = infoAttrs.TryGetValue("id", out string id) ? id : promptSet.Folder;
                promptSet.LanguageCode = infoAttrs.TryGetValue("language", out string lang) ? lang : promptSet.LanguageCode;
                promptSet.CultureCode = infoAttrs.TryGetValue("language", out string lang2) ? lang2 : promptSet.CultureCode;
            }

            //promt infoAttrs check
            if (infoAttrs.ContainsKey("system"))
            {
                // "1" means system prompts; any other value means shared prompts.
                promptSet.PromptSetType = infoAttrs["system"].Equals("1") ? PromptSetType.SystemPrompts : PromptSetType.SharedPrompts;
            }

            if (infoAttrs.ContainsKey("version"))
            {
                promptSet.Version = infoAttrs["version"];
            }

            //promt langopts check
            var langoptions = infoSection.Elements("langopts").FirstOrDefault();
            if (langoptions != null && langoptions.Attributes().Any())
            {
                // Only the first attribute of langopts is read, whatever its name. The value "1"
                // turns on alternate number pronunciation.
                promptSet.UseAlternateNumberPronunciation = langoptions.Attributes().First().Value.Equals("1");
            }

            //promt description
            var promptDescription = infoSection.Elements("description").FirstOrDefault();
            // A missing description element is skipped, while an empty one sets an empty
            // description.
            if (promptDescription?.Value != null)
            {
                promptSet.Description = promptDescription.Value;
            }

            //main construction
            promptSet.Prompts = xmlContent.Descendants("prompt")
                .Where(x => x.Attributes().Any())
                .Select(x => promptSet.CreatePrompt(x.Attribute("id").Value, x.Attribute("file").Value, x.Value)).ToArray();
            // The prompt list has just been replaced by every prompt element anywhere in the file
            // that has attributes. Each such element needs id and file attributes, or a
            // NullReferenceException is thrown. Save then stores the set.
            promptSet.Save();
            return promptSet;
        }
    }
}
