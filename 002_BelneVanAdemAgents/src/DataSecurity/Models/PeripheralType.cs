/*
 * Three peripheral kinds, numbered 0 to 2; UsbDevice is the default.
 */
namespace BelneVan.Adem.Agents.DataSecurity.Models;

public enum PeripheralType
{
    UsbDevice,
    Printer,
    NetworkShare
}
