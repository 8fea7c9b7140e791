namespace RalvoLin.Activation;

/// <summary>Failure talking to the RalvoLin server.</summary>
public sealed class ServerException : Exception
{
    /// <summary>
    /// Only Rejected carries a real HTTP status and server code; the other kinds always use status
    /// 0 and an empty code.
    /// </summary>
    public ServerErrorKind Kind { get; }

    /// <summary>HTTP status for a rejection; 0 when no HTTP response was received.</summary>
    public int Status { get; }

    /// <summary>Error code from the server's response body.</summary>
    public string Code { get; }

    /// <summary>
    /// Construction goes through the three factories so Kind, Status and Code always agree.
    /// </summary>
    private ServerException(ServerErrorKind kind, int status, string code, string message)
        : base(message)
    {
        Kind = kind;
        Status = status;
        Code = code;
    }

    public static ServerException Rejected(int status, string code, string message) =>
        new(ServerErrorKind.Rejected, status, code, message);

    /// <summary>
    /// Covers both transport failures and timeouts or cancellation of the HTTP send.
    /// </summary>
    public static ServerException Unreachable() =>
        new(ServerErrorKind.Unreachable, 0, "", "无法连接服务器");

    /// <summary>
    /// Used for non-JSON bodies and for JSON whose shape lacks a required field.
    /// </summary>
    public static ServerException InvalidResponse() =>
        new(ServerErrorKind.InvalidResponse, 0, "", "服务器返回了无法识别的内容");

    /// <summary>
    /// True when the server rejected the request with 401. Deliberately false for other statuses
    /// and for transport failures.
    /// </summary>
    public bool RevokesActivation =>
        Kind == ServerErrorKind.Rejected && Status == 401;
}
