/*
 * Hosts the booking API in-process against its own SQLite file and mail pickup folder, and starts
 * a separate external-hosts app that every outbound base URL is pointed at. The external app
 * starts in the constructor, before ConfigureWebHost reads its bound address, and stops after the
 * API in Dispose. Tests reach the API through Client, read saved rows through Db and read sent
 * mail as .eml files through Mails. xUnit shares one instance across the api collection, so all
 * tests see one database and one outbox.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using CoreDbUtility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace BookingAPI.Tests
{
    /// <summary>
    /// The API on a temp SQLite file and outbox, with stubs/ExternalHosts on a free local port.
    /// </summary>
    public class ApiFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Created once per fixture, so the database file and outbox stay here for as long as the
        /// collection runs.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("booking-api-").FullName;
        public string Outbox => Path.Combine(Folder, "outbox");
        private readonly WebApplication _externalHosts;

        public ApiFixture()
        {
            // Port 0 lets the OS pick a free port. StartAsync must finish before Urls holds the
            // bound address that ExternalHostsUrl reads.
            _externalHosts = ExternalHosts.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            _externalHosts.StartAsync().Wait();
        }

        /// <summary>
        /// The trailing slash lets relative paths, such as the geoip/ suffix below, be appended
        /// directly.
        /// </summary>
        public string ExternalHostsUrl => _externalHosts.Urls.First() + "/";

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // These settings override the app's configuration. They point the database, the mail
            // pickup folder and every outside base URL at this fixture's folder and its external
            // app.
            builder.UseEnvironment("Production");
            builder.UseSetting("ConnectionStrings:CoreDb", $"Data Source={Path.Combine(Folder, "test.db")}");
            builder.UseSetting("Smtp:PickupDirectory", Outbox);
            foreach (var setting in new[] { "CRMAPIBaseURL", "CRMDataBaseURL", "AccountServiceBaseURL", "MTITrackingBaseURL" })
            {
                builder.UseSetting(setting, ExternalHostsUrl);
            }
            builder.UseSetting("GeoIpURL", ExternalHostsUrl + "geoip/");
        }

        /// <summary>
        /// Each call makes a new client. The referer is what the booking actions use to decide the
        /// portal, as the referer tests show, and X-Forwarded-For is sent as the caller's address.
        /// </summary>
        public HttpClient Client(string referer = "http://localhost:3000/", string ip = "203.0.113.7")
        {
            var client = CreateClient();
            client.DefaultRequestHeaders.Add("Referer", referer);
            client.DefaultRequestHeaders.Add("X-Forwarded-For", ip);
            client.DefaultRequestHeaders.Add("User-Agent", "BookingAPI.Tests");
            return client;
        }

        public static StringContent Json(object body) => new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

        public T Db<T>(Func<CoreDbContext, T> query)
        {
            // A fresh context is made for each call and disposed when the query returns, so the
            // delegate must materialize its results (Find, ToList, Single) before returning.
            // Reading Services also builds the server on first use.
            using var db = Services.GetRequiredService<IDbContextFactory<CoreDbContext>>().CreateDbContext();
            return query(db);
        }

        // A mail's text with its quoted-printable soft line breaks and "=3D" undone.
        public static string Unfold(string mail) => mail.Replace("=\r\n", "").Replace("=3D", "=");

        /// <summary>
        /// The outbox only exists once a mail has been written, so an empty array comes back before
        /// then. It holds the mail of every test, so callers filter by content.
        /// </summary>
        public string[] Mails() => Directory.Exists(Outbox) ? Directory.GetFiles(Outbox, "*.eml").Select(File.ReadAllText).ToArray() : new string[0];

        protected override void Dispose(bool disposing)
        {
            // The API is stopped first, then the external app it calls.
            base.Dispose(disposing);
            _externalHosts.StopAsync().Wait();
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one ApiFixture for every class marked
    /// [Collection("api")] and run those classes one after another.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture> { }
}
