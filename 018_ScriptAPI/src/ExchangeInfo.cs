/*
 * Stores the settings of an Exchange server connection: the server name and DN, a version number,
 * the exclusive-connect, server and SSL values named expr, and an authentication package name.
 * Each value is a plain get/set property, and the class is serializable as a whole.
 */
using System;

namespace ScriptAPI
{
	[Serializable]
	public class ExchangeInfo
	{
		private String _serverName;
		private String _serverDN;
		private int _version;
		private bool _expr_server_exclusive_connect;
		private String _expr_server;
		private bool _expr_ssl;
		private String _authPackage;

		public String ServerName
		{
			set { _serverName = value;}
			get { return _serverName;}
		}

		public String ServerDN
		{
			set { _serverDN = value;}
			get { return _serverDN;}
		}

		public int Version
		{
			set { _version = value;}
			get { return _version;}
		}

		public bool ExprServerExclusiveConnect
		{
			set { _expr_server_exclusive_connect = value;}
			get { return _expr_server_exclusive_connect;}
		}

		public String ExprServer
		{
			set { _expr_server = value;}
			get { return _expr_server;}
		}

		public bool ExprSSL
		{
			set { _expr_ssl = value;}
			get { return _expr_ssl;}
		}

		public String AuthPackage
		{
			set { _authPackage = value; }
			get { return _authPackage; }
		}

		/// <summary>
		/// Strings start empty rather than null, the version starts at 0 and both flags start
		/// false.
		/// </summary>
		public ExchangeInfo()
		{
			_serverName = String.Empty;
			_serverDN = String.Empty;
			_version = 0;
			_expr_server_exclusive_connect = false;
			_expr_server = String.Empty;
			_expr_ssl = false;
			_authPackage = String.Empty;
		}
	}
}
