namespace ECommunicator.PluginSDK
{
	/// <summary>
	/// A file or picture on its way; the host keeps the live list and the userlist shows it.
	/// </summary>
	public class Transfer
	{
		public enum TransferSide
		{
			Sending,
			Receiving
		}
		public enum TransferState
		{
			Pending,
			Transfering,
			Completed,
			Denied
		}

		public string Filename;
		public string Uin;
		public string Protocol;
		public TransferSide Side;
		public VoidHandler ChangeHandler;
		public ObjectHandler CancelHandler;
		public object Tag;

		private TransferState m_state;
		private int m_progress;

		public TransferState State
		{
			get { return m_state; }
			set { m_state = value; Changed(); }
		}

		/// <summary>
		/// Percent done, 0 to 100.
		/// </summary>
		public int Progress
		{
			get { return m_progress; }
			set { m_progress = value; Changed(); }
		}

		public void Cancel()
		{
			if (CancelHandler != null)
				CancelHandler(Tag);
			State = TransferState.Denied;
		}

		private void Changed()
		{
			VoidHandler h = ChangeHandler;
			if (h != null)
				h();
		}
	}
}
