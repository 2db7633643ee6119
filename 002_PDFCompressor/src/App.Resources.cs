using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace PDFCompressor
{
    // The half of App that the XAML compiler writes from App.xaml on Windows, kept in C# so that
    // both programs build without it: the WinUI control resources and their XAML type metadata.
    public partial class App : IXamlMetadataProvider
    {
        private XamlControlsXamlMetaDataProvider? _controlsMetadata;

        private XamlControlsXamlMetaDataProvider ControlsMetadata => _controlsMetadata ??= new XamlControlsXamlMetaDataProvider();

        private void InitializeComponent()
        {
            Resources.MergedDictionaries.Add(new XamlControlsResources());
        }

        public IXamlType GetXamlType(System.Type type) => ControlsMetadata.GetXamlType(type);

        public IXamlType GetXamlType(string fullName) => ControlsMetadata.GetXamlType(fullName);

        public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsMetadata.GetXmlnsDefinitions();
    }
}
