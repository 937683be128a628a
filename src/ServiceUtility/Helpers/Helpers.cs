/*
 * Shared helpers for time-zone conversion, AES encryption of ids, portal lookups, URL and
 * domestic-trip checks, a plain HTTP GET, and reading a confirmation link. Portal lookups read
 * PortalSettings.Instance, which Program binds from configuration before serving, and match on
 * PortalId. SettingsRepository builds its own configuration on each call rather than using the
 * host's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using ServiceUtility.DTO;

namespace ServiceUtility.Helpers
{
    public static class DateTimeConverters
    {
        // On a developer's machine the clock is already local, so the time is taken as it is.
        public static DateTime ConvertToEST(DateTime utc, bool isDevelopment)
        {
            // Expects a UTC value, since ConvertTimeFromUtc throws if Kind is Local. Example:
            // 12:00 UTC on a January day gives 07:00 in New York, while in development it gives
            // the machine's local time.
            return isDevelopment ? utc.ToLocalTime() : TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
        }

        public static DateTime ConvertToIST(DateTime utc, bool isDevelopment)
        {
            // Asia/Kolkata has a fixed +5:30 offset, so 12:00 UTC becomes 17:30.
            return isDevelopment ? utc.ToLocalTime() : TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata"));
        }
    }

    /// <summary>
    /// Makes the ids passed between the endpoints: AES-CBC with the key and IV kept here.
    /// </summary>
    public static class DecryptStringAES
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("b7Q2mX9pL4vR8sT1wY6zA3cF5hJ0kN2e");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("G8d3Kq1Vx7Ls5Pz0");

        public static string EncryptByAES(string plainText)
        {
            using var aes = Aes.Create();
            var bytes = Encoding.UTF8.GetBytes(plainText);
            // With the key and IV held constant, the same text always encrypts to the same Base64
            // string, so results can be compared directly.
            return Convert.ToBase64String(aes.CreateEncryptor(Key, IV).TransformFinalBlock(bytes, 0, bytes.Length));
        }

        public static string DecryptByAES(string cipherText)
        {
            using var aes = Aes.Create();
            var bytes = Convert.FromBase64String(cipherText);
            // Throws FormatException for text that is not Base64, and can throw
            // CryptographicException when the padding does not check out, such as for a string
            // made with another key.
            return Encoding.UTF8.GetString(aes.CreateDecryptor(Key, IV).TransformFinalBlock(bytes, 0, bytes.Length));
        }
    }

    public static class HelperFunctions
    {
        /// <summary>
        /// Returns the first portal with a matching id, or null when none matches; the lookups
        /// below pass that null on through ?., so an unknown id yields null.
        /// </summary>
        private static PortalInfo Portal(int portalId) => PortalSettings.Instance.Portals.FirstOrDefault(x => x.PortalId == portalId);

        /// <summary>
        /// With an unknown portal the host part is empty, since string concatenation treats null as
        /// empty.
        /// </summary>
        public static string GetPortalLogoURL(int portalId) => "https://www." + Portal(portalId)?.HostAddress + "/images/logo.png";

        public static string GetPortalDisplayContactNumber(int portalId) => Portal(portalId)?.ContactNumber;

        public static string GetAppDomainName(int portalId) => Portal(portalId)?.HostAddress;

        /// <summary>
        /// Casts to Portals and prints the member name, so an unlisted id gives its digits instead.
        /// </summary>
        public static string GetAppNamebyPortalId(int portalId) => ((Portals)portalId).ToString();

        // No domain for a missing or unreadable url, such as a request that sent no referer.
        public static string GetDomain(string url)
        {
            var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        public static VenderDetail GetVenderDetailByPortal(int portalId) => Portal(portalId)?.VenderDetail;

        // A trip is domestic when every flight departs from the same country.
        public static bool? IsFlightDomestic(BookedFlightDetails bookedFlight)
        {
            var countries = bookedFlight?.Contract?.Trips?.SelectMany(x => x.ListOfFlight).Select(x => x.DepartCountryCode).ToList();
            // Returns null when there is nothing to judge or any departure country is missing.
            if (countries == null || countries.Count == 0 || countries.Any(string.IsNullOrEmpty))
            {
                return null;
            }
            // Example: a return trip departing IN, then IN, gives true; IN, then AE, gives false,
            // since the return leg leaves from the destination country.
            return countries.Distinct().Count() == 1;
        }
    }

    public class PortalSettings
    {
        public static PortalSettings Instance { get; set; }
        public IEnumerable<PortalInfo> Portals { get; set; }
        /// <summary>
        /// The configuration binder matches by property name, so the config key must be spelled
        /// ThiredPartyCredentials, as here.
        /// </summary>
        public IEnumerable<ThirdPartyCredential> ThiredPartyCredentials { get; set; }
    }

    public class PortalInfo
    {
        public string HostAddress { get; set; }
        public int PortalId { get; set; }
        public string ContactNumber { get; set; }
        public VenderDetail VenderDetail { get; set; }
    }

    public class ThirdPartyCredential
    {
        public int EngineId { get; set; }
        public string Vendor { get; set; }
        public string OfficeId { get; set; }
    }

    public class VenderDetail
    {
        public int EngineId { get; set; }
        public string Vender { get; set; }
    }

    public class MarkupHelpers
    {
        private readonly IConfiguration _configuration;

        public MarkupHelpers(IConfiguration configuration)
        {
            _configuration = configuration;
        }
    }
}

namespace ServiceUtility.Helpers.Http
{
    public static class HttpFunctions
    {
        public static async Task<string> Request(string url)
        {
            using var client = new HttpClient();
            // A new client per call, disposed when the task ends; GetStringAsync throws
            // HttpRequestException on a non-success status.
            return await client.GetStringAsync(url);
        }
    }
}

namespace ServiceUtility.Settings
{
    public class SettingsRepository
    {
        public SettingData GetSettingData()
        {
            // appsettings.json is optional and is read from the app's base folder; environment
            // variables are added after it, so they override it.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), true)
                .AddEnvironmentVariables()
                .Build();
            // A missing ConfirmationLink key yields null.
            return new SettingData { ConfirmationLink = configuration["ConfirmationLink"] };
        }
    }

    public class SettingData
    {
        public string ConfirmationLink { get; set; }
    }
}
