using System;
using System.Text.Json;

namespace ModUpdater2.Services;

/// <summary>
/// 服务端拒绝的请求：Code 为信封里的 code（没有时为 HTTP 状态码），Message 为服务端 message。
/// </summary>
public class ApiError : Exception
{
    public int Code { get; }

    /// <summary>The envelope's data, a default element when the server sent none.</summary>
    public JsonElement ResponseData { get; }

    public ApiError(int code, string message, JsonElement data) : base(message)
    {
        Code = code;
        ResponseData = data;
    }
}
