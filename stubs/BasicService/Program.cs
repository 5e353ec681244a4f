// Stand-in for the background basic service: a gRPC server on loopback that answers
// GetServiceVersion with its own version. Start it with --urls to pick the address.
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.WIC.WindowsMaster.Proto.BasicService;
using System.Reflection;
using System.Threading.Tasks;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null)
{
    builder.WebHost.UseUrls("http://localhost:5101");
}
// The program's client speaks HTTP/2 without TLS.
builder.WebHost.ConfigureKestrel(options => options.ConfigureEndpointDefaults(listen => listen.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();

var app = builder.Build();
app.MapGrpcService<BasicService>();
app.Run();

class BasicService(ILogger<BasicService> logger) : BasicServiceProto.BasicServiceProtoBase
{
    static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version!.ToString();

    public override Task<BasicServiceGetServiceVersionResponse> GetServiceVersion(BasicServiceGetServiceVersionRequest request, ServerCallContext context)
    {
        logger.LogInformation("Client {ClientVersion} registered", request.ClientVersion);
        return Task.FromResult(new BasicServiceGetServiceVersionResponse { ServiceVersion = Version });
    }
}
