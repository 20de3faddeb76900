namespace QuaviLix.WordPressPlugins
{
	/// <summary>
	/// Early-bound contact entity; only its logical name is used.
	/// </summary>
	public class Contact
	{
		public const string EntityLogicalName = "contact";
	}
}
