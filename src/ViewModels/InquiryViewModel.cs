/*
 * Holds the fields of a holiday inquiry: contact number, email, location, travel date and a
 * domestic or international package.
 */
using System;

namespace BookingAPI.ViewModels
{
    public enum HolidayPackageType { Domestic, International }

    public class InquiryViewModel
    {
        public string ContactNo { get; set; }
        public DateTime TravelDate { get; set; }
        /// <summary>
        /// Left unset, this is Domestic, the enum's first member and default value.
        /// </summary>
        public HolidayPackageType PackageType { get; set; }
        public string Email { get; set; }
        public string Location { get; set; }
    }
}
