using Robotico.Result.Errors;

namespace Lorrovex.Ann;

/// <summary>
/// Factory helpers pairing a message with a stable error code; callers can branch on the code
/// rather than on message text.
/// </summary>
public static class AnnErrors
{
    public static SimpleError Argument(string message) => new(message, "MAN_ARGUMENT");

    public static SimpleError Dimension(string message) => new(message, "MAN_DIMENSION");

    public static SimpleError Internal(string message) => new(message, "MAN_INTERNAL");

    public static SimpleError Metric(string message) => new(message, "MAN_METRIC");

    public static SimpleError NotImplemented(string message) => new(message, "MAN_NOT_IMPLEMENTED");

    public static SimpleError Parameters(string message) => new(message, "MAN_PARAMETERS");
}
