using System.Collections.Generic;
using JsonFx.Json;

namespace Elravan.SharedLogic
{
    /// <summary>
    /// One player action: a command name, its parameters and a readable description.
    /// </summary>
    public class BatchItem
    {
        private readonly object _params;
        private readonly string _description;

        public BatchItem(string commandName, object @params, string description)
        {
            CommandName = commandName;
            _params = @params;
            _description = description;
        }

        public string CommandName { get; private set; }

        /// <summary>
        /// {"name":…,"params":…}, with "description" added only when asked.
        /// </summary>
        public string ToJson(bool includeDescription)
        {
            var json = new Dictionary<string, object> { { "name", CommandName }, { "params", _params } };
            if (includeDescription)
            {
                json.Add("description", _description);
            }
            return JsonWriter.Serialize(json);
        }
    }
}
