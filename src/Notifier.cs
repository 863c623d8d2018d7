/*
 * Queues document events and sends each one on a single background thread as an HTTP POST to
 * loopback ports that clients have registered. Subscribe stores clients in a dictionary guarded by
 * Gate. Publish stamps an event and queues it only while someone is subscribed and the queue is
 * under its limit. The pump thread started by Start drains the queue through Deliver, which drops
 * expired clients, picks the matching ones and posts the JSON to each. Stop ends the pump loop
 * once the queued items are consumed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorraVia.Core;

namespace NorraVia.Bridge
{
    /// <summary>Pushes document events to subscribed local clients.</summary>
    internal static class Notifier
    {
        private sealed class Subscriber
        {
            public string Id;
            public int Port;
            public string Path;
            /// <summary>
            /// A null Serial means this client receives events for every document.
            /// </summary>
            public uint? Serial;
            public DateTime Expires;
            /// <summary>
            /// Counts consecutive failed posts. It is reset on success and the entry is dropped at
            /// MaxFailures. Only the pump thread changes it, and it does so outside Gate.
            /// </summary>
            public int Failures;
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Subscriber> Subscribers = new Dictionary<string, Subscriber>();
        private static readonly BlockingCollection<Dictionary<string, object>> Queue =
            new BlockingCollection<Dictionary<string, object>>();
        private const int MaxFailures = 3;
        /// <summary>
        /// Publish drops new events once more than this many are waiting, so a stalled client
        /// cannot grow the queue without bound.
        /// </summary>
        private const int MaxQueue = 2000;
        /// <summary>
        /// This is volatile so that Publish calls on other threads see the flag set by Stop.
        /// </summary>
        private static volatile bool _stopping;

        public static void Start()
        {
            new Thread(Pump) { IsBackground = true, Name = "velrinex-notify" }.Start();
        }

        public static void Stop()
        {
            _stopping = true;
            // Completing the queue lets the pump's consuming loop end after the remaining events
            // are delivered.
            Queue.CompleteAdding();
        }

        public static Dictionary<string, object> Subscribe(Dictionary<string, object> body)
        {
            int port = (int)JsonFields.NeedNum(body, "port");
            string path = JsonFields.Str(body, "path", "/velrinex/event");
            // The lifetime is clamped to 30–86400 seconds: a ttl_s of 10 becomes 30, 100000
            // becomes 86400, and a missing ttl_s gives 3600.
            double ttl = Math.Max(30.0, Math.Min(86400.0, JsonFields.Num(body, "ttl_s", 3600)));
            uint? serial = null;
            // A JSON number such as 7.0 becomes serial 7, which limits the client to that
            // document.
            if (JsonFields.Has(body, "document") && body["document"] is double number)
                serial = (uint)number;
            // The id is the port, serial and path joined as text with separators, so subscribing
            // again with the same values replaces the entry and renews its expiry instead of
            // adding a duplicate, and different values never make the same id.
            string id = port + ":" + serial + ":" + path;
            lock (Gate)
                Subscribers[id] = new Subscriber
                {
                    Id = id,
                    Port = port,
                    Path = path,
                    Serial = serial,
                    Expires = DateTime.UtcNow.AddSeconds(ttl)
                };
            // The reply carries the host's own port, not the port the client registered.
            return new Dictionary<string, object>
            {
                ["subscriber_id"] = id,
                ["ttl_s"] = ttl,
                ["port"] = Host.Port
            };
        }

        public static void Unsubscribe(string id)
        {
            lock (Gate)
                Subscribers.Remove(id);
        }

        public static bool HasSubscribers
        {
            get
            {
                lock (Gate)
                    return Subscribers.Count > 0;
            }
        }

        public static void Publish(string type, uint? serial, Dictionary<string, object> data)
        {
            // Events published while nobody is subscribed are dropped, not kept for later clients.
            if (_stopping || !HasSubscribers || Queue.Count > MaxQueue)
                return;
            // The caller's dictionary is changed in place and then queued, so callers should not
            // reuse it.
            data["velrinex_event"] = 1;
            data["type"] = type;
            if (serial != null)
                data["document"] = serial.Value;
            Queue.TryAdd(data);
        }

        private static void Pump()
        {
            try
            {
                foreach (Dictionary<string, object> message in Queue.GetConsumingEnumerable())
                    Deliver(message);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Host.Log("notifier stopped: " + e);
            }
        }

        private static void Deliver(Dictionary<string, object> message)
        {
            try
            {
                message.TryGetValue("document", out object doc);
                // Publish stores the serial as a boxed uint, which this unboxes. An event without
                // a document gives null.
                uint? serial = doc as uint?;
                List<Subscriber> targets;
                lock (Gate)
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (Subscriber dead in Subscribers.Values.Where(s => s.Expires < now).ToList())
                        Subscribers.Remove(dead.Id);
                    // A client with Serial 7 gets events for document 7 and events with no
                    // document. A client with no serial gets everything.
                    targets = Subscribers.Values.Where(s => s.Serial == null || serial == null || s.Serial == serial).ToList();
                }
                // The message is serialized once and the same bytes are sent to every target.
                byte[] body = Encoding.UTF8.GetBytes(Json.Write(message));
                foreach (Subscriber subscriber in targets)
                {
                    try
                    {
                        Post(subscriber, body);
                        subscriber.Failures = 0;
                    }
                    catch
                    {
                        // The third failure in a row removes the client.
                        if (++subscriber.Failures >= MaxFailures)
                            lock (Gate)
                                Subscribers.Remove(subscriber.Id);
                    }
                }
            }
            catch (Exception e)
            {
                Host.Log("notify: " + e);
            }
        }

        private static void Post(Subscriber target, byte[] body)
        {
            using var client = new TcpClient();
            // The connect waits at most one second. A timeout throws, so Deliver counts it as a
            // failure.
            if (!client.ConnectAsync(IPAddress.Loopback, target.Port).Wait(1000))
                throw new IOException("connect timed out");
            client.SendTimeout = 2000;
            client.ReceiveTimeout = 2000;
            var stream = client.GetStream();
            byte[] head = Encoding.ASCII.GetBytes(
                "POST " + RequestTarget(target.Path) + " HTTP/1.1\r\nHost: 127.0.0.1:" + target.Port +
                "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            byte[] sink = new byte[64];
            // Reads up to 64 bytes so the send waits for the client to answer, within the receive
            // timeout. The reply is ignored.
            stream.Read(sink, 0, sink.Length);
        }

        private static string RequestTarget(string path)
        {
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(path ?? string.Empty))
            {
                // Spaces, control bytes, DEL and non-ASCII bytes are percent-encoded so the path
                // cannot break the request line. For example, "/a b" becomes "/a%20b".
                if (b <= 0x20 || b >= 0x7F)
                    sb.Append('%').Append(b.ToString("X2"));
                else
                    sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
