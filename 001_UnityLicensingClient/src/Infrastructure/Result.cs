using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Licensing.Infrastructure
{
    /// <summary>
    /// Outcome of an operation: success, or failure with an error message.
    /// </summary>
    public class Result
    {
        internal const int k_DefaultSuccessCode = 200;
        internal const int k_DefaultFailureCode = 500;

        protected Result(bool success, string error)
        {
            Success = success;
            Error = error;
        }

        public bool Success { get; }

        public string Error { get; }

        public static Result Ok()
        {
            return new Result(true, null);
        }

        public static ResultWithCode<T> Ok<T>(T value)
        {
            return new ResultWithCode<T>(true, null, k_DefaultSuccessCode, value);
        }

        public static ResultWithCode<T> Ok<T>(T value, int code)
        {
            return new ResultWithCode<T>(true, null, code, value);
        }

        public static Result Fail(string error)
        {
            return new Result(false, error);
        }

        public static Result<T> Fail<T>(string error)
        {
            return new Result<T>(false, error, default);
        }

        public static Result<T> Fail<T>(string error, T value)
        {
            return new Result<T>(false, error, value);
        }

        public static ResultWithCode<T> Fail<T>(int code, string error)
        {
            return new ResultWithCode<T>(false, error, code, default);
        }

        public static ResultWithCode<T> Fail<T>(int code, string error, T value)
        {
            return new ResultWithCode<T>(false, error, code, value);
        }

        /// <summary>
        /// Keeps the status, error and code of the result and drops its value.
        /// </summary>
        public static ResultWithCode From<T>(ResultWithCode<T> result)
        {
            return new ResultWithCode(result.Success, result.Error, result.Code);
        }

        /// <summary>
        /// Same status and error, carrying the given value.
        /// </summary>
        public Result<T> WithValue<T>(T value)
        {
            return new Result<T>(Success, Error, value);
        }
    }

    public class Result<T> : Result
    {
        protected internal Result(bool success, string error, T value)
            : base(success, error)
        {
            Value = value;
        }

        public T Value { get; }

        /// <summary>
        /// Attaches a code chosen by the status of the result.
        /// </summary>
        public ResultWithCode<T> WithCode(int successCode, int failureCode)
        {
            return new ResultWithCode<T>(Success, Error, Success ? successCode : failureCode, Value);
        }
    }

    /// <summary>
    /// Result with an HTTP-like or client status code.
    /// </summary>
    public class ResultWithCode : Result
    {
        protected internal ResultWithCode(bool success, string error, int code)
            : base(success, error)
        {
            Code = code;
        }

        public int Code { get; }

        public static ResultWithCode Ok(int code)
        {
            return new ResultWithCode(true, null, code);
        }

        public static ResultWithCode Fail(int code, string error)
        {
            return new ResultWithCode(false, error, code);
        }
    }

    public class ResultWithCode<T> : ResultWithCode
    {
        protected internal ResultWithCode(bool success, string error, int code, T value)
            : base(success, error, code)
        {
            Value = value;
        }

        public T Value { get; }

        public static implicit operator Result<T>(ResultWithCode<T> result)
        {
            return result == null ? null : new Result<T>(result.Success, result.Error, result.Value);
        }
    }

    /// <summary>
    /// Several results seen as one: successful when at least one of them succeeded.
    /// </summary>
    public class AggregatedResults
    {
        readonly string m_ErrorIfNoneSucceeded;

        public AggregatedResults(IEnumerable<Result> results, string errorIfNoneSucceeded)
        {
            Results = results.ToList();
            m_ErrorIfNoneSucceeded = errorIfNoneSucceeded;
        }

        public IList<Result> Results { get; }

        public bool Success => Results.Any(r => r.Success);

        public string Error => Success ? null : m_ErrorIfNoneSucceeded;

        public IEnumerable<string> Errors => Results.Where(r => !r.Success).Select(r => r.Error);
    }

    public class AggregatedResultsWithCode<T> : AggregatedResults
    {
        public AggregatedResultsWithCode(IEnumerable<ResultWithCode<T>> results, string errorIfNoneSucceeded)
            : base(results, errorIfNoneSucceeded)
        {
        }

        /// <summary>
        /// Every entry with a code; entries added without one get the default success/failure code.
        /// </summary>
        public IEnumerable<ResultWithCode<T>> ResultsWithCode => Results.Select(ToResultWithCode);

        static ResultWithCode<T> ToResultWithCode(Result result)
        {
            switch (result)
            {
                case ResultWithCode<T> withCode:
                    return withCode;
                case Result<T> withValue:
                    return withValue.WithCode(Result.k_DefaultSuccessCode, Result.k_DefaultFailureCode);
                case ResultWithCode code:
                    return new ResultWithCode<T>(code.Success, code.Error, code.Code, default);
                default:
                    return new ResultWithCode<T>(result.Success, result.Error,
                        result.Success ? Result.k_DefaultSuccessCode : Result.k_DefaultFailureCode, default);
            }
        }
    }

    public static class ResultExtensions
    {
        public static AggregatedResults AnySuccess(this IEnumerable<Result> results, string errorIfNoneSucceeded)
        {
            return new AggregatedResults(results, errorIfNoneSucceeded);
        }

        public static AggregatedResultsWithCode<T> AnySuccessWithCode<T>(this IEnumerable<ResultWithCode<T>> results, string errorIfNoneSucceeded)
        {
            return new AggregatedResultsWithCode<T>(results, errorIfNoneSucceeded);
        }

        public static Result<TOut> OnSuccess<T, TOut>(this Result<T> result, Func<T, Result<TOut>> next)
        {
            return result.Success ? next(result.Value) : Result.Fail<TOut>(result.Error);
        }

        public static async Task<ResultWithCode<T>> OnSuccess<T>(this Task<ResultWithCode<T>> task,
            Func<T, CancellationToken, Task<ResultWithCode<T>>> next, CancellationToken ct)
        {
            var result = await task.ConfigureAwait(false);
            return result.Success ? await next(result.Value, ct).ConfigureAwait(false) : result;
        }

        public static async Task<ResultWithCode<T>> OnSuccess<T>(this Task<ResultWithCode<T>> task,
            Func<T, Task<ResultWithCode<T>>> next)
        {
            var result = await task.ConfigureAwait(false);
            return result.Success ? await next(result.Value).ConfigureAwait(false) : result;
        }

        public static async Task<ResultWithCode<T>> OnSuccess<T>(this Task<ResultWithCode<T>> task,
            Func<T, ResultWithCode<T>, Task<ResultWithCode<T>>> next)
        {
            var result = await task.ConfigureAwait(false);
            return result.Success ? await next(result.Value, result).ConfigureAwait(false) : result;
        }

        public static async Task<ResultWithCode<T>> OnFailure<T>(this Task<ResultWithCode<T>> task,
            Func<ResultWithCode<T>, Task<ResultWithCode<T>>> onFailure)
        {
            var result = await task.ConfigureAwait(false);
            return result.Success ? result : await onFailure(result).ConfigureAwait(false);
        }
    }
}
