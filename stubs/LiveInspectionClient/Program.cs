// Example client of the plug-in's live-inspection pipe (Core/LiveInspectionBridge), written for this project: it
// does the inspection worker's part. The worker starts the host with CFB_LIVE_INSPECTION_PIPE_NAME, _TOKEN,
// _HANDOFF_PATH and _HEARTBEAT_PATH set; this client reads the same variables, writes the heartbeat and handoff
// files, opens a session on the drawing and asks the read-only tools, printing each answer.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveInspectionClient
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LiveInspectionClient DRAWING [HANDLE]   (with the host's CFB_LIVE_INSPECTION_* variables set)");
                return 2;
            }

            string pipeName = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_PIPE_NAME");
            string token = Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_TOKEN");
            // The bridge answers only while the worker's heartbeat is fresh and its handoff file is there.
            File.WriteAllText(Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_HEARTBEAT_PATH"), DateTime.UtcNow.ToString("o"));
            File.WriteAllText(Environment.GetEnvironmentVariable("CFB_LIVE_INSPECTION_HANDOFF_PATH"), "{}");

            JObject open = Call(pipeName, Request(token, "session.open", new JObject { ["expected_path"] = Path.GetFullPath(args[0]) }, null));
            Print("session.open", open);
            if (!(bool)open["success"]) return 1;
            var identity = (JObject)open["result"]["document"];

            JObject entities = Call(pipeName, Request(token, "cad.entities.query", new JObject { ["limit"] = 20 }, identity));
            string handle = args.Length > 1 ? args[1] : (string)entities["result"]?["items"]?.FirstOrDefault()?["handle"];
            JObject collections = Call(pipeName, Request(token, "civil.collections.list", null, identity));
            string civilHandle = (string)collections["result"]?.SelectToken("$..handle") ?? handle;
            var answers = new[]
            {
                Tuple.Create("cad.layers.list", Call(pipeName, Request(token, "cad.layers.list", null, identity))),
                Tuple.Create("cad.entities.query", entities),
                Tuple.Create("cad.entity.get", Call(pipeName, Request(token, "cad.entity.get", new JObject { ["handle"] = handle }, identity))),
                Tuple.Create("cad.selection.get", Call(pipeName, Request(token, "cad.selection.get", null, identity))),
                Tuple.Create("civil.collections.list", collections),
                Tuple.Create("civil.object.get", Call(pipeName, Request(token, "civil.object.get", new JObject { ["handle"] = civilHandle }, identity)))
            };
            foreach (var answer in answers) Print(answer.Item1, answer.Item2);
            return answers.All(answer => (bool)answer.Item2["success"]) ? 0 : 1;
        }

        internal static JObject Request(string token, string tool, JObject request, JObject identity)
        {
            return new JObject
            {
                ["protocol_version"] = 1,
                ["request_id"] = Guid.NewGuid().ToString("N"),
                ["token"] = token,
                ["tool"] = tool,
                ["request"] = request ?? new JObject(),
                ["document_identity"] = identity
            };
        }

        // One request a connection: a 4-byte length (machine byte order) and that many bytes of UTF-8 JSON, answered the same way.
        internal static JObject Call(string pipeName, JObject request)
        {
            byte[] payload = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            return Exchange(pipeName, BitConverter.GetBytes(payload.Length).Concat(payload).ToArray());
        }

        internal static JObject Exchange(string pipeName, byte[] frame)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    {
                        pipe.Connect(10000);
                        pipe.Write(frame, 0, frame.Length);
                        pipe.Flush();
                        int length = BitConverter.ToInt32(ReadExact(pipe, 4), 0);
                        return JObject.Parse(Encoding.UTF8.GetString(ReadExact(pipe, length)));
                    }
                }
                catch (IOException) when (attempt < 5)
                {
                    // The bridge serves one connection at a time and makes a new pipe after each; under Mono a
                    // connection made while it does so is dropped unread, and is made again.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private static byte[] ReadExact(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = stream.Read(bytes, offset, count - offset);
                if (read == 0) throw new EndOfStreamException("The bridge closed the pipe before its answer was complete.");
            }
            return bytes;
        }

        private static void Print(string tool, JObject response)
        {
            Console.WriteLine(tool + ": " + ((bool)response["success"] ? response["result"] : response["error"]).ToString(Formatting.None));
        }
    }
}
