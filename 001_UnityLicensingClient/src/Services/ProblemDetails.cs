/*
 * Shape of a JSON error body. HttpConsoleHandler prints its Title and Detail when either one is
 * present.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Infrastructure
{
    public class ProblemDetails
    {
        public string Type { get; set; }

        public string Title { get; set; }

        public int Status { get; set; }

        public string Detail { get; set; }

        public string Instance { get; set; }

        /// <summary>
        /// Members beyond the standard ones, e.g. a service-specific errorCode.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> Extensions { get; set; } = new Dictionary<string, object>();

        public override string ToString() => $"{Title}: {Detail}";
    }
}
