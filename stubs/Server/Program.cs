// Stands in for the game's servers on one localhost origin (http://localhost:8787 unless --urls
// says otherwise): the room service (WebSocket rooms and the open-room list) and, mapped from
// their own files beside it, the saved-match service's endpoints. State lives in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Moonmail2.Server;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:8787");
var app = builder.Build();
app.UseWebSockets();
RoomService.Map(app);
FriendService.Map(app);
app.Run();
