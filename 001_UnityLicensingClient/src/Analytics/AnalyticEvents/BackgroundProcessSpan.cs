/*
 * Records the outcome of a background operation as an analytics span. The constructor stores the
 * operation and process name and presets a successful result. One of the two SetExecutionResult
 * overloads later writes a new success flag, exit code and reason. Each value reaches the event
 * data through AddData, under keys listed in EventSchema.
 */
using Unity.Licensing.Analytics;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    public class BackgroundProcessSpan : ClientSpanBase
    {
        public const string EventTypeName = "licensing.client.backgroundTask.v1";

        public static AnalyticSchema EventSchema =
            new AnalyticSchema()
                .With("duration")
                .With("eventId")
                .With("exitCode")
                .With("isSuccess")
                .With("operation")
                .With("parentId")
                .With("productAgent")
                .With("reason")
                .With("ts")
                .With("externalCorrelationId");

        public BackgroundProcessSpan(string processName, string operation) : base(EventTypeName)
        {
            Operation = operation;
            ProductAgent = processName;
            IsSuccess = true;
            // Presets exit code 0, so a span that never receives a result still reports success.
            ExitCode = (int)Unity.Licensing.Client.ExitCode.Success;
            Reason = string.Empty;
        }

        /// <summary>
        /// These properties are write-only: each assignment just forwards the value into the event
        /// data, and nothing can be read back.
        /// </summary>
        public bool IsSuccess { set => AddData("isSuccess", value); }
        public string Reason {  set => AddData("reason", value); }
        public int ExitCode { set => AddData("exitCode", value); }

        public void SetExecutionResult(Result result)
        {
            IsSuccess = result.Success;
            // A failure without its own code falls back to UnknownError (1000). For a
            // ResultWithCode the exit code is then written again with that code, so a failed
            // result with code 14 reports 14.
            ExitCode = result.Success ? (int)Unity.Licensing.Client.ExitCode.Success : (int)Unity.Licensing.Client.ExitCode.UnknownError;
            Reason = result.Error;

            if (result is ResultWithCode resultWithCode)
                ExitCode = resultWithCode.Code;
        }

        /// <summary>
        /// Takes the values as given. When exitCode is omitted it is UnknownError (1000) whatever
        /// isSuccess is, and reason defaults to empty.
        /// </summary>
        public void SetExecutionResult(bool isSuccess, string reason = "", int exitCode = (int)Unity.Licensing.Client.ExitCode.UnknownError)
        {
            IsSuccess = isSuccess;
            ExitCode = exitCode;
            Reason = reason;
        }
    }
}
