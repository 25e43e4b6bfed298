using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Services.AddControllers().AddNewtonsoftJson();
// Sampling is set up by ConfigureAppInsights; an adaptive sampler ahead of it would mark every item
// first and so switch it off.
builder.Services.AddApplicationInsightsTelemetry(o => o.EnableAdaptiveSampling = false);
builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsights:Sampling"));

// The key material that KeyMaterialSetup would read is hidden, so the key and IV come from
// configuration.
TripleDesCipher.SetKey(Convert.FromBase64String(builder.Configuration["Encryption:Key"]));
TripleDesCipher.SetIv(Convert.FromBase64String(builder.Configuration["Encryption:Iv"]));

var app = builder.Build();
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (UnauthorizedAccessException)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
    }
    catch (NotFoundException)
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
    }
});
app.UseMiddleware<ApiHomeMiddleware>();
app.UseRouting();
app.ConfigureAppInsights();
app.MapControllers();
app.Run();

public partial class Program
{
}
