/*
 * Factory helpers that pair a message with a fixed AnnErrorCodes value, so each failure kind
 * always carries the same code; AnnExactKnn.TrySearch returns Argument and Dimension errors from
 * here inside Result failures.
 */
using Robotico.Result.Errors;

namespace Lorrovex.Ann;

public static class AnnErrors
{
    public static SimpleError Argument(string message) => new(message, AnnErrorCodes.Argument);

    public static SimpleError Dimension(string message) => new(message, AnnErrorCodes.Dimension);

    public static SimpleError Internal(string message) => new(message, AnnErrorCodes.Internal);

    public static SimpleError Metric(string message) => new(message, AnnErrorCodes.Metric);

    public static SimpleError NotImplemented(string message) => new(message, AnnErrorCodes.NotImplemented);

    public static SimpleError Parameters(string message) => new(message, AnnErrorCodes.Parameters);
}
