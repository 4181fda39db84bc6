/*
 * Lists annotation tool actions; their explicit values stay fixed even though they are declared
 * highest first.
 */
namespace Altevan.ImageObjects
{
	/// <summary>
	///  AnnotationToolActions enumeration.
	/// </summary>
	public enum AnnotationToolActions 
	{
		ClonedSelection = 5,
		ResizingItem = 4,
		MovingSelection = 3,
		DeletedItem = 2,
		CreatedItem = 1,
		ChangedSelection = 0
	}
}
