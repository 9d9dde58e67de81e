/// <summary>
/// Message severities sent to the client, from Error (1) to Log (4).
/// </summary>
public enum MessageType
{
    Error = 1,
    Warning = 2,
    Info = 3,
    Log = 4,
}
