/*
 * Declares the data-contract shapes the embedded JSON catalog is deserialized into: a wrapper with
 * a schema number and a package list, and a package record whose public fields hold identity
 * gates, download and signer details, and Windows build limits, all checked by
 * VendorCatalog.Validate.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;

namespace FenvaVio
{
    [DataContract]
    public class VendorPackage
    {
        [DataMember]
        public string Id;
        [DataMember]
        public string Title;
        [DataMember]
        public string Publisher;
        /// <summary>
        /// Compared with "x64" or "x86" by exact, case-sensitive equality in both validation and
        /// matching.
        /// </summary>
        [DataMember]
        public string Architecture;
        [DataMember]
        public string Url;
        [DataMember]
        public string Sha256;
        [DataMember]
        public string BoardProduct;
        [DataMember]
        public string BoardManufacturer;
        [DataMember]
        public string BoardRevision;
        [DataMember]
        public string SystemManufacturer;
        [DataMember]
        public string SystemModel;
        [DataMember]
        public string TermsUrl;
        [DataMember]
        public string TermsLabel;
        [DataMember]
        public string InstallKind;
        [DataMember]
        public string InstallerPath;
        [DataMember]
        public string ExpectedSigner;
        [DataMember]
        public string ExpectedCatalogSigner;
        [DataMember]
        public string InstallNote;
        [DataMember]
        public string PreferredInfPath;
        [DataMember]
        public string InnerArchivePath;
        [DataMember]
        public string LicenseEntryName;
        /// <summary>
        /// Matched against device IDs ignoring case; each must be an exact ID, or a model-gated ID
        /// for the kinds that allow one.
        /// </summary>
        [DataMember]
        public string[] HardwareIds;
        [DataMember]
        public string[] CompanionInfNames;
        [DataMember]
        public string[] MachineTypes;
        [DataMember]
        public string[] SystemModels;
        /// <summary>
        /// When true, the package matches only devices whose ProblemCode is 28.
        /// </summary>
        [DataMember]
        public bool MissingOnly;
        [DataMember]
        public bool AllowWin10InfOnWin11;
        /// <summary>
        /// Optional list of allowed builds; when set it must be non-empty, distinct and within
        /// MinWindowsBuild..MaxWindowsBuild.
        /// </summary>
        [DataMember]
        public int[] SupportedWindowsBuilds;
        [DataMember]
        public int MinWindowsBuild;
        [DataMember]
        public int MaxWindowsBuild;
    }

    [DataContract]
    public class VendorCatalogData
    {
        /// <summary>
        /// Load accepts only the value 1.
        /// </summary>
        [DataMember]
        public int Schema;
        /// <summary>
        /// Load rejects a null list or one longer than 5000 entries.
        /// </summary>
        [DataMember]
        public List<VendorPackage> Packages;
    }
}
