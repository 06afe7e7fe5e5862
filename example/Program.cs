/*
 * Hosts the example interactive-server Blazor app, binding the UserManagement configuration
 * section into the server-session settings and mapping the session's routes beside the components.
 */
using Example.Components;
using Stingray.UserManagement.ServerSession;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddUserManagementServerSession(settings => builder.Configuration.GetSection("UserManagement").Bind(settings));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapUserManagementServerSession();
app.Run();
