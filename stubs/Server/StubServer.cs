// Stand-in for the product's back-end server and the chat web app, which are not here. Started by
// its program (dotnet run --project stubs/Server -- <rpcPort> <webPort>) and by the tests.
using Core.ClientService.DataContract;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetRpc.Grpc;
using System.Net;
using System.Threading.Tasks;

namespace Stubs.Server {
    public static class StubServer {
        /// <summary>
        /// Serves the service on 127.0.0.1: over gRPC on rpcPort, and the web app's sign-in
        /// (POST /api/login) over plain HTTP on webPort.
        /// </summary>
        public static async Task<WebApplication> StartAsync(int rpcPort, int webPort, StubClientService service) {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => {
                kestrel.Listen(IPAddress.Loopback, rpcPort, o => o.Protocols = HttpProtocols.Http2);
                kestrel.Listen(IPAddress.Loopback, webPort);
            });
            builder.Services.AddGrpc(o => {
                o.MaxReceiveMessageSize = null;
                o.MaxSendMessageSize = null;
            });
            builder.Services.AddSingleton(new RpcHost<IClientService>(service));

            var app = builder.Build();
            app.MapGrpcService<RpcHost<IClientService>>();
            app.MapPost("/api/login", (SignIn signIn) => service.SignIn(signIn.Account, signIn.Password) is string token ? Results.Ok(new { token }) : Results.Unauthorized());
            await app.StartAsync();

            return app;
        }

        public static async Task Main(string[] args) {
            var app = await StartAsync(int.Parse(args[0]), int.Parse(args[1]), new StubClientService());
            await app.WaitForShutdownAsync();
        }
    }

    public record SignIn(string Account, string Password);
}
