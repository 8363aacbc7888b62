/*
 * Holds one file transfer's identity (client endpoint, target path, read or write direction) with
 * its current state, a free-text detail and public progress counters; the copy constructor takes a
 * snapshot of another instance, and Key joins the identity fields into one string.
 */
using System;

namespace DorroVan.FileTransfer
{
	public class FtpNotification
	{
		public enum eOperation
		{
			RD,  // READ
			WR  // WRITE
		}

		public enum eTransferState
		{
			Started,
			Progress,
			Error,
			Completed,
			Cancelled
		}

		private string m_client;
		private string m_targetPath;
		private eOperation m_operation;

		private eTransferState m_state;
		private string m_statusInfo;

		public FtpNotification(string client, string targetPath, eOperation operation)
		{
			m_client = client;
			m_targetPath = targetPath;
			m_operation = operation;

			// A new transfer starts in Started with an empty detail and both progress counters at
			// zero.
			SetState(eTransferState.Started, "");

			progressPercentage = 0;
			progressBytes = 0;
		}

		public FtpNotification(FtpNotification transferData)
		{
			m_client = transferData.m_client;
			m_targetPath = transferData.m_targetPath;
			m_operation = transferData.m_operation;

			SetState(transferData.m_state, transferData.m_statusInfo);

			// The public progress fields are copied too, so the copy keeps the same percentage and
			// byte count.
			progressPercentage = transferData.progressPercentage;
			progressBytes = transferData.progressBytes;
		}


		public string ClientIP
		{
			get
			{
				int idxToDelPort = m_client.IndexOf(':');
				if (idxToDelPort > 0) return m_client.Substring(0, idxToDelPort);
				return m_client;
			}
		}
		public string TargetPath
		{
			get { return m_targetPath; }
		}
		public eOperation Operation
		{
			get { return m_operation; }
		}
		public string Key
		{
			get
			{
				return m_client + " [" + m_operation.ToString() + "] " + m_targetPath;
			}
		}
		public void SetState(eTransferState state, string moreInfo)
		{
			m_state = state;
			m_statusInfo = moreInfo;
		}
		public eTransferState State
		{
			get { return m_state; }
		}
		public string StatusInfo
		{
			// State name then detail, e.g. "Error timeout"; with an empty detail the result ends
			// in a space, such as "Started ".
			get { return string.Format("{0} {1}", m_state.ToString(), m_statusInfo); }
		}

		public int progressPercentage;
		public long progressBytes;
	}
}
