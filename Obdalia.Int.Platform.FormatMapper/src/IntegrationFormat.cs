/*
 * Integer codes; an unassigned value is 0, Raw, not Undefined (-1).
 */
namespace Obdalia.Int.Platform.FormatMapper
{
public enum IntegrationFormat
{
    Undefined = -1,
    Raw = 0,
    Xml = 1,
    Native = 2
}
}
