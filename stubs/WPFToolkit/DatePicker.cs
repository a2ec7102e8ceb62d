// Stand-in for WPFToolkit (not served by any registry): its DatePicker, handed on to the
// DatePicker that WPF itself has had since .NET 4.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/wpf/2008/toolkit", "Microsoft.Windows.Controls")]

namespace Microsoft.Windows.Controls
{
    /// <summary>
    /// The toolkit's date picker.
    /// </summary>
    public class DatePicker : System.Windows.Controls.DatePicker
    {
    }
}
