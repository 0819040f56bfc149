using System.Collections.Generic;

#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Which seats an activation management request acts on: all of them, or the listed ids.
    /// </summary>
    public class ActivationSelection
    {
        public bool All { get; set; }
        public IEnumerable<string> Ids { get; set; }
        public bool IncludePersonal { get; set; }
    }
}
