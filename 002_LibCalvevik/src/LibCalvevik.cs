/*
 * Holds event-argument types, an append-only log writer, a loader for control-scheme files, and
 * two readers/writers for bracket-sectioned "name=value" config files in the game folder. For each
 * config class, Detect must run after Game.Folder is set: the path properties follow Game.Folder
 * on every read, but ConfigFilePath changes only when Detect runs. SetSetting returns false while
 * ConfigFilePath is null. GetSetting reads ConfigFilePath directly and has no such check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Timers;
using System.Reflection;
using Extensions;

namespace LibCalvevik
{
	public class LoadingEventArgs : EventArgs
	{
		public string Message;

		public LoadingEventArgs(string message)
		{
			this.Message = message;
		}
	}

	public class NewGhostFoundEventArgs : EventArgs
	{
		public string FilePath;

		public NewGhostFoundEventArgs(string filePath)
		{
			this.FilePath = filePath;
		}
	}

	public class FileChangedEventArgs : EventArgs
	{
		public string FilePath;

		public FileChangedEventArgs(string filePath)
		{
			this.FilePath = filePath;
		}
	}

	public static class Log
	{
		/// <summary>
		/// Computed once, when the class is first used, from the current directory at that moment.
		/// Later directory changes do not move the log unless this is set.
		/// </summary>
		public static string FilePath { get; set; } =
			Path.GetFullPath(Environment.CurrentDirectory) + @"\mhpowertool.log";

		/// <summary>
		/// Appends one CRLF-terminated line shaped as "yyyy.MM.dd HH:mm:ss |
		/// DeclaringType.Method(): message", with the type and method taken from the
		/// caller-supplied method.
		/// </summary>
		public static void Message(MethodBase method, string message)
		{
			string timestamp = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
			try
			{
				string className = $"{method.DeclaringType}.{method.Name}()";
				string fullMessage = timestamp + " | " + className + ": " + message;
				File.AppendAllText(FilePath, fullMessage + "\r\n");
			}
			catch(Exception exception)
			{
				MethodBase currentMethod = MethodBase.GetCurrentMethod();
				string className = $"{currentMethod.DeclaringType}.{currentMethod.Name}()";
				string fullMessage = timestamp + " | " + className + ": " + exception.Message;
			}
		}
	}

	public static class ControlSchemes
	{
		public static List<ControlScheme> Index = new List<ControlScheme>();
		public static void Load(string controlsPath)
		{
			// Clearing first means a missing folder leaves an empty list. If a file throws partway
			// through the loop, the schemes added before it stay in the list and the error is
			// logged.
			Index.Clear();

			if(!Directory.Exists(controlsPath)) return;

			try
			{
				var controlSchemeFiles = Directory.EnumerateFiles(controlsPath, "*.clo");
				foreach(var controlSchemePath in controlSchemeFiles)
				{
					var controlScheme = new ControlScheme(controlSchemePath);
					Index.Add(controlScheme);
				}
			}
			catch(Exception ex)
			{
				Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message ?? "");
			}
		}
	}

	public static class SeagullConfig
	{
		private const string SEAGULL_DLL = "sgl.dll";
		private const string SEAGULL_CFG = "seagull.cfg";

		public static string DefaultConfigFilePath { get { return Game.Folder + "\\" + SEAGULL_CFG; } }
		public static string ExeFilePath { get { return Game.Folder + "\\" + SEAGULL_DLL; } }
		public static string ConfigFilePath { get; set; }

		public static void Detect()
		{
			// If the file is absent, ConfigFilePath is null, not the file of an earlier folder.
			ConfigFilePath = null;
			// Because ConfigFilePath is reset before this check, a missing file leaves it null
			// rather than pointing at a file from an earlier folder.
			if(File.Exists(DefaultConfigFilePath))
			{
				ConfigFilePath = DefaultConfigFilePath;
			}
		}

		/// <Example>
		/// SeagullConfig.SetSetting("BitsPerPixel", "DISPLAY", "16");
		/// </Example>
		public static bool SetSetting(string settingName, string section, string newValue)
		{
			if(ConfigFilePath == null)
			{
				return false;
			}

			var lines = File.ReadAllLines(ConfigFilePath).ToList();

			string currentSection = null;

			for(var i = 0; i < lines.Count; i++)
			{
				var line = lines[i];
				// Comments are recognised only when ';' is in the first column. Section headers
				// are matched without trimming, so "[" must be first and "]" must be the last
				// character.
				if(line.StartsWith(";")) continue;
				if(line.Trim().Equals("")) continue;

				if(line.StartsWith("[") && line.EndsWith("]")) // Section
				{
					// Takes the text between the brackets without trimming: "[DISPLAY]" gives
					// "DISPLAY".
					currentSection = line.Substring(1, line.Length - 2);
				}
				else if(line.Trim().Contains("=")) // Setting
				{
					// Split with a count of 2 keeps any later '=' in the value. The rewrite below
					// keeps the untrimmed name part and drops leading indentation: "BitsPerPixel =
					// 16" set to 32 becomes "BitsPerPixel =32".
					string currentSettingName = line.Trim().Split(new[] { '=' }, 2)[0].Trim();

					if(currentSettingName.EqualsNoCase(settingName)
					   && currentSection.EqualsNoCase(section))
					{
						// Save as original line style
						lines[i] = line.Trim().Split(new[] { '=' }, 2)[0] + "=" + newValue;
					}
				}
			}
			// Every matching line has been replaced, not just the first. The whole file is
			// rewritten, and true is returned even when nothing matched.
			File.WriteAllLines(ConfigFilePath, lines);

			return true;
		}

		public static string GetSetting(string settingName, string section)
		{
			// ReadAllLines throws on a null path, so Detect must have found the file first.
			string[] lines = File.ReadAllLines(ConfigFilePath);
			string currentSection = null;

			foreach(var line in lines)
			{
				if(line.StartsWith(";")) continue;
				if(line.Trim().Equals("")) continue;

				if(line.StartsWith("[") && line.EndsWith("]")) // Section
				{
					currentSection = line.Substring(1, line.Length - 2);
				}
				else if(line.Trim().Contains("=")) // Setting
				{
					string currentSettingName = line.Trim().Split(new[] { '=' }, 2)[0].Trim();
					// The value is everything after the first '=', trimmed: "Mode = a=b" yields
					// "a=b".
					string currentSettingValue = line.Trim().Split(new[] { '=' }, 2)[1].Trim();

					if(currentSettingName.EqualsNoCase(settingName)
						&& currentSection.EqualsNoCase(section))
					{
						// The first match in file order wins. Null means no line matched.
						return currentSettingValue;
					}
				}
			}
			return null;
		}
	}

	public static class DgVoodooConfig
	{
		private const string DGVOODOO_EXE = "dgVoodooCpl.exe";
		private const string DGVOODOO_CONF = "dgvoodoo.conf";

		public static string DefaultConfigFilePath { get { return Game.Folder + "\\" + DGVOODOO_CONF; } }
		public static string ExeFilePath { get { return Game.Folder + "\\" + DGVOODOO_EXE; } }
		public static string ConfigFilePath { get; set; }

		public static void Detect()
		{
			ConfigFilePath = null;
			if(File.Exists(DefaultConfigFilePath))
			{
				ConfigFilePath = DefaultConfigFilePath;
			}
		}

		/// <Example>
		/// DgVoodooConfig.SetSetting("BitsPerPixel", "DirectX", "16");
		/// </Example>
		public static bool SetSetting(string settingName, string section, string newValue)
		{
			if(ConfigFilePath == null)
			{
				return false;
			}

			var lines = File.ReadAllLines(ConfigFilePath).ToList();
			string currentSection = null;

			for(var i = 0; i < lines.Count; i++)
			{
				var line = lines[i];
				if(line.StartsWith(";")) continue;
				if(line.Trim().Equals("")) continue;

				if(line.StartsWith("[") && line.EndsWith("]")) // Section
				{
					currentSection = line.Substring(1, line.Length - 2);
				}
				else if(line.Trim().Contains("=")) // Setting
				{
					// Same matching as SeagullConfig, but the rewrite inserts "= ": "BitsPerPixel
					// = 16" set to 32 becomes "BitsPerPixel = 32".
					string currentSettingName = line.Trim().Split(new[] { '=' }, 2)[0].Trim();

					if(currentSettingName.EqualsNoCase(settingName)
					   && currentSection.EqualsNoCase(section))
					{
						// Save as original line style
						lines[i] = line.Trim().Split(new[] { '=' }, 2)[0] + "= " + newValue;
					}
				}
			}
			// The file is rewritten whether or not any line matched.
			File.WriteAllLines(ConfigFilePath, lines);

			return true;
		}

		public static string GetSetting(string settingName, string section)
		{
			string[] lines = File.ReadAllLines(ConfigFilePath);
			string currentSection = null;

			foreach(var line in lines)
			{
				if(line.StartsWith(";")) continue;
				if(line.Trim().Equals("")) continue;

				if(line.StartsWith("[") && line.EndsWith("]")) // Section
				{
					currentSection = line.Substring(1, line.Length - 2);
				}
				else if(line.Trim().Contains("=")) // Setting
				{
					string currentSettingName = line.Trim().Split(new[] { '=' }, 2)[0].Trim();
					string currentSettingValue = line.Trim().Split(new[] { '=' }, 2)[1].Trim();

					if(currentSettingName.EqualsNoCase(settingName)
						&& currentSection.EqualsNoCase(section))
					{
						// The first matching line in file order is returned. Null comes back only
						// after every line has been scanned without a match.
						return currentSettingValue;
					}
				}
			}
			return null;
		}
	}
}
