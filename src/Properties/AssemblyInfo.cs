using System.Windows;

// The default styles of PdfPagesControl and PdfPageLinkControl are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
