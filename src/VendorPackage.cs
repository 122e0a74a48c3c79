using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;

namespace FenvaVio
{
    /// <summary>
    /// One catalog entry. With no Name set on DataMemberAttribute, each JSON key is the field name
    /// exactly, so renaming a field breaks reading existing catalogs.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class VendorPackage
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Id;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Title;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Publisher;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Architecture;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Url;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Sha256;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string BoardProduct;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string BoardManufacturer;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string BoardRevision;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string SystemManufacturer;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string SystemModel;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string TermsUrl;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string TermsLabel;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string InstallKind;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string InstallerPath;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string ExpectedSigner;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string ExpectedCatalogSigner;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string InstallNote;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string PreferredInfPath;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string InnerArchivePath;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string LicenseEntryName;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] HardwareIds;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] CompanionInfNames;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] MachineTypes;
        [System.Runtime.Serialization.DataMemberAttribute]
        public string[] SystemModels;
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool MissingOnly;
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool AllowWin10InfOnWin11;
        [System.Runtime.Serialization.DataMemberAttribute]
        public int[] SupportedWindowsBuilds;
        [System.Runtime.Serialization.DataMemberAttribute]
        public int MinWindowsBuild;
        [System.Runtime.Serialization.DataMemberAttribute]
        public int MaxWindowsBuild;
    }

    /// <summary>
    /// Root object of the catalog JSON. Only members marked DataMemberAttribute are read or
    /// written.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class VendorCatalogData
    {
        /// <summary>
        /// Stays 0 when the JSON has no Schema key.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public int Schema;
        /// <summary>
        /// Null, not an empty list, when the JSON has no Packages key.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public List<VendorPackage> Packages;
    }
}
