/*
 * Holds the user's theme choice and turns it into a concrete Light or Dark theme by loading the
 * matching XAML resource dictionary into the application. The choice is read from SettingsManager
 * at construction and saved again whenever it changes. When the choice is Auto, the Windows
 * app-theme registry flag decides the result, and system preference change events reapply it.
 * ThemeChanged fires only when the resolved theme actually changes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using zensaRix.Models;
using Microsoft.Win32;

namespace zensaRix.Services;

public sealed class ThemeService : ObservableObject, IDisposable
{
	private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
	private readonly AppSettings _settings;
	private AppTheme _selectedTheme;
	private EffectiveTheme _effectiveTheme;

	public ThemeService()
	{
		_settings = SettingsManager.Load();
		_selectedTheme = _settings.Theme;
		_effectiveTheme = ResolveEffectiveTheme(_selectedTheme, IsSystemAppLightTheme());
		SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
	}

	public event EventHandler? ThemeChanged;

	public AppTheme SelectedTheme
	{
		get => _selectedTheme;
		set
		{
			if (!SetProperty(ref _selectedTheme, value))
				return;

			// Settings are reloaded here instead of saving the cached _settings, so only Theme is
			// changed and other settings written since construction are kept.
			AppSettings uptodate = SettingsManager.Load();
			uptodate.Theme = value;
			_settings.Theme = value;
			SettingsManager.Save(uptodate);
			ApplyTheme(value);
		}
	}

	public EffectiveTheme EffectiveTheme
	{
		get => _effectiveTheme;
		private set
		{
			if (SetProperty(ref _effectiveTheme, value))
				ThemeChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Auto follows the registry flag: true gives Light, false gives Dark.
	/// </summary>
	public static EffectiveTheme ResolveEffectiveTheme(AppTheme selectedTheme, bool systemAppLightTheme) => selectedTheme switch
	{
		AppTheme.Light => EffectiveTheme.Light,
		AppTheme.Dark => EffectiveTheme.Dark,
		_ => systemAppLightTheme ? EffectiveTheme.Light : EffectiveTheme.Dark,
	};

	public void ApplyTheme(AppTheme selectedTheme)
	{
		// Setting EffectiveTheme raises ThemeChanged only if the resolved value differs from the
		// current one.
		EffectiveTheme = ResolveEffectiveTheme(selectedTheme, IsSystemAppLightTheme());
		var dictionary = new ResourceDictionary
		{
			Source = new Uri($"/themes/{EffectiveTheme}.xaml", UriKind.Relative),
		};

		// Clearing first leaves the chosen theme as the only merged dictionary. Without it,
		// dictionaries would pile up and an earlier theme could stay in place.
		Application.Current.Resources.MergedDictionaries.Clear();
		Application.Current.Resources.MergedDictionaries.Add(dictionary);
	}

	public void Dispose()
	{
		// SystemEvents is static and keeps a reference to its handlers, so this service stays
		// subscribed until Dispose is called.
		SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
	}

	private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
	{
		// An explicit Light or Dark choice ignores system changes.
		if (SelectedTheme != AppTheme.Auto)
			return;

		// Invoke runs ApplyTheme on the UI thread, which owns Application.Current.Resources.
		Application.Current.Dispatcher.Invoke(() => ApplyTheme(SelectedTheme));
	}

	private static bool IsSystemAppLightTheme()
	{
		try
		{
			using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
			object? value = key?.GetValue("AppsUseLightTheme");
			// A missing key or a non-int value counts as light. Only an int of 0 gives dark.
			return value is not int int32 || int32 != 0;
		}
		catch
		{
			return true;
		}
	}
}
