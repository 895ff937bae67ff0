/*
 * Five factory methods share one signature, and each builds a different concrete local picker from
 * the caller's id, name, maximum id length, capability bits and registry key. Each method then
 * initializes the picker and returns it typed as the base Picker. A caller can choose a method by
 * kind and handle every result the same way.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;

namespace CloudStoragePicker.Local
{
	/// <summary>
	/// Each factory builds its picker with no descriptions or icon, as LocalPickerCreator does, and
	/// calls Init before handing it out, so callers always receive an initialized picker.
	/// </summary>
	public static class PickerFactory
	{
		public static Picker CreateLibrary(RegistryKey regKey, RegistryKey globalKey,
							IPickerCallback callback, int id, string name,
							int maxIdLength, bool comboPicker, ulong caps)
		{
			// The trailing two empty strings and null are identical in every factory here, so
			// pickers differ only by concrete type and by the values the caller passes.
			LibraryPicker picker = new LibraryPicker(id, name, maxIdLength, caps, string.Empty, string.Empty, null, regKey);
			// Init runs after the constructor returns, and an exception from it propagates out of
			// this method, so no half-initialized picker is returned.
			picker.Init();
			return picker;
		}

		public static Picker CreateComputer(RegistryKey regKey, RegistryKey globalKey,
							IPickerCallback callback, int id, string name,
							int maxIdLength, bool comboPicker, ulong caps)
		{
			ComputerPicker picker = new ComputerPicker(id, name, maxIdLength, caps, string.Empty, string.Empty, null, regKey);
			picker.Init();
			return picker;
		}

		public static Picker CreateNetwork(RegistryKey regKey, RegistryKey globalKey,
							IPickerCallback callback, int id, string name,
							int maxIdLength, bool comboPicker, ulong caps)
		{
			NetworkPicker picker = new NetworkPicker(id, name, maxIdLength, caps, string.Empty, string.Empty, null, regKey);
			picker.Init();
			return picker;
		}

		public static Picker CreateFavorite(RegistryKey regKey, RegistryKey globalKey,
							IPickerCallback callback, int id, string name,
							int maxIdLength, bool comboPicker, ulong caps)
		{
			FavoritePicker picker = new FavoritePicker(id, name, maxIdLength, caps, string.Empty, string.Empty, null, regKey);
			picker.Init();
			return picker;
		}

		public static Picker CreateHomeGroup(RegistryKey regKey, RegistryKey globalKey,
							IPickerCallback callback, int id, string name,
							int maxIdLength, bool comboPicker, ulong caps)
		{
			HomeGroupPicker picker = new HomeGroupPicker(id, name, maxIdLength, caps, string.Empty, string.Empty, null, regKey);
			picker.Init();
			return picker;
		}
	}
}
