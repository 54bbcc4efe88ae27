// Stand-in for the BLE log web service (TalveRa_WebService.svc/BLELog), a server that can't be had: a small HTTP
// server on 127.0.0.1 that takes the app's POST {key, proName, json}, stores each InsertBLELog record and answers
// {"d": "{\"Type\":\"0001\",\"Message\":\"success\"}"}, or another Type and message for a request it can't take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BleLogService
{
    public class BleLogServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<JObject> records = new List<JObject>();

        /// <summary>Records past this many are refused (0 = no limit).</summary>
        public int Capacity { get; set; }

        public string Url { get; }

        public event Action<JObject> RecordStored;

        public BleLogServer(int port)
        {
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
        }

        public IReadOnlyList<JObject> Records
        {
            get { lock (records) return records.ToArray(); }
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                if (context.Request.HttpMethod == "GET")
                {
                    answer = JsonConvert.SerializeObject(Records, Formatting.Indented);
                }
                else
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    answer = JsonConvert.SerializeObject(new { d = Take(await reader.ReadToEndAsync()) });
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>The answer's "d": a JSON text with Type and Message.</summary>
        private string Take(string request)
        {
            JObject record;
            try
            {
                JObject post = JObject.Parse(request);
                if ((string)post["proName"] != "InsertBLELog")
                    return Message("0002", $"unknown procedure {(string)post["proName"]}");
                record = JObject.Parse((string)post["json"] ?? "");
            }
            catch (JsonException ex)
            {
                return Message("0003", "invalid request: " + ex.Message);
            }
            if (string.IsNullOrEmpty((string)record["bleId"]))
                return Message("0003", "invalid record: no bleId");
            lock (records)
            {
                if (Capacity > 0 && records.Count >= Capacity)
                    return Message("0004", "storage full");
                records.Add(record);
            }
            RecordStored?.Invoke(record);
            return Message("0001", "success");
        }

        private static string Message(string type, string message)
        {
            return JsonConvert.SerializeObject(new { Type = type, Message = message });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
