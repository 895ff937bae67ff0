using Microsoft.Win32;

namespace CloudStorageService.Local
{
	public enum FileOpType
	{
		Move, Copy, MoveMerge, CopyMerge, NewItem, Rename, Delete, New, MoveToRecycleBin,
	} 
	/// <summary>
	/// Process controller for long time operation, posibly can be triggered to abort
	/// Also can be used to update the progress
	/// </summary>
	public interface IProgressController
	{
		bool IsCancelRequested { get; }
		void OnProgress(ProgressStatusData progressStatusData);
	}
}
