#region [usings]
using System.Security.Principal;
using GrassValley.Mseries.ConfigMgr;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.TransferQueue;



#endregion

namespace HotBinServiceObj
{
	#region [enum TransferState]
	/// <summary>
	/// Defines the state of a Transfer
	/// </summary>
	public enum TransferState
	{
		///Pending state
		PENDING_STATE = 0,

		///Transferring state
		TRANSFERRING_STATE = 1,

		///Done state
		DONE_STATE = 2,

		///Error state
		ERROR_STATE = 3,

		///Aborted state
		ABORTED_STATE = 4
	}
	#endregion Enums
}
