/*
 * Shows the license notice for the bundled viewer; the title, button label and text are translated
 * through I18N.Catalog once, at construction.
 */
using System.Windows;

namespace ApoIdentStartSettings
{
	/// <summary>
	/// Interaction logic for LicenseDialog.xaml
	/// </summary>
	public partial class LicenseDialog : Window
	{
		public LicenseDialog()
		{
			// Must run first, because it creates the named controls that the following lines fill.
			InitializeComponent();
			LicenseWin.Title = I18N.Catalog.GetString("License");
			OkButtonLabel.Content = I18N.Catalog.GetString("OK");
			LicenseTextBox.Text = I18N.Catalog.GetString("This program bundles the PDF viewer SumatraPDF to show its manual.\n\nSumatraPDF is free software under the GNU General Public License version 3 (https://www.gnu.org/licenses/gpl-3.0.html). Its source code is published at https://github.com/sumatrapdfreader/sumatrapdf.");
		}
	}
}
