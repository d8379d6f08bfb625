// Stand-in for the Robotico.Result package, which no registry here serves: only the members
// Lorrovex.Ann calls, written from those callers.
namespace Robotico.Result.Errors;

/// <summary>An error carried by a failed result.</summary>
public interface IError
{
    string Message { get; }
}

/// <summary>An error made of a message and a code callers can branch on.</summary>
public sealed class SimpleError : IError
{
    public SimpleError(string message, string code)
    {
        Message = message;
        Code = code;
    }

    public string Message { get; }

    public string Code { get; }
}
