#pragma warning disable

namespace Photoport.FocusFlow_XamlTypeInfo;

/// <summary>
/// XamlTypeInfoProvider
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2409")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
[global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.PhotoportVtableClasses.Photoport_FocusFlow_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
[global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    private global::Photoport.FocusFlow_XamlTypeInfo.XamlTypeInfoProvider _provider;

    private global::Photoport.FocusFlow_XamlTypeInfo.XamlTypeInfoProvider Provider
    {
        get
        {
            if (_provider is null)
            {
                _provider = new global::Photoport.FocusFlow_XamlTypeInfo.XamlTypeInfoProvider();
            }
            return _provider;
        }
    }

    /// <summary>
    /// GetXamlType(Type)
    /// </summary>
    [global::Windows.Foundation.Metadata.DefaultOverloadAttribute]
    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
    {
        return this.Provider.GetXamlTypeByType(type);
    }

    /// <summary>
    /// GetXamlType(String)
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
    {
        return this.Provider.GetXamlTypeByName(fullName);
    }

    /// <summary>
    /// GetXmlnsDefinitions()
    /// </summary>
    public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
    {
        return [];

    }
}
