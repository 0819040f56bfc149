/*
 * Describes an event's fields as a tree. A null value marks a leaf field and a nested schema marks
 * a sub-object. With and WithNested chain, and they throw on a duplicate name.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Analytics
{
    public class AnalyticSchema : Dictionary<string, AnalyticSchema>
    {
        public AnalyticSchema With(string name)
        {
            Add(name, null);
            return this;
        }

        public AnalyticSchema WithNested(string name, AnalyticSchema subSchema)
        {
            Add(name, subSchema);
            return this;
        }

        public AnalyticSchema ShallowCopy()
        {
            return (AnalyticSchema)MemberwiseClone();
        }
    }
}
