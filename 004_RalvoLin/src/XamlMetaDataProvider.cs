namespace RalvoLin.RalvoLin_App_XamlTypeInfo
{
    /// <summary>
    /// The XAML type information App hands to the runtime. The UI is built in code, so the only
    /// markup is App.xaml, whose types are all WinUI's own: every lookup goes to WinUI's provider.
    /// </summary>
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.RalvoLin_AppVtableClasses.RalvoLin_RalvoLin_App_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    internal sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private readonly global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider _controls = new();

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type) => _controls.GetXamlType(type);

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => _controls.GetXamlType(fullName);

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => _controls.GetXmlnsDefinitions();
    }
}
