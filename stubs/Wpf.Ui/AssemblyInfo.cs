// Maps the WPF-UI XAML namespace onto the stand-in controls in this folder, the way the real
// library does, so the program's XAML resolves its ui: elements here.

using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
