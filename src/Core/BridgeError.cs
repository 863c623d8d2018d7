using System;
using System.Collections.Generic;

namespace NorraVia.Core;

public class BridgeError : Exception
{
    readonly string _code;
    readonly Dictionary<string, object> _extra;

    public BridgeError(int status, string code, string message, Dictionary<string, object>? extra = null)
        : base(message)
    {
        Status = status;
        _code = code;
        _extra = extra;
    }

    public int Status { get; }

    public Dictionary<string, object> ToWire()
    {
        var wire = new Dictionary<string, object> { ["code"] = _code, ["message"] = Message };
        if (_extra != null)
            foreach (var pair in _extra) wire[pair.Key] = pair.Value;
        return wire;
    }

    public static BridgeError NotFound(string message) => new(404, "not_found", message);
    public static BridgeError BadRequest(string message) => new(400, "bad_request", message);
}
