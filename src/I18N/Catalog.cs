/*
 * Loads a gettext-style .po translation embedded in the assembly into a static dictionary and
 * answers lookups, returning the lookup text itself when no translation exists. Init picks the
 * language from LANG or, if that is empty, from the current culture. ReadMesssages then parses the
 * chosen resource line by line with a small state machine and unescapes each pair. Init has to run
 * before GetString returns translations, and Locale and the dictionary are static state shared by
 * all callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;

namespace I18N
{
	public static class Catalog
    {

		/// <summary>
		/// Any exception makes Init return false, leaving Locale unchanged and Messages holding
		/// whatever was parsed so far.
		/// </summary>
		public static bool Init(string locale_dir)
		{
			// Set GUI language
			try
			{
				string loc = System.Environment.GetEnvironmentVariable("LANG");
				if (!String.IsNullOrEmpty(loc))
				{
					// Only the language part is kept, e.g. "de_DE.UTF-8" becomes "de", and "fr_FR"
					// becomes "fr" and then "en".
					loc = loc.Split('_', ' ', '-')[0].ToLower();
					switch (loc)
					{
						case "de":
						case "en": break; // supported locale
						default: loc = "en"; break; // all other locales: switch to english
					}
				}
				else
				{ // for windows
					// The culture name is not narrowed to de or en here: "fr-FR" gives "fr", the
					// English resource loads because no fr .po exists, and Locale becomes "fr".
					loc = System.Globalization.CultureInfo.CurrentCulture.ToString().Split('-', '_')[0].ToLower(); // for windows language = CurrentCulture
				}
				List<string> resources = new List<string>(Assembly.GetExecutingAssembly().GetManifestResourceNames());
				string resource_name = string.Format("ApoIdentStartSettings.i18n.{0}.po", loc);
				if (!resources.Contains(resource_name))
					resource_name = string.Format("ApoIdentStartSettings.i18n.{0}.po", "en"); // for all unsupported languages fallback is english
				ReadMesssages(resource_name);
				// Locale is set only after parsing has succeeded.
				Locale = loc;
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stays "en" until Init succeeds.
		/// </summary>
		public static string Locale { get; private set; } = "en"; // de = german else english
		
		static Dictionary<string, string> Messages { get; set; } = new Dictionary<string, string>();

		public static string GetString(string msgid)
		{
			// Unknown msgids, including fuzzy or untranslated entries, come back unchanged as the
			// English source text.
			if (!Messages.ContainsKey(msgid))
				return msgid;
			return Messages[msgid];
		}

		static void ReadMesssages(string resource_name)
		{
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource_name))
			{
				using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
				{
					// inmsgid and inmsgstr select which string a quoted continuation line extends;
					// ignore is set by a fuzzy marker and cleared at the next blank line.
					bool inmsgid = false;
					bool inmsgstr = false;
					bool ignore = false;
					string msgid = string.Empty;
					string msgstr = string.Empty;
					string line = null;
					int line_count = 0;
					// At the end of the file an open entry is closed as if a blank line followed it.
					while ((line = reader.ReadLine() ?? (inmsgstr ? string.Empty : null)) != null) 
					{
						// Exactly two lines are skipped without parsing, whatever they contain.
						if (line_count < 2) { line_count++; continue; } // ignore header
						line = line.Trim(' ');
						// A blank line closes an entry, which is stored only if a msgstr was seen
						// and both msgid and msgstr are non-empty, so untranslated entries fall
						// back to the msgid.
						if (String.IsNullOrEmpty(line))
						{ 
							// new translation entry
							if (ignore) { ignore = false; continue; } // reset ignore fuzzy
							else if (inmsgstr)
							{
								inmsgstr = false;
								if (String.IsNullOrEmpty(msgid)) // that's the header, but we don't need it
								{
									if (!Messages.ContainsKey(string.Empty)) Messages.Add(string.Empty, string.Empty);
									continue;
								}
								if (!String.IsNullOrEmpty(msgstr)) { 
									// Dictionary.Add throws on a duplicate msgid, and the
									// exception reaches Init's catch.
									Messages.Add(CorrectEscapeSequenzes(msgid), CorrectEscapeSequenzes(msgstr)); 
								}
								continue;
							}
						}
						if (line.StartsWith("#, fuzzy"))
						{
							// ignore this translation
							ignore = true;
						}
						else if (line.StartsWith("#")) { continue; } // comment
						else if (line.StartsWith("msgid") && !ignore)
						{
							inmsgid = true;
							string tmp = line.Split(new string[] { "msgid" }, StringSplitOptions.None)[1].Trim(' ');
							// The text after the keyword is trimmed and its outer quotes removed,
							// e.g. msgid "OK" yields OK; escapes stay raw until the entry is
							// stored.
							msgid = tmp.Substring(1, tmp.Length - 2);
						}
						else if (line.StartsWith("msgstr") && !ignore)
						{
							inmsgid = false;
							inmsgstr = true;
							string tmp = line.Split(new string[] { "msgstr" }, StringSplitOptions.None)[1].Trim(' ');
							msgstr = tmp.Substring(1, tmp.Length - 2);
						}
						else if (inmsgid)
						{
							// Continuation lines are quoted fragments appended without their
							// quotes, e.g. msgid "" followed by "Hello" gives Hello.
							string tmp = line.Substring(1, line.Length - 2);
							msgid += tmp;
						}
						else if (inmsgstr)
						{
							string tmp = line.Substring(1, line.Length - 2);
							msgstr += tmp;
						}
					}
				}
			}
		}

		/// <summary>
		/// Each backslash consumes the next character and maps it through GetEscapeSequence, so the
		/// four characters a, \, n, b become a, newline, b.
		/// </summary>
		static string CorrectEscapeSequenzes(string value)
		{
			string result = string.Empty;
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] == '\\')
				{
					result += GetEscapeSequence(value[i + 1]);
					i++;
				}
				else
				{
					result += value[i].ToString();
				}
			}
			return result;
		}

		static string GetEscapeSequence(char c)
		{
			switch (c)
			{
				case 'a': return "\a";
				case 'b': return "\b";
				case 'f': return "\f";
				case 'n': return "\n";
				case 'r': return "\r";
				case 't': return "\t";
				case 'v': return "\v";
				case '\'': return "\'";
				case '"': return "\"";
				case '\\': return "\\";
				default:
					// An unsupported escape throws, which stops ReadMesssages and makes Init
					// return false.
					throw new ArgumentException(string.Format("Unknown escape sequence \\{0}", c));
			}
		}
	}
}
