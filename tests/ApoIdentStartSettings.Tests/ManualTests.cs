/*
 * Checks that the embedded viewer executable and German manual are present by reading the first
 * four bytes of each resource and comparing file signatures.
 */
using System.IO;
using System.Text;
using Xunit;

namespace ApoIdentStartSettings.Tests
{
	public class ManualTests
	{
		static string Head(string resource)
		{
			// The names OnManualMenuItemClicked reads
			using (Stream stream = typeof(I18N.Catalog).Assembly.GetManifestResourceStream(resource))
			{
				// A resource name that is not found yields a null stream.
				Assert.NotNull(stream);
				byte[] head = new byte[4];
				stream.Read(head, 0, 4);
				return Encoding.ASCII.GetString(head);
			}
		}

		[Fact]
		public void ProgramHoldsViewerAndGermanManual()
		{
			Assert.StartsWith("MZ", Head("ApoIdentStartSettings.pdf.SumatraPDF.exe"));
			Assert.Equal("%PDF", Head("ApoIdentStartSettings.i18n.manual_de.pdf"));
		}
	}
}
