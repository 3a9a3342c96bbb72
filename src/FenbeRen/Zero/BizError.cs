using FenbeRen.Zero.Shared;

namespace FenbeRen.Zero;

/// <summary>
/// A business rule that refused an operation, with the code the reply carries.
/// </summary>
public record BizError(string Code, string Message)
{
    public ErrorInfo ToErrorInfo() => ErrorInfo.MakeNew(Code, Message);
}
