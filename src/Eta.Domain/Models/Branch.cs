namespace Eta.Domain.Models
{
    /// <summary>
    /// The company (issuer / seller) and its branch settings: identity, address, ETA environment,
    /// invoicing and POS credentials. Secrets are kept encrypted at rest by AppDbContext.
    /// </summary>
    public class Branch
    {
        public int Id { get; set; }
        public string RowCode { get; set; } = "";

        public string Name { get; set; } = "";
        public string TaxNumber { get; set; } = "";
        public string RegistrationNumber { get; set; } = "";
        public string ActivityCode { get; set; } = "4610";
        /// <summary>
        /// BranchId is a string defaulting to "0", the same default as BranchCode in
        /// EtaConfigPayload and PosConfigPayload.
        /// </summary>
        public string BranchId { get; set; } = "0";

        // ---------- Address ----------
        public string Country { get; set; } = "EG";
        /// <summary>
        /// The main address fields are non-null and start empty; only PostalCode through
        /// AdditionalInformation may be null.
        /// </summary>
        public string Governate { get; set; } = "";
        public string RegionCity { get; set; } = "";
        public string Street { get; set; } = "";
        public string BuildingNumber { get; set; } = "";
        public string? PostalCode { get; set; }
        public string? Floor { get; set; }
        public string? Room { get; set; }
        public string? Landmark { get; set; }
        public string? AdditionalInformation { get; set; }

        // ---------- ETA invoicing ----------
        public string EnvironmentType { get; set; } = "Preproduction";
        /// <summary>
        /// EnvironmentType defaults to "Preproduction" while EtaConfigPayload.EtaEnvironment
        /// defaults to "Sandbox"; both are free strings with no shared check. Invoices default to
        /// version "1.0", like Document.
        /// </summary>
        public string DocumentTypeVersion { get; set; } = "1.0";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string ClientSecret2 { get; set; } = "";
        public string TokenPin { get; set; } = "";
        public bool AutoSignInvoiceOnSend { get; set; } = true;

        // ---------- ETA e-receipt (POS) ----------
        public string DocumentTypeVersionPos { get; set; } = "1.2";
        public string SerialDevice { get; set; } = "";
        public string SystemVersion { get; set; } = "";
        public string ClientIdPos { get; set; } = "";
        public string ClientSecretPos { get; set; } = "";
        public string ClientSecretPos2 { get; set; } = "";
        /// <summary>
        /// Null until a receipt UUID is stored; nothing in this class sets it.
        /// </summary>
        public string? LastReceiptUuid { get; set; }
    }
}
