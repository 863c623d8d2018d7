using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NorraVia.Core;

public class HttpRequest
{
    readonly string _body;

    // target is the request line's path with its query.
    public HttpRequest(string target, IDictionary<string, string>? headers = null, string body = "")
    {
        int q = target.IndexOf('?');
        Path = Uri.UnescapeDataString(q < 0 ? target : target[..q]);
        if (q >= 0)
            foreach (var part in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                Query[Decode(eq < 0 ? part : part[..eq])] = eq < 0 ? "" : Decode(part[(eq + 1)..]);
            }
        if (headers != null)
            foreach (var pair in headers) Headers[pair.Key] = pair.Value;
        _body = body ?? "";
    }

    static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    public string Path { get; }
    public Dictionary<string, string> Query { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, object> Fields() =>
        string.IsNullOrWhiteSpace(_body) ? new Dictionary<string, object>(StringComparer.Ordinal)
        : Json.Parse(_body) as Dictionary<string, object>
            ?? throw BridgeError.BadRequest("The body must be a JSON object");
}

public class HttpResponse
{
    public HttpResponse(int status, object body)
    {
        Status = status;
        Body = body;
    }

    public int Status { get; }
    public object Body { get; }
}

// HTTP/1.1 on loopback, one thread per connection, one request per connection.
public class HttpServer
{
    readonly Func<HttpRequest, HttpResponse> _handler;
    readonly Action<string> _log;
    TcpListener _listener;
    volatile bool _stopped;

    public HttpServer(Func<HttpRequest, HttpResponse> handler, Action<string> log)
    {
        _handler = handler;
        _log = log;
    }

    public int Port { get; private set; }

    public int Start(int first, int last)
    {
        for (int port = first; port <= last; port++)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException) { continue; }
            _listener = listener;
            Port = port;
            new Thread(Accept) { IsBackground = true, Name = "http " + port }.Start();
            return port;
        }
        throw new InvalidOperationException("No free port in " + first + "-" + last);
    }

    public void Stop()
    {
        _stopped = true;
        _listener?.Stop();
    }

    void Accept()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception e)
            {
                if (!_stopped) _log("accept: " + e.Message);
                continue;
            }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
            try
            {
                client.ReceiveTimeout = 30_000;
                var stream = client.GetStream();
                var request = Read(stream);
                HttpResponse response;
                try { response = request == null ? Error(BridgeError.BadRequest("Bad request")) : _handler(request); }
                catch (BridgeError e) { response = Error(e); }
                catch (Exception e)
                {
                    _log("handler: " + e);
                    response = Error(new BridgeError(500, "internal", e.Message));
                }
                var body = Encoding.UTF8.GetBytes(Json.Write(response.Body));
                var head = "HTTP/1.1 " + response.Status + (response.Status < 400 ? " OK" : " Error") +
                    "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length +
                    "\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                stream.Write(body);
            }
            catch (Exception e) { _log("connection: " + e.Message); }
    }

    static HttpResponse Error(BridgeError e) => new(e.Status, e.ToWire());

    // Reads the request line, the headers and a Content-Length body; null when malformed.
    static HttpRequest Read(NetworkStream stream)
    {
        var data = new MemoryStream();
        var chunk = new byte[8192];
        int end;
        while ((end = HeadEnd(data)) < 0)
        {
            int n = stream.Read(chunk, 0, chunk.Length);
            if (n <= 0 || data.Length > 1 << 20) return null;
            data.Write(chunk, 0, n);
        }
        var all = data.ToArray();
        var lines = Encoding.ASCII.GetString(all, 0, end).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 3) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon > 0) headers[lines[i][..colon].Trim()] = lines[i][(colon + 1)..].Trim();
        }
        int length = headers.TryGetValue("Content-Length", out var text) && int.TryParse(text, out var l) ? l : 0;
        if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
        var body = new byte[Math.Max(0, length)];
        int have = Math.Min(body.Length, all.Length - end - 4);
        Array.Copy(all, end + 4, body, 0, have);
        while (have < body.Length)
        {
            int n = stream.Read(body, have, body.Length - have);
            if (n <= 0) return null;
            have += n;
        }
        return new HttpRequest(first[1], headers, Encoding.UTF8.GetString(body));
    }

    static int HeadEnd(MemoryStream data)
    {
        var buffer = data.GetBuffer();
        for (int i = 0; i + 3 < data.Length; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                return i;
        return -1;
    }
}
