// Replacement for the Itminus.FSharpExtensions package, which no registry here serves: only the
// members that this program calls, mapping, chaining and converting FSharpResult values.
using Microsoft.FSharp.Core;

namespace Itminus.FSharpExtensions;

public static class FSharpResultExtensions
{
    public static Task<FSharpResult<T, TError>> ToTask<T, TError>(this FSharpResult<T, TError> result) => Task.FromResult(result);

    public static FSharpResult<U, TError> Select<T, TError, U>(this FSharpResult<T, TError> result, Func<T, U> selector) =>
        result.IsOk ? FSharpResult<U, TError>.NewOk(selector(result.ResultValue)) : FSharpResult<U, TError>.NewError(result.ErrorValue);

    public static FSharpResult<T, TError2> SelectError<T, TError, TError2>(this FSharpResult<T, TError> result, Func<TError, TError2> selector) =>
        result.IsOk ? FSharpResult<T, TError2>.NewOk(result.ResultValue) : FSharpResult<T, TError2>.NewError(selector(result.ErrorValue));

    public static async Task<FSharpResult<U, TError>> Select<T, TError, U>(this Task<FSharpResult<T, TError>> task, Func<T, U> selector) =>
        (await task).Select(selector);

    public static async Task<FSharpResult<T, TError2>> SelectError<T, TError, TError2>(this Task<FSharpResult<T, TError>> task, Func<TError, TError2> selector) =>
        (await task).SelectError(selector);

    public static async Task<FSharpResult<V, TError>> SelectMany<T, TError, U, V>(this Task<FSharpResult<T, TError>> task, Func<T, Task<FSharpResult<U, TError>>> binder, Func<T, U, V> projector)
    {
        var first = await task;
        if (first.IsError) return FSharpResult<V, TError>.NewError(first.ErrorValue);
        var second = await binder(first.ResultValue);
        return second.Select(u => projector(first.ResultValue, u));
    }
}

public static class MapBooleanToResultExtensions
{
    public static FSharpResult<bool, TError> MustTrue<TError>(this bool value, TError error) =>
        value ? FSharpResult<bool, TError>.NewOk(true) : FSharpResult<bool, TError>.NewError(error);
}

public static class MapNullableToResultExtensions
{
    public static async Task<FSharpResult<T, TError>> MapNullableToResult<T, TError>(this Task<T?> task, TError error) where T : class =>
        await task is { } value ? FSharpResult<T, TError>.NewOk(value) : FSharpResult<T, TError>.NewError(error);
}

public static class TaskExtensions
{
    public static async Task<FSharpResult<T, TError>> WithOkResult<T, TError>(this Task task, T value)
    {
        await task;
        return FSharpResult<T, TError>.NewOk(value);
    }
}
