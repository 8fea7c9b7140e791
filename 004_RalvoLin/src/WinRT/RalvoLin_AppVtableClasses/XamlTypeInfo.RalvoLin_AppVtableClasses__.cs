/*
 * Describes, for each type exposed to WinRT, which COM interfaces it offers as pairs of interface
 * ID and vtable pointer. App's WinRTExposedType attribute names RalvoLin_AppWinRTTypeDetails, so
 * native callers can reach App through its two listed interfaces. The other classes follow the
 * same pattern with one entry each. Every GetExposedInterfaces call builds and returns a new
 * array.
 */
namespace WinRT.RalvoLin_AppVtableClasses
{
  /// <summary>
  /// Lists two entries, matching App's Application overrides and its IXamlMetadataProvider
  /// implementation.
  /// </summary>
  internal sealed class RalvoLin_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
  {
    public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
    {
      return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
      {
          new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
          {
            // This entry lets the native framework call App's overrides, such as OnLaunched.
            IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
          },
          new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
          {
            // This entry lets the XAML runtime call GetXamlType and GetXmlnsDefinitions directly
            // on App.
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
          },
      };
    }
  }
    /// <summary>
    /// A member descriptor in the provider's namespace is exposed only through IXamlMember.
    /// </summary>
    internal sealed class RalvoLin_RalvoLin_App_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// The provider instance that App creates and forwards to is exposed only as
    /// IXamlMetadataProvider.
    /// </summary>
    internal sealed class RalvoLin_RalvoLin_App_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// MainWindow exposes IComponentConnector, the interface through which loaded markup connects
    /// named elements and event handlers to the window.
    /// </summary>
    internal sealed class RalvoLin_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    /// <summary>
    /// The system base type descriptor is exposed only through IXamlType.
    /// </summary>
    internal sealed class RalvoLin_RalvoLin_App_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
