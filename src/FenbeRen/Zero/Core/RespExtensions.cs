using FenbeRen.Zero.Shared;
using Microsoft.FSharp.Core;

namespace FenbeRen.Zero.Core;

public static class RespExtensions
{
    public static Resp<T> ToResp<T>(this FSharpResult<T, ErrorInfo> result) => result;

    /// <summary>
    /// A plain error message becomes an ErrorInfo with the given code.
    /// </summary>
    public static Resp<T> ToResp<T>(this FSharpResult<T, string> result, string errorCode) =>
        result.IsOk ? Resp<T>.MakeSuccess(result.ResultValue) : ErrorInfo.MakeNew(errorCode, result.ErrorValue);
}
