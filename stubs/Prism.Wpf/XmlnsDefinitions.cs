// Stand-in for Prism.Wpf's XAML namespace: "http://prismlibrary.com/" holds PrismApplication and RegionManager.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.DryIoc")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
