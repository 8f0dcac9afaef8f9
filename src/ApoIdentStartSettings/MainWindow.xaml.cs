/*
 * Lets an administrator choose which Windows account a separately installed application starts
 * under, and stores that choice as a string value under a software key in HKEY_LOCAL_MACHINE. The
 * constructor localizes the UI through Catalog, then ends the process with distinct exit codes if
 * rights or a sufficient installed version are missing. It fills the account list on a worker
 * thread while the window stays disabled, and that thread hands the result back to the UI thread,
 * where the stored profile is preselected. OK writes the choice and exits, and the menus show a
 * license dialog or extract and open an embedded manual.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows;

namespace ApoIdentStartSettings
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{

		/// <summary>
		/// Selecting the first combobox entry, labelled "Current user", stores this value, and
		/// ExecutionProfile also returns it when no key exists at all.
		/// </summary>
		private const string DEACTIVATED_MODE = "Deactivated";

		public MainWindow()
        {
			try
			{
				// Set GUI language
				string dll = System.Reflection.Assembly.GetExecutingAssembly().Location;
				// Translations are loaded here, before any GetString call below; if loading fails,
				// Init returns false and GetString returns each English msgid unchanged.
				I18N.Catalog.Init(Path.GetDirectoryName(dll));
				InitializeComponent();
				if (I18N.Catalog.Locale != "de") HelpMenu.Visibility = System.Windows.Visibility.Hidden; // Hilfe/Manual ist nur deutsch verfügbar, daher Menu nicht anzeigen
				MainWin.Title = I18N.Catalog.GetString("Apo-Ident Start Settings");
				OkButtonLabel.Content = I18N.Catalog.GetString("OK");
				ProfileLabel.Content = I18N.Catalog.GetString("Profile name:");
				TitleLabel.Content = I18N.Catalog.GetString("Please select the Windows User Profile to start Apo-Ident.");
				InfoMenu.Header = I18N.Catalog.GetString("_Info");
				LicenseMenuItem.Header = I18N.Catalog.GetString("License");
				HelpMenu.Header = I18N.Catalog.GetString("_Help");
				ManualMenuItem.Header = I18N.Catalog.GetString("Manual");
				// A one-item placeholder is shown while accounts load, and the window stays
				// disabled until SetExecutionProfileToCombobox re-enables it on the UI thread.
				accounts_combobox.ItemsSource = new List<string> { I18N.Catalog.GetString("Loading ...") };
				accounts_combobox.SelectedIndex = 0;
				MainWin.IsEnabled = false;
				// Both checks call Environment.Exit on failure, so the loader thread below starts
				// only when rights and installation are confirmed.
				CheckAdminRights();
				CheckInstallation();
				System.Threading.Thread populate_combo_box_thread = new System.Threading.Thread(SetExecutionProfileToCombobox);
				populate_combo_box_thread.Start();
			}
			catch (Exception ex)
			{
				// Exit code 3 marks an unexpected startup failure; the rights check, the
				// installation check and account loading use codes 1, 2 and 4.
				MessageBox.Show(string.Format(I18N.Catalog.GetString("An unknown error occurred: {0}"), ex.Message));
				Application.Current.MainWindow.Close();
				Environment.Exit(3);
			}
		}

		/// <summary>
		/// Check if this application is executed with admin rights. If not abort program start.
		/// </summary>
		void CheckAdminRights()
		{
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			// This tests membership in the built-in Administrators role of the current token; with
			// UAC, a non-elevated token of an administrator account does not pass.
			if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
			{
				MessageBox.Show(I18N.Catalog.GetString("You need administration rights to execute this application. Please start the program with the needed rights."));
				Application.Current.MainWindow.Close();
				Environment.Exit(1);
			}
		}

		/// <summary>
		/// Check if apo ident is installed, abort if not.
		/// </summary>
		void CheckInstallation()
		{
			// The stored string is expected to hold the version number as its second
			// space-separated word, e.g. "Name 2.1.3" gives Version 2.1.3, which passes the 2.0
			// minimum; a string with no space or a non-numeric second word throws, and the
			// constructor's catch exits with code 3.
			string qs_version = CurrentQSVersion;
			Version version = null;
			if (qs_version != null)
				version = new Version(qs_version.Split(' ')[1]);
			// The null test comes first, so a missing value is reported without comparing a null
			// version.
			if (qs_version == null || version < new Version("2.0"))
			{
				MessageBox.Show(I18N.Catalog.GetString("Please check, that 'QuickStep Apo-Ident 2.0' or higher is installed"));
				Application.Current.MainWindow.Close();
				Environment.Exit(2);
			}
		}

		/// <summary>
		/// Read all windows users and the current execution profile from registry and put in in combobox
		/// </summary>
		void SetExecutionProfileToCombobox()
        {
			// Failures are captured instead of thrown, because the UI can only be changed through
			// the Dispatcher below.
			List<string> all_users = null;
            Exception exception = null;
            try { all_users = AllUsers; }
            catch (Exception ex)
            {
                exception = ex;
            }
            // Invoke blocks this worker thread until the delegate has run on the UI thread, where
            // the combobox and window may be changed.
            Dispatcher.Invoke(() =>
			{
				// AllUsers returns a list whenever it does not throw, so all_users is null only
				// after an exception, and exception is set in this branch.
				if (all_users == null)
				{
					Application.Current.MainWindow.Close();
					MessageBox.Show(string.Format(I18N.Catalog.GetString("Could not find any user: {0}"), exception.Message));
					Environment.Exit(4);
				}
				else
				{
					// The value may be null if the registry value is absent; Contains is then
					// false and the first entry stays selected.
					string execution_profile = ExecutionProfile;
					accounts_combobox.ItemsSource = all_users;
					accounts_combobox.SelectedIndex = 0;
					// Only "Domain\Name" entries can match, so a stored DEACTIVATED_MODE leaves
					// index 0 selected.
					if (all_users.Contains(execution_profile))
						accounts_combobox.SelectedValue = execution_profile;
					MainWin.IsEnabled = true;
				}
			});
		}

		/// <summary>
		/// Open registry key where settings of Apo-Ident are hold. First try is for 32 Bit app. If this fails then 64 Bit variant will be tried.
		/// </summary>
		Microsoft.Win32.RegistryKey OpenObrinexKey(bool write)
        {
			// The plain path is tried first, then the explicit WOW6432Node path, which on a 64-bit
			// system reaches the 32-bit registry area from a process using the 64-bit view. The
			// caller owns the returned key and disposes it.
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ObriNex", write);
			if (key == null)
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\WOW6432Node\\ObriNex", write);
				if (key == null)
				{
					// nothing found
					return null;
				}
			}
			return key;
		}

		/// <summary>
		/// Query current execution profile from registry
		/// </summary>
		string ExecutionProfile
		{
			get
			{
				Microsoft.Win32.RegistryKey key = OpenObrinexKey(false);
				// A missing key reads as deactivated, while a present key without the value yields
				// null.
				if (key == null) return DEACTIVATED_MODE;
				using (key) return (string)key.GetValue("QuickStepExecutionProfile");
			}
		}

		/// <summary>
		/// Get all windows users
		/// </summary>
		List<string> AllUsers
		{
			get
			{
				List<string> result = new List<string>();
				// Disabled accounts are dropped, and each remaining account becomes "Domain\Name",
				// e.g. "HOST\Admin".
				ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_UserAccount");
				var users = search.Get();
				var enabled_users = users.Cast<ManagementObject>().Where(u => !(bool)u["Disabled"]);
				foreach (var user in enabled_users)
				{
					string full_qualified_user = string.Format("{0}\\{1}", user["Domain"], user["Name"]);
					result.Add(full_qualified_user);
				}
				// Add static entries to combobox
				result.Sort();
				// Sorting happens before this localized entry is inserted, so it always sits at
				// index 0, which the loader and OnOkButtonClicked rely on.
				result.Insert(0, I18N.Catalog.GetString("Current user"));
				return result;
			}
		}

		/// <summary>
		/// Query current installed version from registry
		/// </summary>
		string CurrentQSVersion
		{
			get
			{
				Microsoft.Win32.RegistryKey key = OpenObrinexKey(false);
				if (key == null) return null;
				// Both keys are disposed when the block ends; a missing subkey or value yields
				// null, which CheckInstallation treats as not installed.
				using (key)
				using (Microsoft.Win32.RegistryKey version_key = key.OpenSubKey("CurrentQSVersion"))
				{
					if (version_key == null) return null;
					return (string)version_key.GetValue("VersionKey");
				}
			}
		}

		/// <summary>
		/// Save selected execution to registry
		/// </summary>
		void OnOkButtonClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				// Index 0 is the inserted "Current user" entry and is stored as DEACTIVATED_MODE,
				// while any other index stores its "Domain\Name" string.
				string execution_profile = (accounts_combobox.SelectedIndex == 0) ? DEACTIVATED_MODE : (string)accounts_combobox.SelectedValue;
				// Writable access needs the administrator rights checked at startup; if no key is
				// found, SetValue is called on null and the catch shows the error.
				using (Microsoft.Win32.RegistryKey key = OpenObrinexKey(true))
					key.SetValue("QuickStepExecutionProfile", execution_profile);
				Application.Current.MainWindow.Close();
			}
			catch (Exception ex)
			{
				Application.Current.MainWindow.Close();
				MessageBox.Show(string.Format(I18N.Catalog.GetString("Error while writing registry: {0}"), ex.Message));
			}
			// Reached after both success and failure, so the process ends with exit code 0 once OK
			// is pressed.
			Environment.Exit(0);
		}

		void OnLicenseMenuItemClicked(object sender, RoutedEventArgs e)
		{
			// ShowDialog blocks until the license dialog is closed.
			LicenseDialog license_dlg = new LicenseDialog();
			license_dlg.ShowDialog();
		}

		void OnManualMenuItemClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				// Bin SumatraPDF.exe (pdf viewer) tempor. raus
				string resource = "ApoIdentStartSettings.pdf.SumatraPDF.exe";
				// Each click extracts into a new randomly named temp folder, so FileMode.CreateNew
				// does not collide with files from an earlier click.
				string temp_dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
				Directory.CreateDirectory(temp_dir);
				string temp_path_viewer = System.IO.Path.Combine(temp_dir, "pdf_tmp.exe");
				using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
				{
					using (var outputStream = new FileStream(temp_path_viewer, FileMode.CreateNew))
					{
						// The loop writes only as many bytes as each Read returned and stops when
						// Read returns 0 at the end of the resource.
						int read = 0;
						byte[] buffer = new byte[4096];
						while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
							outputStream.Write(buffer, 0, read);
					}
				}
				// Sprachabhängiges pdf tempor. raus (manual)
				resource = string.Format("ApoIdentStartSettings.i18n.manual_{0}.pdf", I18N.Catalog.Locale);
				// The resource and the file name both follow Locale, e.g. "de" gives manual_de.pdf
				// extracted as aiss_de.pdf.
				string temp_path_pdf = System.IO.Path.Combine(temp_dir, string.Format("aiss_{0}.pdf", I18N.Catalog.Locale));
				using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
				{
					using (var outputStream = new FileStream(temp_path_pdf, FileMode.CreateNew))
					{
						int read = 0;
						byte[] buffer = new byte[4096];
						while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
							outputStream.Write(buffer, 0, read);
					}
				}
				// The PDF path is quoted so that spaces in the temp path reach the viewer as one
				// argument, and UseShellExecute false starts the extracted executable directly.
				var parameters = new System.Diagnostics.ProcessStartInfo
				{
					FileName = temp_path_viewer, // Viewer
					Arguments = "\"" + temp_path_pdf + "\"", // Manual
					CreateNoWindow = true,
					UseShellExecute = false
				};
				var process = new System.Diagnostics.Process();
				process.StartInfo = parameters;
				// The temp folder is removed once the viewer has closed.
				process.EnableRaisingEvents = true;
				// Errors while deleting are ignored, so a folder that cannot be removed simply
				// stays in the temp directory.
				process.Exited += (s, args) => { try { Directory.Delete(temp_dir, true); } catch (Exception) { } };
				process.Start();
			}
			catch (Exception ex)
			{
				// Any failure during extraction or process start ends here.
				MessageBox.Show(string.Format(I18N.Catalog.GetString("Cannot open manual: {0}"), ex.Message));
			}
		}
	}
}
