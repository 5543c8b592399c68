namespace CalneLio;

/// <summary>
/// What App.xaml would have generated: the WinUI control styles, and type info for XAML
/// lookups from the controls' own metadata.
/// </summary>
public partial class App : Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? _metadata;

    // Created on first use, once the Application object exists.
    Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider Metadata => _metadata ??= new();

    void InitializeComponent() =>
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());

    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(Type type) => Metadata.GetXamlType(type);

    public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => Metadata.GetXamlType(fullName);

    public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => Metadata.GetXmlnsDefinitions();
}
