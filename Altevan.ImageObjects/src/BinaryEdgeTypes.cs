/*
 * Lists edge types with implicit values counting up from zero, so NoEdge is the default.
 */
namespace Altevan.ImageObjects
{
	///<summary>
	///  BinaryEdgeTypes enumeration.
	/// </summary>
	public enum BinaryEdgeTypes 
	{
		NoEdge,
		DefaultEdge,
		ZeroSourceEdge,
		NonZeroSourceEdge,
		ReplicatedSourceEdge,
		ZeroDestinationEdge,
		NonZeroDestinationEdge,
		ReplicatedDestinationEdge
	}
}
