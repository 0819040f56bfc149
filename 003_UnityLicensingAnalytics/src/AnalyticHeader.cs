/*
 * Wraps the header fields shared by all events, supplied through AnalyticBuilder.WithCommonHeader.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Analytics
{
    public class AnalyticHeader
    {
        public IDictionary<string, object> HeaderData { get; set; }

        public AnalyticHeader(IDictionary<string, object> headerData)
        {
            HeaderData = headerData;
        }
    }
}
