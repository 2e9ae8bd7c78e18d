/*
 * Win32 declarations the agent calls: registry change notification (advapi32) and MSI product
 * enumeration (msi).
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BelneVan.Adem.Agents.Core;

public static class WinApi
{
    /// <summary>
    /// Flags combine. For example, Name | LastSet (0x5) reports subkeys added or deleted and values
    /// changed.
    /// </summary>
    [Flags]
    public enum RegNotifyChange : uint
    {
        Name = 0x1,
        Attributes = 0x2,
        LastSet = 0x4,
        Security = 0x8
    }

    public enum Win32Error
    {
        ERROR_SUCCESS = 0
    }

    /// <summary>
    /// Only ERROR_SUCCESS is named; any other result comes back as an unnamed Win32Error value.
    /// With fAsynchronous true, the call returns at once and hEvent is signalled on a change.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern Win32Error RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool bWatchSubtree,
        RegNotifyChange dwNotifyFilter, SafeWaitHandle hEvent, bool fAsynchronous);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiEnumProductsW(uint iProductIndex, StringBuilder lpProductBuf);

    /// <summary>
    /// pcchValueBuf goes in as the buffer's character count and comes back as the length written or
    /// needed.
    /// </summary>
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern uint MsiGetProductInfoW(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);
}
