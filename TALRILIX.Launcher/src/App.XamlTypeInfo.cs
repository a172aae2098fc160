using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace TALRILIX.Launcher;

// What a XAML build would generate for App: the control resources and the type information that
// WinUI asks the application for.
public partial class App : IXamlMetadataProvider
{
    readonly XamlControlsXamlMetaDataProvider provider = new();

    void InitializeComponent() => Resources.MergedDictionaries.Add(new XamlControlsResources());

    public IXamlType GetXamlType(Type type) => provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => provider.GetXmlnsDefinitions();
}
