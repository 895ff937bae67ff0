/*
 * Builds the picker for one local source. The constructor records which PickerType to make and
 * passes empty descriptions and a null icon to the base. Create then turns that type into the
 * matching Library, Computer, Network, Favorite or HomeGroup picker. Local sources report no
 * multi-account support.
 */
using CloudStorageService.Local;
using Microsoft.Win32;
using CloudStoragePicker.PickerEntry;

namespace CloudStoragePicker.Local
{
	public class LocalPickerCreator : PickerCreator
	{
		public override bool SupportMultiAccount
		{
			get
			{
				return false;
			}
		}

		public override PickerType PickerType { get { return _pickerType; } }

		PickerType _pickerType;
		public LocalPickerCreator(RegistryKey authRootKey, int id, string name, PickerType pickerType, int maxIdLength, ulong caps) : 
			base(authRootKey, id, name, maxIdLength, caps, string.Empty, string.Empty, null)
		{
			_pickerType = pickerType;
		}

		/// <summary>
		/// The regKey argument is ignored and each picker is given a null key. A PickerType outside
		/// the five cases leaves picker null, so the caller receives null.
		/// </summary>
		protected override Picker Create(RegistryKey regKey)
		{
			Picker picker = null;
			switch (_pickerType)
			{
				case PickerType.Library:
					picker = new LibraryPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, null);
					break;
				case PickerType.Computer:
					picker = new ComputerPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, null);
					break;
				case PickerType.Network:
					picker = new NetworkPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, null);
					break;
				case PickerType.Favorite:
					picker = new FavoritePicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, null);
					break;
				case PickerType.HomeGroup:
					picker = new HomeGroupPicker(_id, _name, _maxIdLength, _caps, _shortDesc, _longDesc, _icon, null);
					break;
			}
			return picker;
		}
	}
}
