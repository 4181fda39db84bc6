namespace Altevan.ImageObjects
{
	/// <summary>
	/// A Source starts a chain; an Improver works on the images of its Input.
	/// </summary>
	public enum GrabberType
	{
		Source = 0,
		Improver = 1
	}
}
