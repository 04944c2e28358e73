namespace Eta.Domain.Models
{
    /// <summary>
    /// A customer (document receiver / receipt buyer): B business, P person, F foreigner.
    /// </summary>
    public class Customer
    {
        public int Id { get; set; }
        public string RowCode { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Free string meant to hold B, P or F; nothing here enforces that, and it defaults to
        /// business.
        /// </summary>
        public string CustomerType { get; set; } = "B";
        public string RegistrationNumber { get; set; } = "";
        public string? Phone { get; set; }

        /// <summary>
        /// Same address layout as Branch, without AdditionalInformation.
        /// </summary>
        public string Country { get; set; } = "EG";
        public string Governate { get; set; } = "";
        public string RegionCity { get; set; } = "";
        public string Street { get; set; } = "";
        public string BuildingNumber { get; set; } = "";
        public string? PostalCode { get; set; }
        public string? Floor { get; set; }
        public string? Room { get; set; }
        public string? Landmark { get; set; }
    }
}
