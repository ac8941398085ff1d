// Stand-in for XihSolutions.DotMSN.DataTransfer, written for this project: file transfers
// between two contacts, relayed by the stand-in server over the notification connection (see
// Messenger.cs). The sender invites, the receiver answers through the invitation's Accept, and
// once the sender has started the transfer and it was accepted, the data follows.
using System;
using System.IO;
using System.Threading;

namespace XihSolutions.DotMSN.DataTransfer
{
	public delegate void MSNSLPInvitationReceivedEventHandler(object sender, MSNSLPInvitationEventArgs e);

	public class TransferProperties
	{
		public string RemoteContact;
	}

	public class MSNSLPInvitationEventArgs : EventArgs
	{
		public readonly string Filename;
		public readonly P2PTransferSession TransferSession;
		public readonly TransferProperties TransferProperties;

		internal MSNSLPInvitationEventArgs(string pFilename, P2PTransferSession pSession)
		{
			Filename = pFilename;
			TransferSession = pSession;
			TransferProperties = new TransferProperties { RemoteContact = pSession.m_remote };
		}

		/// <summary>
		/// The answer to the invitation; it may be given after the event, once the user has
		/// chosen. Set it after DataStream, where the file goes.
		/// </summary>
		public bool Accept
		{
			set { TransferSession.Answer(value); }
		}
	}

	public class MSNSLPHandler
	{
		private static readonly Random s_ids = new Random();
		private readonly Messenger m_msn;

		internal MSNSLPHandler(Messenger pMessenger)
		{
			m_msn = pMessenger;
		}

		/// <summary>
		/// Offers pData to pTo under the name pFile; the server knows the sender by its connection.
		/// </summary>
		public P2PTransferSession SendInvitation(string pFrom, string pTo, string pFile, Stream pData)
		{
			uint id;
			lock (s_ids)
				id = (uint)s_ids.Next(1, int.MaxValue);
			P2PTransferSession s = new P2PTransferSession(m_msn, pTo, id, pData);
			m_msn.AddTransfer(s);
			m_msn.Send("FIL", "INV", id.ToString(), pTo, Connection.Escape(pFile), pData.Length.ToString());
			return s;
		}
	}

	public class P2PTransferSession
	{
		public Stream DataStream;
		public bool AutoCloseStream;
		public readonly uint SessionId;
		public event EventHandler TransferStarted;
		public event EventHandler TransferFinished;
		public event EventHandler TransferAborted;

		private readonly Messenger m_msn;
		internal readonly string m_remote;
		private bool m_accepted, m_started, m_sending, m_done;

		internal P2PTransferSession(Messenger pMessenger, string pRemote, uint pId, Stream pData)
		{
			m_msn = pMessenger;
			m_remote = pRemote;
			SessionId = pId;
			DataStream = pData;
		}

		internal string Key
		{
			get { return m_remote.ToLowerInvariant() + " " + SessionId; }
		}

		/// <summary>
		/// The sender is ready; the data goes once the receiver has accepted.
		/// </summary>
		public void StartDataTransfer(bool pFileTransfer)
		{
			m_started = true;
			SendIfReady();
		}

		public void AbortTransfer()
		{
			if (m_done)
				return;
			Send("ABT");
			Aborted();
		}

		internal void Answer(bool pAccept)
		{
			m_msn.Dispatch(delegate
			{
				if (m_done)
					return;
				Send(pAccept ? "ACC" : "DEC");
				if (!pAccept)
				{
					m_done = true;
					m_msn.RemoveTransfer(this);
					return;
				}
				TransferStarted?.Invoke(this, EventArgs.Empty);
			});
		}

		internal void Accepted()
		{
			m_accepted = true;
			SendIfReady();
		}

		private void SendIfReady()
		{
			lock (this)
			{
				if (!m_accepted || !m_started || m_sending || m_done)
					return;
				m_sending = true;
			}
			TransferStarted?.Invoke(this, EventArgs.Empty);
			new Thread(delegate()
			{
				byte[] buffer = new byte[32768];
				int read;
				try
				{
					while (!m_done && (read = DataStream.Read(buffer, 0, buffer.Length)) > 0)
						Send("DAT", Convert.ToBase64String(buffer, 0, read));
				}
				catch (IOException)
				{
					m_msn.Dispatch(AbortTransfer);
					return;
				}
				if (m_done)
					return;
				Send("END");
				m_msn.Dispatch(Finish);
			}) { IsBackground = true }.Start();
		}

		internal void Received(string pData)
		{
			byte[] data = Convert.FromBase64String(pData);
			DataStream.Write(data, 0, data.Length);
		}

		internal void Finish()
		{
			if (End())
				TransferFinished?.Invoke(this, EventArgs.Empty);
		}

		internal void Aborted()
		{
			if (End())
				TransferAborted?.Invoke(this, EventArgs.Empty);
		}

		private bool End()
		{
			if (m_done)
				return false;
			m_done = true;
			m_msn.RemoveTransfer(this);
			if (AutoCloseStream && DataStream != null)
				DataStream.Close();
			return true;
		}

		private void Send(string pWhat, params string[] pMore)
		{
			string[] words = new string[4 + pMore.Length];
			words[0] = "FIL";
			words[1] = pWhat;
			words[2] = SessionId.ToString();
			words[3] = m_remote;
			pMore.CopyTo(words, 4);
			m_msn.Send(words);
		}
	}
}
