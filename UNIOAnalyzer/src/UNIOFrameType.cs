using Logic;

namespace Logic
{
	//representation of the different frame's types
	public enum UNIOFrameType
	{
		/// <summary>
		/// Members get integer values in declaration order, so inserting or reordering changes
		/// them.
		/// </summary>
		Standby,
		StartHdr,
		DevAddr,
		Command,
		Data,
		MAK,
		SAK,
		NoMAK,
		NoSAK
	};
}
