// Replacement for the data contracts of the Melreza WebStore services (the maker's, served by no registry):
// only the members that the extension uses. The client and the services stand-in exchange them as
// DataContractSerializer XML.
using System;
using System.Runtime.Serialization;

namespace Melreza.WebStore.Services.Contract.Data.Administration
{
    [DataContract(Namespace = Seller.ContractNamespace)]
    public class Seller
    {
        internal const string ContractNamespace = "http://schemas.melreza.org/WebStore/Administration";

        [DataMember]
        public Guid SellerId { get; set; }

        [DataMember]
        public string Code { get; set; }
    }

    [DataContract(Namespace = Seller.ContractNamespace)]
    [KnownType(typeof(FullTrustApplicationTierInformation))]
    public class ApplicationTierInformation
    {
        [DataMember]
        public bool IsFullTrust { get; set; }
    }

    [DataContract(Namespace = Seller.ContractNamespace)]
    public class FullTrustApplicationTierInformation : ApplicationTierInformation
    {
        [DataMember]
        public ProcessInformation ExecutingProcessInformation { get; set; }
    }

    [DataContract(Namespace = Seller.ContractNamespace)]
    public class ProcessInformation
    {
        [DataMember]
        public int ProcessId { get; set; }
    }
}
