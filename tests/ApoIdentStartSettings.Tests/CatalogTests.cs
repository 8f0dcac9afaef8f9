using System;
using System.IO;
using Xunit;

namespace ApoIdentStartSettings.Tests
{
	public class CatalogTests
	{
		static bool Init(string lang)
		{
			Environment.SetEnvironmentVariable("LANG", lang);
			// As MainWindow calls it
			return I18N.Catalog.Init(Path.GetDirectoryName(typeof(I18N.Catalog).Assembly.Location));
		}

		// The catalog table is static and never emptied, so the fallback runs before German.
		[Fact]
		public void UnsupportedLanguageFallsBackToEnglishThenGermanTranslates()
		{
			Assert.True(Init("fr_FR.UTF-8"));
			Assert.Equal("en", I18N.Catalog.Locale);
			Assert.Equal("Profile name:", I18N.Catalog.GetString("Profile name:"));

			Assert.True(Init("de_DE.UTF-8"));
			Assert.Equal("de", I18N.Catalog.Locale);
			Assert.Equal("Profilname:", I18N.Catalog.GetString("Profile name:"));
			Assert.Equal("_Hilfe", I18N.Catalog.GetString("_Help"));
			// wrapped onto continuation lines in de.po
			Assert.Equal("Sie benötigen Administratorrechte, um diese Anwendung auszuführen. Bitte starten Sie das Programm mit den nötigen Rechten.",
				I18N.Catalog.GetString("You need administration rights to execute this application. Please start the program with the needed rights."));
		}
	}
}
