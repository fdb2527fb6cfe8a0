namespace SharedClasses.Common
{
	/// <summary>
	/// The Exchange server record a native mail handler connects through.
	/// </summary>
	public class ExpServerInfo
	{
		public int ExchangeVersion { get; set; }
		public bool ExprServerExclusiveConnect { get; set; }
		public string ExprServer { get; set; }
		public bool ExprSSL { get; set; }
		public string AuthPackage { get; set; }
	}
}
