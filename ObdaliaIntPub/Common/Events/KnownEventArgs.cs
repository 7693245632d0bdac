/*
 * Every class here derives from SdkEventArgs and adds nothing, so each carries only the base
 * request fields. SdkEventArgs.KnownTypes finds them by scanning this assembly for subclasses,
 * which makes each a serializer known type with no list to keep up to date. None overrides
 * WriteParameters, so ToXml on any of them gives just an empty Parameters element under the
 * interface's name.
 */
namespace Obdalia.Int.Pub.Common.Events
{
    // Event data that the backend contract names as known types; the helper sends none of them.
    public class AddressSyncEventArgs : SdkEventArgs { }
    public class DbAdminEventArgs : SdkEventArgs { }
    public class EmailEventArgs : SdkEventArgs { }
    public class ItemCatalogEventArgs : SdkEventArgs { }
    public class ItemSyncEventArgs : SdkEventArgs { }
    public class LabelEventArgs : SdkEventArgs { }
    public class LoginEventArgs : SdkEventArgs { }
    public class PartnerGLAcctEventArgs : SdkEventArgs { }
    public class PartnerSyncEventArgs : SdkEventArgs { }
    public class ReportEventArgs : SdkEventArgs { }
    public class SessionEventArgs : SdkEventArgs { }
    public class SetupBspCompanyEdiEventArgs : SdkEventArgs { }
    public class SetupBspCompanyEventArgs : SdkEventArgs { }
    public class SetupBspEventArgs : SdkEventArgs { }
    public class SetupEDIPartnersEventArgs : SdkEventArgs { }
    public class SetupPartnerAddressesEventArgs : SdkEventArgs { }
    public class SetupPartnerEventArgs : SdkEventArgs { }
    public class SetupPartnerFrameworkConfigEventArgs : SdkEventArgs { }
    public class SetupPartnerLabelsEventArgs : SdkEventArgs { }
    public class SetupPartnerLookupsEventArgs : SdkEventArgs { }
    public class SetupTxnEventArgs : SdkEventArgs { }
    public class StatusEventArgs : SdkEventArgs { }
    public class SysActivityEventArgs : SdkEventArgs { }
    public class SystemConfigEventArgs : SdkEventArgs { }
    /// <summary>
    /// Adding or removing a subclass changes the known-type set at once, because that set is
    /// rebuilt by reflection.
    /// </summary>
    public class UserMgmtEventArgs : SdkEventArgs { }
}
