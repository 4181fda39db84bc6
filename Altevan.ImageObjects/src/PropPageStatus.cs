namespace Altevan.ImageObjects
{
	/// <summary>
	/// The PROPPAGESTATUS flags a property page reports to its site.
	/// </summary>
	[System.Flags]
	public enum PropPageStatus
	{
		Dirty = 0x1,
		Validate = 0x2,
		Clean = 0x4
	}
}
