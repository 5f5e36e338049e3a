// Stand-in for the client half of the NetRpc and NetRpc.Grpc packages, which no registry here
// serves: a remote proxy of a service interface that carries each call over gRPC (netrpc.proto).
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using NetRpc.Grpc.Proto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetRpc {
    public class EventArgsT<T> : EventArgs {
        public EventArgsT(T value) {
            Value = value;
        }

        public T Value { get; }
    }

    public class Header : Dictionary<string, object> {
        public void CopyFrom(IDictionary<string, object> from) {
            foreach (var kv in from) {
                this[kv.Key] = kv.Value;
            }
        }
    }

    public class ClientContext {
        /// <summary>Sent as the headers of every call.</summary>
        public Header DefaultHeader { get; } = new();
    }

    /// <summary>
    /// Hands each call on the interface to the proxy that made it.
    /// </summary>
    public class CallDispatcher : DispatchProxy {
        internal Func<MethodInfo, object[], object> Handler;

        protected override object Invoke(MethodInfo targetMethod, object[] args) {
            return Handler(targetMethod, args);
        }
    }

    public sealed class ClientProxy<TService> : IDisposable where TService : class {
        private readonly GrpcChannel _channel;
        private readonly Rpc.RpcClient _client;
        private readonly int _timeoutInterval;
        private readonly int _hearbeatInterval;
        private readonly CancellationTokenSource _stop = new();
        private bool _isConnected;

        public ClientProxy(GrpcChannel channel, int timeoutInterval, int hearbeatInterval) {
            _channel = channel;
            _client = new Rpc.RpcClient(channel);
            _timeoutInterval = timeoutInterval;
            _hearbeatInterval = hearbeatInterval;
            Proxy = DispatchProxy.Create<TService, CallDispatcher>();
            ((CallDispatcher)(object)Proxy).Handler = Invoke;
        }

        public TService Proxy { get; }
        public ClientContext Context { get; } = new();

        public event EventHandler Connected;
        public event EventHandler DisConnected;
        /// <summary>Raised with every exception a call throws, before the caller gets it.</summary>
        public event EventHandler<EventArgsT<Exception>> ExceptionInvoked;
        public event Func<ClientProxy<TService>, Task> Heartbeat;

        /// <summary>
        /// Runs the Heartbeat handlers: success while not connected raises Connected, failure while
        /// connected raises DisConnected, and the failure is thrown.
        /// </summary>
        public Task HeartbeatAsync() {
            return BeatAsync(false);
        }

        /// <summary>
        /// Beats every hearbeatInterval ms until Dispose: with emptyCall an empty call to the
        /// server, else the Heartbeat handlers.
        /// </summary>
        public void StartHeartbeat(bool emptyCall) {
            Task.Run(async () => {
                while (!_stop.IsCancellationRequested) {
                    try {
                        await Task.Delay(_hearbeatInterval, _stop.Token);
                        await BeatAsync(emptyCall);
                    } catch {
                        // told through the events
                    }
                }
            });
        }

        public void Dispose() {
            _stop.Cancel();
            _channel.Dispose();
        }

        private async Task BeatAsync(bool emptyCall) {
            try {
                if (emptyCall) {
                    await CallAsync("", new object[0], null);
                } else {
                    foreach (var handler in Heartbeat?.GetInvocationList() ?? new Delegate[0]) {
                        await ((Func<ClientProxy<TService>, Task>)handler)(this);
                    }
                }
            } catch {
                if (_isConnected) {
                    _isConnected = false;
                    DisConnected?.Invoke(this, EventArgs.Empty);
                }

                throw;
            }

            if (!_isConnected) {
                _isConnected = true;
                Connected?.Invoke(this, EventArgs.Empty);
            }
        }

        private object Invoke(MethodInfo method, object[] args) {
            var resultType = method.ReturnType == typeof(Task) ? null : method.ReturnType.GetGenericArguments()[0];
            var task = CallAsync(method.Name, args, resultType);

            return resultType == null ? task : typeof(ClientProxy<TService>).GetMethod(nameof(CastAsync), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(resultType).Invoke(null, new object[] { task });
        }

        private static async Task<T> CastAsync<T>(Task<object> task) {
            return (T)await task;
        }

        /// <summary>
        /// Sends the streams as bytes and the other arguments as JSON, hands each progress report to
        /// the callback, and answers the result with its stream, or throws the server's exception
        /// as its own type.
        /// </summary>
        private async Task<object> CallAsync(string method, object[] args, Type resultType) {
            try {
                var request = new Request { Method = method };
                var plain = new List<object>();
                Delegate cb = null;
                var token = CancellationToken.None;

                foreach (var arg in args) {
                    if (arg is Stream stream) {
                        request.Streams.Add(await ByteString.FromStreamAsync(stream));
                    } else if (arg is List<Stream> streams) {
                        foreach (var s in streams) {
                            request.Streams.Add(await ByteString.FromStreamAsync(s));
                        }
                    } else if (arg is Delegate d) {
                        cb = d;
                    } else if (arg is CancellationToken t) {
                        token = t;
                    } else {
                        plain.Add(arg);
                    }
                }

                request.Args = JsonSerializer.Serialize(plain);
                var headers = new Metadata();

                foreach (var kv in Context.DefaultHeader) {
                    headers.Add(kv.Key, kv.Value?.ToString() ?? "");
                }

                using (var call = _client.Call(request, headers, DateTime.UtcNow.AddMilliseconds(_timeoutInterval), token)) {
                    await foreach (var reply in call.ResponseStream.ReadAllAsync(token)) {
                        if (reply.Progress != "") {
                            cb?.DynamicInvoke(JsonSerializer.Deserialize(reply.Progress, cb.GetType().GetGenericArguments()[0]));
                        } else if (reply.ErrorType != "") {
                            throw ToException(reply);
                        } else if (resultType == null) {
                            return null;
                        } else {
                            var result = JsonSerializer.Deserialize(reply.Result, resultType);
                            resultType.GetProperties().FirstOrDefault(p => p.PropertyType == typeof(Stream))?.SetValue(result, new MemoryStream(reply.Stream.ToByteArray()));
                            return result;
                        }
                    }
                }

                throw new IOException("The call " + method + " ended without an answer.");
            } catch (Exception e) {
                ExceptionInvoked?.Invoke(this, new EventArgsT<Exception>(e));
                throw;
            }
        }

        private static Exception ToException(Reply reply) {
            try {
                return (Exception)Activator.CreateInstance(Type.GetType(reply.ErrorType), reply.Error);
            } catch {
                return new Exception(reply.Error);
            }
        }
    }
}

namespace NetRpc.Grpc {
    public static class NetRpcManager {
        /// <param name="timeoutInterval">The deadline of each call, in ms.</param>
        /// <param name="hearbeatInterval">The time between heartbeats, in ms.</param>
        public static ClientProxy<TService> CreateClientProxy<TService>(string host, int port, int timeoutInterval, int hearbeatInterval) where TService : class {
            var channel = GrpcChannel.ForAddress("http://" + host + ":" + port, new GrpcChannelOptions { MaxReceiveMessageSize = null, MaxSendMessageSize = null });
            return new ClientProxy<TService>(channel, timeoutInterval, hearbeatInterval);
        }
    }
}
