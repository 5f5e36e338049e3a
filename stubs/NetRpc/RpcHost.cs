// Stand-in for the server half of the NetRpc.Grpc package: serves a service object through the
// one generic method of netrpc.proto.
using Google.Protobuf;
using Grpc.Core;
using NetRpc.Grpc.Proto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetRpc.Grpc {
    public class RpcHost<TService> : Rpc.RpcBase {
        private static readonly AsyncLocal<Metadata> CallHeader = new();
        private readonly TService _service;

        public RpcHost(TService service) {
            _service = service;
        }

        /// <summary>The headers of the call being served.</summary>
        public static Metadata Header => CallHeader.Value;

        public override async Task Call(Request request, IServerStreamWriter<Reply> responseStream, ServerCallContext context) {
            CallHeader.Value = context.RequestHeaders;
            Reply reply;

            try {
                reply = request.Method == "" ? new Reply() : await InvokeAsync(request, responseStream, context);
            } catch (Exception e) {
                var inner = e is TargetInvocationException ? e.InnerException : e;
                reply = new Reply { ErrorType = inner.GetType().AssemblyQualifiedName, Error = inner.Message };
            }

            await responseStream.WriteAsync(reply);
        }

        /// <summary>
        /// Finds the method by name and gives it the JSON arguments, the uploads, a callback that
        /// sends each progress report back, and the call's token; answers its result and stream.
        /// </summary>
        private async Task<Reply> InvokeAsync(Request request, IServerStreamWriter<Reply> responseStream, ServerCallContext context) {
            var method = typeof(TService).GetMethod(request.Method);
            var json = JsonDocument.Parse(request.Args).RootElement;
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            var j = 0;

            for (var i = 0; i < parameters.Length; ++i) {
                var type = parameters[i].ParameterType;

                if (type == typeof(Stream)) {
                    args[i] = new MemoryStream(request.Streams[0].ToByteArray());
                } else if (type == typeof(List<Stream>)) {
                    args[i] = request.Streams.Select(s => (Stream)new MemoryStream(s.ToByteArray())).ToList();
                } else if (type == typeof(CancellationToken)) {
                    args[i] = context.CancellationToken;
                } else if (typeof(Delegate).IsAssignableFrom(type)) {
                    args[i] = typeof(RpcHost<TService>).GetMethod(nameof(Report), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] { responseStream });
                } else {
                    args[i] = json[j++].Deserialize(type);
                }
            }

            var task = (Task)method.Invoke(_service, args);
            await task;
            var result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            var reply = new Reply { Result = JsonSerializer.Serialize(result) };

            if (result?.GetType().GetProperties().FirstOrDefault(p => p.PropertyType == typeof(Stream))?.GetValue(result) is Stream stream) {
                reply.Stream = await ByteString.FromStreamAsync(stream);
            }

            return reply;
        }

        private static Action<T> Report<T>(IServerStreamWriter<Reply> responseStream) {
            return progress => responseStream.WriteAsync(new Reply { Progress = JsonSerializer.Serialize(progress) }).Wait();
        }
    }
}
