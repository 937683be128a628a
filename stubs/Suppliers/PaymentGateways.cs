// Stand-ins for the payment gateways (PhonePe, PayU, Pine Labs, ConnexPay): billing services that are
// not rebuilt. They answer unpaid: a payment counts as made only when a test marks it in PaidTransactions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selletia.GDS.Payments.Enums;
using ServiceUtility.BookingServices.Payment;
using ServiceUtility.DTO;
using ServiceUtility.Helpers;
using ServiceUtility.IServices;
using ServiceUtility.Payments.ConnexPay;
using ServiceUtility.Services.PhonePe;
using Zop.GDS.Payments.ConnexPay.Models.Sales;
using Zop.GDS.Payments.PayU.IServices;

namespace Stubs.Suppliers
{
    public class PhonePeService : IPhonePeService
    {
        // The payment page of the transaction, encrypted as the callers expect; nothing to pay gets none.
        // It returns to the success url of the booking, or of the dummy ticket (booking id 0) whose id is the transaction.
        public Task<string> PhonePeMethod(int bookingId, string mobileNumber, long amount, string gdsName, string transactionId, int portalId, string referer)
        {
            if (amount <= 0 || string.IsNullOrEmpty(mobileNumber))
            {
                return Task.FromResult<string>(null);
            }
            var returnUrl = bookingId == 0
                ? $"{referer}api/dummy-payment-success?id={DecryptStringAES.EncryptByAES($"{transactionId}_{transactionId}")}"
                : $"{referer}api/payment-success?id={DecryptStringAES.EncryptByAES($"{transactionId}_{portalId}_{bookingId}_{PaymentGateways.PhonePe}")}";
            var url = $"https://pay.phonepe.example/transact?merchantTransactionId={transactionId}&amount={amount * 100}&mobileNumber={mobileNumber}&merchantOrderId={bookingId}&redirectUrl={Uri.EscapeDataString(returnUrl)}";
            return Task.FromResult(DecryptStringAES.EncryptByAES(url));
        }

        public Task<string> PhonePeStatusCheck(string transactionId) => Task.FromResult(PaidTransactions.BankReference(transactionId));
    }

    public class PayuService : IPayuService
    {
        public Task<string> VerifyPayment(string transactionId) => Task.FromResult(PaidTransactions.BankReference(transactionId));
    }

    public class PinLabService : IPinLabService
    {
        public Task<object> GetPaymentToken(PaymentData paymentData)
        {
            if (string.IsNullOrEmpty(paymentData?.TransactionId))
            {
                return Task.FromResult<object>(null);
            }
            var returnUrl = $"{paymentData.Referer}api/payment-success?id={DecryptStringAES.EncryptByAES($"{paymentData.TransactionId}_{paymentData.PortalId}_{paymentData.CRMId}_{PaymentGateways.Pinelabs}")}";
            return Task.FromResult<object>(new ProcessPaymentResponse { redirect_url = $"https://pay.pinelabs.example/checkout?order={paymentData.TransactionId}&ref={paymentData.CRMId}&portal={paymentData.PortalId}&return={Uri.EscapeDataString(returnUrl)}" });
        }

        public Task<string> VerifySignature(string transactionId) => Task.FromResult(PaidTransactions.BankReference(transactionId));
    }

    public class ConnexPaySale : IConnexPaySale
    {
        private static readonly ConcurrentDictionary<string, Sale> KnownSales = new ConcurrentDictionary<string, Sale>();
        private readonly ICRMService _crmService;

        public ConnexPaySale(ICRMService crmService)
        {
            _crmService = crmService;
        }

        public Task<bool> CancelSaleByID(string saleId) => Task.FromResult(KnownSales.TryRemove(saleId, out _));

        // The sale is recorded in the booking's payment history, the project's own bookkeeping.
        public Task SavePaymentTransaction(Sale sale, BookingRequest request)
        {
            KnownSales[sale.Guid ?? sale.OrderNumber] = sale;
            _crmService.SavePaymentHistory(int.Parse(request.CRMId), (long)request.Contract.TotalPrice, request.GDSName, sale.OrderNumber, PaymentGateways.ConnexPay.ToString());
            return Task.CompletedTask;
        }

        public Task<(SearchSalesResponse, string)> VerifyTransaction(string orderNumber, int portalId = 0)
        {
            var reference = PaidTransactions.BankReference(orderNumber);
            var results = new List<SaleSearchResult>();
            if (reference != null)
            {
                results.Add(new SaleSearchResult { Status = "Approved", IncomingTransactionCode = reference });
            }
            return Task.FromResult((new SearchSalesResponse { TotalResults = results.Count, SearchResultDTO = results }, reference == null ? "No sale found" : null));
        }
    }
}
