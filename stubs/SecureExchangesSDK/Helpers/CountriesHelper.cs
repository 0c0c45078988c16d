// Stand-in for the SecureExchanges SDK's CountriesHelper: a short list of countries for SMS defaults.
using System.Collections.Generic;

namespace SecureExchangesSDK.Helpers
{
    public static class CountriesHelper
    {
        /// <summary>
        /// A country as the directory names it (e.g. "Canada", as SESAR's default is) and the code that
        /// SESAR stores as a contact's default SMS country: the ISO 3166 two-letter code, the same kind of
        /// value as SESAR's fallback "CA".
        /// </summary>
        public class Country
        {
            public string name { get; set; }
            public string phone_code { get; set; }

            public Country(string name, string phoneCode)
            {
                this.name = name;
                phone_code = phoneCode;
            }
        }

        public static List<Country> Countries { get; set; } = new List<Country>
        {
            new Country("Argentina", "AR"),
            new Country("Australia", "AU"),
            new Country("Austria", "AT"),
            new Country("Belgium", "BE"),
            new Country("Brazil", "BR"),
            new Country("Cameroon", "CM"),
            new Country("Canada", "CA"),
            new Country("Chile", "CL"),
            new Country("China", "CN"),
            new Country("Colombia", "CO"),
            new Country("Denmark", "DK"),
            new Country("Finland", "FI"),
            new Country("France", "FR"),
            new Country("Germany", "DE"),
            new Country("Greece", "GR"),
            new Country("Haiti", "HT"),
            new Country("India", "IN"),
            new Country("Ireland", "IE"),
            new Country("Israel", "IL"),
            new Country("Italy", "IT"),
            new Country("Japan", "JP"),
            new Country("Lebanon", "LB"),
            new Country("Luxembourg", "LU"),
            new Country("Mexico", "MX"),
            new Country("Morocco", "MA"),
            new Country("Netherlands", "NL"),
            new Country("New Zealand", "NZ"),
            new Country("Norway", "NO"),
            new Country("Poland", "PL"),
            new Country("Portugal", "PT"),
            new Country("Senegal", "SN"),
            new Country("South Africa", "ZA"),
            new Country("Spain", "ES"),
            new Country("Sweden", "SE"),
            new Country("Switzerland", "CH"),
            new Country("Tunisia", "TN"),
            new Country("United Kingdom", "GB"),
            new Country("United States", "US")
        };
    }
}
