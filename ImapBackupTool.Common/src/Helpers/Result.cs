namespace ImapBackupTool.Common.Helpers;

/// <summary>
/// Outcome of an operation: success, or failure with a message that can be shown to the user.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string errorMessage)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public string ErrorMessage { get; }

    public static Result Ok() => new Result(true, null);
    public static Result Fail(string errorMessage) => new Result(false, errorMessage);
}

/// <summary>
/// Outcome that carries a value on success.
/// </summary>
public sealed class Result<T> : Result
{
    private Result(bool isSuccess, T value, string errorMessage) : base(isSuccess, errorMessage)
    {
        Value = value;
    }

    public T Value { get; }

    public static Result<T> Ok(T value) => new Result<T>(true, value, null);
    public static new Result<T> Fail(string errorMessage) => new Result<T>(false, default, errorMessage);
}
