namespace SharedClasses.Common
{
	/// <summary>
	/// The mailbox a native mail handler connects to.
	/// </summary>
	public class ExpMailboxInfo
	{
		public string Email { get; set; }
		public string Alias { get; set; }
		public string ServerName { get; set; }
		public string MailboxDN { get; set; }
		public string ServerDN { get; set; }
	}
}
