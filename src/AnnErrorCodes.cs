/*
 * Holds the string codes that vector index operations report when they fail; callers can match
 * errors against these constants by value.
 */
namespace Lorrovex.Ann;

/// <summary>Standard error codes emitted by vector index operations.</summary>
public static class AnnErrorCodes
{
    public const string Argument = "MAN_ARGUMENT";
    public const string Dimension = "MAN_DIMENSION";
    public const string Internal = "MAN_INTERNAL";
    public const string Metric = "MAN_METRIC";
    public const string NotImplemented = "MAN_NOT_IMPLEMENTED";
    public const string Parameters = "MAN_PARAMETERS";
}
