/*
 * Defines the reply shapes. Resp<T> carries either data with Success set, or an error code and
 * message. PagedResp<T> carries one page with its paging numbers. ErrorInfo and FSharpResult<T,
 * ErrorInfo> convert to Resp<T> implicitly, so a method returning Resp<T> can return either one
 * directly.
 */
using Microsoft.FSharp.Core;

namespace FenbeRen.Zero.Shared;

public class ErrorInfo
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";

    public static ErrorInfo MakeNew(string code, string message) => new() { Code = code, Message = message };

    /// <summary>
    /// An error on one input field: code "400", and the message names the field.
    /// </summary>
    public static ErrorInfo MakeFieldError(string field, string message) => MakeNew("400", $"{field}: {message}");
}

public class Resp<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }

    public static Resp<T> MakeSuccess(T data) => new() { Success = true, Data = data };

    /// <summary>
    /// An error reply leaves Success false and Data at its default.
    /// </summary>
    public static implicit operator Resp<T>(ErrorInfo error) => new() { ErrorCode = error.Code, ErrorMessage = error.Message };

    /// <summary>
    /// An Ok result becomes a success holding its value. An Error result goes through the ErrorInfo
    /// conversion above.
    /// </summary>
    public static implicit operator Resp<T>(FSharpResult<T, ErrorInfo> result) =>
        result.IsOk ? MakeSuccess(result.ResultValue) : result.ErrorValue;
}

/// <summary>
/// As filled by PaginateAsync, Total counts every row that passed the filter, while Items holds
/// only the rows of page Current.
/// </summary>
public class PagedList<T>
{
    public PagedList(IList<T> items, int total, int current, int pageSize)
    {
        Items = items;
        Total = total;
        Current = current;
        PageSize = pageSize;
    }

    public IList<T> Items { get; }
    public int Total { get; }
    public int Current { get; }
    public int PageSize { get; }
}

public class PagedResp<T>
{
    public bool Success { get; set; }
    public IList<T>? Data { get; set; }
    public int Total { get; set; }
    public int Current { get; set; }
    public int PageSize { get; set; }
}

public static class RespExtensions
{
    public static Resp<T> ToSuccessfulResp<T>(this T data) => Resp<T>.MakeSuccess(data);

    /// <summary>
    /// Items goes in as the same list object, not a copy.
    /// </summary>
    public static PagedResp<T> ToPagedResp<T>(this PagedList<T> list) => new()
    {
        Success = true,
        Data = list.Items,
        Total = list.Total,
        Current = list.Current,
        PageSize = list.PageSize,
    };
}
