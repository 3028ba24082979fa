/*
 * A stand-in for the SwitchBot cloud, used by the tests and the example. It listens on 127.0.0.1,
 * checks the signed headers of each request against its token and secret, and answers the device
 * list, device status and scene list from a JSON data file that it re-reads on every request.
 * Commands and scene runs are answered with success and recorded as one line each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SwitchBotCloud
{
    public class SwitchBotCloud
    {
        private readonly string dataFile;
        private readonly string token;
        private readonly string secret;
        private readonly object receivedLock = new object();
        private readonly List<string> received = new List<string>();
        private HttpListener listener;
        private Thread loop;

        /// <summary>Called with one line for each command or scene run received.</summary>
        public Action<string> onRequest;

        public SwitchBotCloud(string dataFile, string token, string secret)
        {
            this.dataFile = dataFile;
            this.token = token;
            this.secret = secret;
        }

        public int Port { get; private set; }

        public string Root
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>A copy of the lines received so far.</summary>
        public List<string> Received
        {
            get { lock (receivedLock) { return new List<string>(received); } }
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start(int port)
        {
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add(Root);
            listener.Start();
            loop = new Thread(listen) { IsBackground = true, Name = "cloud stand-in" };
            loop.Start();
        }

        public void Stop()
        {
            if (listener == null)
            {
                return;
            }
            listener.Close();
            listener = null;
        }

        private void listen()
        {
            HttpListener own = listener;
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = own.GetContext();
                }
                catch (Exception)
                {
                    return;  // stopped
                }
                try
                {
                    handle(context);
                }
                catch (Exception x)
                {
                    try { write(context.Response, 500, answer(500, x.Message, null)); } catch (Exception) { }
                }
            }
        }

        private void handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (!signed(request))
            {
                write(context.Response, 401, answer(401, "Unauthorized", null));
                return;
            }
            string[] path = request.Url.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string route = request.HttpMethod + " " + string.Join("/", path.Select((part, i) => i == 2 ? "*" : part));
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            JObject device = path.Length > 2 && path[1] == "devices" ? find(data["devices"], "deviceId", path[2]) : null;
            switch (route)
            {
                case "GET v1.1/devices":
                    JArray list = new JArray();
                    foreach (JObject entry in (data["devices"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        JObject listed = (JObject)entry.DeepClone();
                        listed.Remove("status");
                        listed.Remove("unreachable");
                        list.Add(listed);
                    }
                    write(context.Response, 200, answer(100, "success", new JObject { ["deviceList"] = list, ["infraredRemoteList"] = new JArray() }));
                    return;
                case "GET v1.1/devices/*/status":
                    if (refused(context, device))
                    {
                        return;
                    }
                    JObject body = new JObject { ["deviceId"] = device["deviceId"], ["deviceType"] = device["deviceType"] };
                    foreach (JProperty field in (device["status"] as JObject ?? new JObject()).Properties())
                    {
                        body[field.Name] = field.Value;
                    }
                    write(context.Response, 200, answer(100, "success", body));
                    return;
                case "GET v1.1/scenes":
                    write(context.Response, 200, answer(100, "success", data["scenes"] ?? new JArray()));
                    return;
                case "POST v1.1/devices/*/commands":
                    if (refused(context, device))
                    {
                        return;
                    }
                    // A command is only recorded and answered with success, whatever its name or
                    // parameter. The device's status in the data file stays as it was, whereas the
                    // SwitchBot cloud passes the command on to the device.
                    JObject sent = JObject.Parse(readBody(request));
                    record(string.Format("command {0} {1} {2}", path[2], text(sent["command"]), text(sent["parameter"])));
                    write(context.Response, 200, answer(100, "success", new JObject()));
                    return;
                case "POST v1.1/scenes/*/execute":
                    if (find(data["scenes"], "sceneId", path[2]) == null)
                    {
                        write(context.Response, 200, answer(190, "scene not found", null));
                        return;
                    }
                    // A scene run is likewise only recorded. No device status in the data file
                    // changes, unlike on the SwitchBot cloud, where running a scene acts on its
                    // devices.
                    record(string.Format("scene {0} execute", path[2]));
                    write(context.Response, 200, answer(100, "success", new JObject()));
                    return;
                default:
                    write(context.Response, 404, answer(404, "not found", null));
                    return;
            }
        }

        /// <summary>Answers 152 for an unknown device and 161 for an unreachable one.</summary>
        private bool refused(HttpListenerContext context, JObject device)
        {
            if (device == null)
            {
                write(context.Response, 200, answer(152, "device not found", null));
                return true;
            }
            if ((bool?)device["unreachable"] == true)
            {
                write(context.Response, 200, answer(161, "device offline", null));
                return true;
            }
            return false;
        }

        private bool signed(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            string t = request.Headers["t"];
            string nonce = request.Headers["nonce"];
            string sign = request.Headers["sign"];
            if (authorization != token || t == null || nonce == null || sign == null)
            {
                return false;
            }
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return sign == Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(token + t + nonce)));
            }
        }

        private void record(string line)
        {
            lock (receivedLock)
            {
                received.Add(line);
            }
            Action<string> report = onRequest;
            if (report != null)
            {
                report(line);
            }
        }

        private static JObject find(JToken list, string key, string id)
        {
            return (list as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(entry => text(entry[key]) == id);
        }

        private static string text(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return string.Empty;
            }
            return value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        private static JObject answer(int statusCode, string message, JToken body)
        {
            JObject result = new JObject { ["statusCode"] = statusCode, ["message"] = message };
            if (body != null)
            {
                result["body"] = body;
            }
            return result;
        }

        private static string readBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string raw = reader.ReadToEnd();
                return raw.Trim() == string.Empty ? "{}" : raw;
            }
        }

        private static void write(HttpListenerResponse response, int status, JObject answer)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
