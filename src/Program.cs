/*
 * Sets up and starts the web server with Autofac as the container, Newtonsoft for JSON,
 * Application Insights, header-based authentication and singleton services for the database,
 * settings, users, teams, roles and timelines. Before the host is built, the static cipher key,
 * the IV and the accounts file path are taken from configuration. After the build, the Database is
 * resolved once so that its tables exist before the first request, and the global logger is
 * assigned. Middleware order matters: the exception mapper wraps everything after it, routing runs
 * before authentication and authorization, and controllers are mapped last.
 */
using System.DirectoryServices.AccountManagement;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
// ConfigureContainer<ContainerBuilder> only takes effect because Autofac is the provider factory
// set just above, and the module's registrations join the ones below.
builder.Host.ConfigureContainer<ContainerBuilder>(container => container.RegisterModule<UserSettingsModule>());
builder.Services.AddControllers().AddNewtonsoftJson();
// Sampling is set up by ConfigureAppInsights; an adaptive sampler ahead of it would mark every item
// first and so switch it off.
builder.Services.AddApplicationInsightsTelemetry(o => o.EnableAdaptiveSampling = false);
builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsights:Sampling"));
builder.Services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<Database>();
builder.Services.AddSingleton<GlobalAppSettings>();
// Registering through the factory resolves the same GlobalAppSettings singleton for the interface,
// not a second instance.
builder.Services.AddSingleton<IMultitenancySettings>(s => s.GetRequiredService<GlobalAppSettings>());
// The snapshot is scoped, so each request reads its settings from the database once, using that
// request's tenant and global scopes, and every injection in the request sees the same values.
builder.Services.AddScoped(s => s.GetRequiredService<GlobalAppSettings>().GetSnapshot());
builder.Services.AddSingleton<IAuthorizer, Authorizer>();
builder.Services.AddSingleton<LicenseProvider>();
builder.Services.AddSingleton<IUserDatabase, UserDatabase>();
builder.Services.AddSingleton<TeamDatabase>();
builder.Services.AddSingleton<ServerRoleDatabase>();
builder.Services.AddSingleton<ITimelineService, TimelineService>();
builder.Services.AddSingleton<ScreenshotsDiagnosticsService>();
builder.Services.AddSingleton<PasswordHasher>();
builder.Services.AddSingleton<TokenGenerator>();
builder.Services.AddSingleton<ErrorHelper>();
builder.Services.AddSingleton<UserService>();
// Both the class and the interface resolve to the one UserService singleton.
builder.Services.AddSingleton<IUserService>(s => s.GetRequiredService<UserService>());

// The key material that KeyMaterialSetup would read is hidden, so the key and IV come from
// configuration.
TripleDesCipher.SetKey(Convert.FromBase64String(builder.Configuration["Encryption:Key"]));
TripleDesCipher.SetIv(Convert.FromBase64String(builder.Configuration["Encryption:Iv"]));
// A relative path resolves against the content root rather than the process's working directory.
PrincipalContext.AccountsFile = Path.GetFullPath(builder.Configuration["Directory:AccountsFile"], builder.Environment.ContentRootPath);

var app = builder.Build();
// Resolving the singleton here runs its constructor, which creates the database folder and tables
// before any request arrives.
app.Services.GetRequiredService<Database>();
ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Application");
// This is the outermost custom middleware: it turns UnauthorizedAccessException into 403 and
// NotFoundException into 404, while any other exception passes on unchanged.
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
// This middleware runs before routing, so it sees each request before an endpoint is chosen.
app.UseMiddleware<ApiHomeMiddleware>();
app.UseRouting();
app.ConfigureAppInsights();
// Authentication sets HttpContext.User, which Authorizer reads, so it has to come after routing
// and before authorization.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program
{
}
