/*
 * Lets the user edit the stored configuration: the constructor copies each config value into a
 * bindable field, and the Save command writes them back, persists them, reapplies the theme and
 * updates the preview orientation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
	private readonly ISettingsService _settings;
	private readonly IPreviewSession _session;

	public SettingsViewModel(ISettingsService settings, IPreviewSession session)
	{
		_settings = settings;
		_session = session;
		var c = settings.Config;
		_theme = c.Theme;
		// Only the exact string "openLast" checks the box; any other stored value, null included,
		// reads as unchecked and is saved back as "openEmpty".
		_openLast = c.OpeningBehaviour == "openLast";
		_fijiExecutable = c.FijiExecutable;
		_rotation = c.ImageRotation;
		_flipX = c.ImageFlipX;
		_flipY = c.ImageFlipY;
	}

	public string BuildVersion => Dravario.Base.BuildInfo.Version;
	public string BuildBranch => Dravario.Base.BuildInfo.Branch;
	public string BuildHash => Dravario.Base.BuildInfo.Hash;
	public string BuildTime => Dravario.Base.BuildInfo.Time;
	[ObservableProperty] private string _theme;
	[ObservableProperty] private bool _openLast;
	[ObservableProperty] private string _fijiExecutable;
	[ObservableProperty] private int _rotation;
	[ObservableProperty] private bool _flipX;
	[ObservableProperty] private bool _flipY;
	[ObservableProperty] private string _status = "";

	public int[] RotationOptions { get; } = [0, 90, 180, 270];

	[RelayCommand]
	private void Save()
	{
		// Values go onto the live config object before _settings.Save(), so the save sees the
		// edits.
		var c = _settings.Config;
		c.Theme = Theme;
		c.OpeningBehaviour = OpenLast ? "openLast" : "openEmpty";
		c.FijiExecutable = FijiExecutable;
		c.ImageRotation = Rotation;
		c.ImageFlipX = FlipX;
		c.ImageFlipY = FlipY;
		_settings.Save();
		ThemeApplier.Apply(Theme);
		// Rotation and both flips reach the preview session as one orientation value.
		_session.Orientation = new Dravario.FLIM.ImageOrientation(Rotation, FlipX, FlipY);
		Status = "Saved.";
	}
}
