// Stand-in for ZennoDor's FemBeam licence server, which cannot be had here. It listens on
// 127.0.0.1 only and answers /api/license/activate, /refresh, /borrow and /release with
// ok=false and a message, always: it grants, renews, lends and releases nothing.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LicenseServer
{
    public static class LicenseServerHost
    {
        public static WebApplication Build(int port)
        {
            WebApplication app = WebApplication.Create();
            app.Urls.Add("http://127.0.0.1:" + port);

            string[] calls = { "activate", "refresh", "borrow", "release" };
            foreach (string call in calls)
            {
                string name = call;
                app.MapPost("/api/license/" + name, () => Results.Json(new
                {
                    ok = false,
                    message = "Refused (" + name + "): this licence server is a stand-in and grants no licences."
                }));
            }

            return app;
        }
    }
}
