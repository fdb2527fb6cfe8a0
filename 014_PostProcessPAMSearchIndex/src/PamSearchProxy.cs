/*
 * Holds the remoting client for the full-text server at one URI and creates it lazily on the first
 * read of FTSv, then reuses it.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Configuration;
using System.Diagnostics;
using FTObjects;

namespace PostProcessPAMSearchIndex
{
	public class PamSearchProxy
	{
		private static string channelname = "PostProcessPAMSearchChannel";

		private string _lucenefturi = null;
		private IFTRemoteObject _ftsv = null;

		public PamSearchProxy(string lucenefturi)
		{
			System.Diagnostics.Trace.WriteLine(string.Format("FTSv URI {0}", lucenefturi));
			_lucenefturi = lucenefturi;
		}

		public IFTRemoteObject FTSv
		{
			get
			{
				if (this._ftsv == null)
				{
					// Create the channel.

					if (ChannelServices.GetChannel(channelname) == null)
					{
						// The TCP client channel with binary formatting is registered once per
						// process under a fixed name shared by every instance. Later proxies find
						// it with GetChannel and skip registration.
						ChannelServices.RegisterChannel(new TcpClientChannel(channelname, new BinaryClientFormatterSinkProvider()), true);
					}

                    if (String.IsNullOrEmpty(_lucenefturi))
                        throw new ConfigurationErrorsException("The 'lucenefturi' key is not set.");
  
                    // Activator.GetObject only builds a transparent proxy without contacting the
                    // server, so an unreachable URI surfaces on the first remote call, such as
                    // Status.
                    _ftsv = (IFTRemoteObject)Activator.GetObject(typeof(IFTRemoteObject), _lucenefturi);
				}
				
				return _ftsv;
			}
		}

    }
}
