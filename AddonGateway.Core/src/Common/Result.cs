namespace AddonGateway.Core.Common;

/// <summary>
/// Outcome of an operation: either a value on success or an error message on failure.
/// </summary>
public sealed class Result<T>
{
    private Result(bool isSuccess, T value, string error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    /// <summary>
    /// The value of a successful result; default on failure.
    /// </summary>
    public T Value { get; }

    /// <summary>
    /// The error message of a failed result; empty on success.
    /// </summary>
    public string Error { get; }

    public static Result<T> Success(T value) => new(true, value, string.Empty);

    public static Result<T> Failure(string error) => new(false, default!, error);
}
