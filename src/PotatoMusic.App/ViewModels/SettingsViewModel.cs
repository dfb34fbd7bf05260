/*
 * Lets the user edit the receiver name, two ports, the output directory and the theme, starting
 * from copies taken from SettingsService at construction. Edits stay local until Save. Save checks
 * the fields in order, stops at the first failure and reports it through ValidationMessage,
 * returning false. On success it writes all values back, persists them and applies the theme.
 */
using System.Collections.Generic;
using System.IO;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Services;

namespace PotatoMusic.App.ViewModels
{
	public sealed class SettingsViewModel : ObservableObject
	{
		/// <summary>
		/// The order matters: indexes 0, 1 and 2 map to the stored theme values system, light and
		/// dark in the constructor and in Save.
		/// </summary>
		public static readonly string[] ThemeOptions = { "跟随系统", "浅色", "深色" };

		private readonly SettingsService _settings;
		private readonly ThemeService _theme;

		private string _receiverName;
		/// <summary>
		/// Ports are held as text so that bad input can be typed freely and reported by Save.
		/// </summary>
		private string _raopPort;
		private string _airplayPort;
		private string _outputDir;
		private int _themeIndex;
		private string _validationMessage;

		public SettingsViewModel(SettingsService settings, ThemeService theme)
		{
			_settings = settings;
			_theme = theme;
			_receiverName = settings.Current.ReceiverName;
			_raopPort = settings.Current.RaopPort.ToString();
			_airplayPort = settings.Current.AirplayPort.ToString();
			_outputDir = settings.ResolveOutputDir();
			// An unknown or empty stored theme shows as index 0 and is saved back as system.
			_themeIndex = settings.Current.Theme switch
			{
				"light" => 1,
				"dark" => 2,
				_ => 0,
			};
		}

		public IReadOnlyList<string> Themes => ThemeOptions;

		public string ReceiverName
		{
			get => _receiverName;
			set => SetField(ref _receiverName, value);
		}

		public string RaopPort
		{
			get => _raopPort;
			set => SetField(ref _raopPort, value);
		}

		public string AirplayPort
		{
			get => _airplayPort;
			set => SetField(ref _airplayPort, value);
		}

		public string OutputDir
		{
			get => _outputDir;
			set => SetField(ref _outputDir, value);
		}

		public int ThemeIndex
		{
			get => _themeIndex;
			set => SetField(ref _themeIndex, value);
		}

		public string ValidationMessage
		{
			get => _validationMessage;
			private set
			{
				if (SetField(ref _validationMessage, value))
				{
					OnPropertyChanged(nameof(HasValidationMessage));
				}
			}
		}

		public bool HasValidationMessage => !string.IsNullOrEmpty(_validationMessage);

		public bool Save()
		{
			// The previous message is cleared before the checks run.
			ValidationMessage = null;
			var name = ReceiverName.Trim();
			if (name.Length == 0)
			{
				ValidationMessage = "接收器名称不能为空";
				return false;
			}

			// After trimming, each port must parse as an integer from 1 to 65535; "0", "70000" and
			// "80a" all fail.
			if (!int.TryParse(RaopPort.Trim(), out var raop) || raop < 1 || raop > 65535)
			{
				ValidationMessage = "RAOP 端口必须是 1–65535 的整数";
				return false;
			}

			if (!int.TryParse(AirplayPort.Trim(), out var airplay) || airplay < 1 || airplay > 65535)
			{
				ValidationMessage = "AirPlay 端口必须是 1–65535 的整数";
				return false;
			}

			if (raop == airplay)
			{
				ValidationMessage = "RAOP 与 AirPlay 端口不能相同";
				return false;
			}

			var output = OutputDir.Trim();
			if (output.Length == 0)
			{
				ValidationMessage = "输出目录不能为空";
				return false;
			}

			try
			{
				// CreateDirectory also creates parent folders and succeeds if the folder already
				// exists. Any exception reports its message and nothing is saved.
				Directory.CreateDirectory(output);
			}
			catch (System.Exception ex)
			{
				ValidationMessage = "无法使用该输出目录：" + ex.Message;
				return false;
			}

			// Settings change only after every check passes; the name and the output directory are
			// stored trimmed.
			_settings.Current.ReceiverName = name;
			_settings.Current.RaopPort = raop;
			_settings.Current.AirplayPort = airplay;
			_settings.Current.OutputDir = output;
			_settings.Current.Theme = ThemeIndex switch
			{
				1 => "light",
				2 => "dark",
				_ => "system",
			};
			_settings.Save();

			// The theme is applied after saving.
			_theme.Apply(_settings.Current.Theme);
			return true;
		}
	}
}
