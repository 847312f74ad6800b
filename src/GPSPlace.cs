/*
 * Holds the parts of a place's address, from country code and country down to city; the
 * constructor sets all seven values, and the private setters keep code outside the class from
 * changing them afterward.
 */
namespace Ellemex.FileScannerLib
{
    internal sealed class GPSPlace
    {
        public GPSPlace(string countryCode, string country,
                             string state, string stateDistrict, string region,
                             string county, string city)
        {
            CountryCode = countryCode;
            Country = country;
            State = state;
            StateDistrict = stateDistrict;
            Region = region;
            County = county;
            City = city;
        }

        public string CountryCode { get; private set; }
        public string Country { get; private set; }
        public string State { get; private set; }
        public string StateDistrict { get; private set; }
        public string Region { get; private set; }
        public string County { get; private set; }
        public string City { get; private set; }
    }
}
