/*
 * Lists the children of a shell folder that is given no parent and wraps each child shell item in
 * a cloud folder built by the service, with this root as the parent. The enumeration runs inside a
 * task started on an STA thread, and the enumerator and folder objects are released before the
 * array is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ShellAPI;
using System.Windows;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CloudStorageService.Local
{
	class HomeGroupRootFolder : LocalFolder
	{
		public HomeGroupRootFolder(IShellItem item, LocalService service)
			: base(item, null, service)
		{
		}

		public override Task<ICloudEntry[]> List(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			return TaskFactoryExtension.StartNewTaskInSTA
			(
				Task<ICloudEntry[]>.Factory,
				() =>
				{
					CheckListOperation();
					List<ICloudEntry> retn = new List<ICloudEntry>();

					uint hr = 0;

					object obj;
					// If binding fails, obj is not an IShellFolder, the enumeration is skipped,
					// and hr carries the failure on to CheckListHResult.
					hr = _item.BindToHandler((IBindCtx)null, BHID.BHID_SFObject, typeof(IShellFolder).GUID, out obj);
					if (obj is IShellFolder)
					{
						SHCONTF flags = SHCONTF.SHCONTF_FOLDERS | SHCONTF.SHCONTF_NONFOLDERS | SHCONTF.SHCONTF_INCLUDEHIDDEN | SHCONTF.SHCONTF_NAVIGATION_ENUM;
						IEnumIDList enumList;
						hr = (obj as IShellFolder).EnumObjects(IntPtr.Zero, flags, out enumList);
						if (enumList != null)
						{
							IntPtr pidl = IntPtr.Zero;
							uint num = 0;
							// The loop ends on any nonzero HRESULT or when no item comes back; hr
							// keeps that last value, so a normal end leaves S_FALSE rather than
							// zero for CheckListHResult.
							while ((hr = enumList.Next(1, out pidl, out num)) == 0 && num == 1)
							{
								IShellItem homegroup;
								NativeMethods.SHCreateItemWithParent(IntPtr.Zero, obj as IShellFolder, pidl, typeof(IShellItem).GUID, out homegroup);
								// The flags include non-folders too, yet every enumerated child is
								// passed to CreateFolder.
								ICloudFolder folder = Service.CreateFolder(homegroup, this);
								retn.Add(folder);
								NativeMethods.ILFree(pidl);
							}
							Marshal.ReleaseComObject(enumList);
						}
						Marshal.ReleaseComObject(obj);
					}

					CheckListHResult(hr);
					return retn.ToArray();
				}
			);
		}
	}
}
