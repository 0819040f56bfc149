/*
 * Shape of a JSON error body. HttpConsoleHandler prints its Title and Detail when either one is
 * present.
 */
namespace Unity.Licensing.Client.Services
{
    class ProblemDetails
    {
        public string Type { get; set; }

        public string Title { get; set; }

        public int Status { get; set; }

        public string Detail { get; set; }

        public string Instance { get; set; }
    }
}
