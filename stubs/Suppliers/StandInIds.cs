// Stand-in helpers shared by the supplier and gateway stand-ins of this folder (not the real suppliers):
// ids derived from the request they are given, and the payments a test has marked as made.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using ServiceUtility.DTO;

namespace Stubs.Suppliers
{
    public static class StandInIds
    {
        private static byte[] Hash(object seed) => SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(seed)));

        // Six letters and digits, as a record locator is.
        public static string Pnr(object seed)
        {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return new string(Hash(seed).Take(6).Select(b => chars[b % chars.Length]).ToArray());
        }

        public static int Number(object seed) => BitConverter.ToInt32(Hash(seed), 0) & 0x7FFFFFF;

        // A search is the same flights on the same dates, whoever asks for them.
        public static string SearchId(DTContract contract) => Convert.ToHexString(Hash(contract.Trips.SelectMany(t => t.ListOfFlight).Select(f => new { f.FromCode, f.ToCode, f.FlightNumber, f.DepartureDate }))).Substring(0, 16).ToLower();

        // Rows 1 to 5, seats A to F.
        public static List<string> SeatNumbers() => Enumerable.Range(1, 5).SelectMany(row => "ABCDEF".Select(seat => $"{row}{seat}")).ToList();

        public static bool HasDeparted(DTContract contract) => contract.Trips.SelectMany(t => t.ListOfFlight)
            .Any(f => (DateTime.TryParse(f.DepartureDate, out var date) ? date : f.departeddate) < DateTime.UtcNow.Date);
    }

    /// <summary>
    /// The gateways of this folder take no money, so no transaction is paid unless a test marks it.
    /// Nothing in src/ calls MarkPaid.
    /// </summary>
    public static class PaidTransactions
    {
        private static readonly ConcurrentDictionary<string, string> Paid = new ConcurrentDictionary<string, string>();

        public static void MarkPaid(string transactionId, string bankReference) => Paid[transactionId] = bankReference;

        public static string BankReference(string transactionId) => transactionId != null && Paid.TryGetValue(transactionId, out var reference) ? reference : null;
    }
}
