// Data objects that the backend contract names as known types; the helper reads none of them.
namespace Obdalia.Int.Pub.Common.DataObjects
{
    /// <summary>
    /// With no table properties, the dsoDataObject constructor's reflection loop adds nothing, so
    /// an instance is a DataSet with zero tables and DataSetName "dsoCompressedTxnData".
    /// </summary>
    public class dsoCompressedTxnData : dsoDataObject { }
    /// <summary>
    /// Shares the outer namespace, so ControlDataJsonConverter writes its "$type" as
    /// "Obdalia.Int.Pub.Common.DataObjects.dsoSentDranonoTransactions, " followed by the assembly
    /// name.
    /// </summary>
    public class dsoSentDranonoTransactions : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoAddressSync
{
    /// <summary>
    /// Here the class sits in a namespace of its own name, so its full name repeats it,
    /// "Obdalia.Int.Pub.Common.DataObjects.dsoAddressSync.dsoAddressSync", and ReadJson's
    /// Type.GetType needs that whole name to resolve it.
    /// </summary>
    public class dsoAddressSync : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoAsyncEvents
{
    /// <summary>
    /// Written by ControlDataJsonConverter, an instance becomes an object holding only "$type",
    /// since its Tables collection is empty.
    /// </summary>
    public class dsoAsyncEvents : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoDatabaseAdmin
{
    public class dsoDatabaseAdmin : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkEdiPartners
{
    public class dsoFrameworkEdiPartners : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkItems
{
    public class dsoFrameworkItems : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkKeys
{
    public class dsoFrameworkKeys : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkPartners
{
    public class dsoFrameworkPartners : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoFrameworkPlugIns
{
    /// <summary>
    /// Any name looked up in Tables finds no table here, so the DataSet's name indexer returns
    /// null.
    /// </summary>
    public class dsoFrameworkPlugIns : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoItemCatalog
{
    public class dsoItemCatalog : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoItemSync
{
    /// <summary>
    /// CanConvert accepts this class since it derives from DataSet, so a serializer with
    /// ControlDataJsonConverter registered handles it like the typed objects.
    /// </summary>
    public class dsoItemSync : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoLabelData
{
    public class dsoLabelData : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoLabelTemplates
{
    public class dsoLabelTemplates : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoLogout
{
    public class dsoLogout : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoPackAndShip
{
    public class dsoPackAndShip : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoPartnerGLAcct
{
    public class dsoPartnerGLAcct : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoPlugInData
{
    public class dsoPlugInData : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoPlugInList
{
    public class dsoPlugInList : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoReportData
{
    public class dsoReportData : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoReportSearch
{
    public class dsoReportSearch : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoReportingData
{
    public class dsoReportingData : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupBsp
{
    /// <summary>
    /// A table property added to one of these classes must be public, instance, declared on that
    /// class and of a DataTable type, or the base constructor skips it.
    /// </summary>
    public class dsoSetupBsp : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupBspCompany
{
    public class dsoSetupBspCompany : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupBspCompanyEdi
{
    public class dsoSetupBspCompanyEdi : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupEDIPartner
{
    public class dsoSetupEDIPartner : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupPartner
{
    public class dsoSetupPartner : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupPartnerAddresses
{
    public class dsoSetupPartnerAddresses : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupPartnerFramework
{
    public class dsoSetupPartnerFramework : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupPartnerLabels
{
    public class dsoSetupPartnerLabels : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupPartnerLookups
{
    public class dsoSetupPartnerLookups : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSetupTxn
{
    /// <summary>
    /// A class derived from one of these would not have its parent's tables added, since the base
    /// constructor reflects over the runtime type with DeclaredOnly.
    /// </summary>
    public class dsoSetupTxn : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSysActIntegrationActivitySearch
{
    public class dsoSysActIntegrationActivitySearch : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSystemActivity
{
    public class dsoSystemActivity : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSystemConfiguration
{
    public class dsoSystemConfiguration : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoSystemIntActGetDetails
{
    public class dsoSystemIntActGetDetails : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTemplateData
{
    public class dsoTemplateData : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTransactionData
{
    /// <summary>
    /// Tables added later through Tables.Add are still written by the converter, which walks Tables
    /// rather than properties; the DataSet rejects a second table with the same name.
    /// </summary>
    public class dsoTransactionData : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTransactionListToExport
{
    public class dsoTransactionListToExport : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTransactionSearch
{
    public class dsoTransactionSearch : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTxnArchive
{
    public class dsoTxnArchive : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTxnDataCompressed
{
    public class dsoTxnDataCompressed : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoTxnDataUncompressed
{
    public class dsoTxnDataUncompressed : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoUcc128Data
{
    public class dsoUcc128Data : dsoDataObject { }
}
namespace Obdalia.Int.Pub.Common.DataObjects.dsoUserMgmt
{
    /// <summary>
    /// DataSetName comes from the runtime type's short name, so it is "dsoUserMgmt" here, not the
    /// namespace-qualified name that "$type" carries.
    /// </summary>
    public class dsoUserMgmt : dsoDataObject { }
}
