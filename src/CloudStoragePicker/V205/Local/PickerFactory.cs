/*
 * Static entry points that build each kind of local picker (library, computer, network, favorites
 * and home group) from the caller's registry keys, callback and settings. Every method passes
 * int.MaxValue as the fifth constructor argument and calls Init before returning, so callers
 * always receive an initialized picker.
 */
using Microsoft.Win32;

namespace CloudStoragePicker.V205.Local
{
	public static class PickerFactory
	{
		public static Picker CreateLibrary(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
		{
			// All five pickers get their arguments forwarded in the same order, with the registry
			// keys moved to the end of the constructor's list.
			LibraryPicker libraryPicker = new LibraryPicker(callback, id, name, maxIdLength, int.MaxValue, comboPicker, caps, regKey, globalKey);
			// Init must run before the picker is handed out; the other factory methods follow the
			// same order.
			libraryPicker.Init();
			return libraryPicker;
		}

		public static Picker CreateComputer(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
		{
			ComputerPicker computerPicker = new ComputerPicker(callback, id, name, maxIdLength, int.MaxValue, comboPicker, caps, regKey, globalKey);
			computerPicker.Init();
			return computerPicker;
		}

		public static Picker CreateNetwork(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
		{
			NetworkPicker networkPicker = new NetworkPicker(callback, id, name, maxIdLength, int.MaxValue, comboPicker, caps, regKey, globalKey);
			networkPicker.Init();
			return networkPicker;
		}

		public static Picker CreateFavorite(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
		{
			FavoritePicker favoritePicker = new FavoritePicker(callback, id, name, maxIdLength, int.MaxValue, comboPicker, caps, regKey, globalKey);
			favoritePicker.Init();
			return favoritePicker;
		}

		public static Picker CreateHomeGroup(RegistryKey regKey, RegistryKey globalKey, IPickerCallback callback, int id, string name, int maxIdLength, bool comboPicker, ulong caps)
		{
			HomeGroupPicker homeGroupPicker = new HomeGroupPicker(callback, id, name, maxIdLength, int.MaxValue, comboPicker, caps, regKey, globalKey);
			homeGroupPicker.Init();
			return homeGroupPicker;
		}
	}
}
