/// <summary>
/// Queues server jobs as database rows. Each public job method encodes its strings as UTF-8 and
/// passes up to four byte arrays to QueueJob, which inserts them with the current sequence, step,
/// priority, job kind, server id and owner id. The sequence is read from the database when it is 0
/// and then reused, so later jobs share it until Reset zeroes it. SetSequence marks the step with
/// -1, so the next job starts at kind times 100. Each queued job then advances the step by one.
/// ProcessPendingFiles is a separate polling loop over the same connection type.
/// </summary>
public sealed class JobDispatcher
{

		/// <summary>
		/// Sequence written into every row; 0 means not yet loaded, so the next QueueJob reads the
		/// stored value and adds one.
		/// </summary>
		private int sequence;

		/// <summary>
		/// Per-row step counter; -1 is a marker set by SetSequence that makes QueueJob restart it
		/// at the job kind's base.
		/// </summary>
		private int step;

		private int ownerId;

		/// <summary>
		/// Priority starts at 9, the top value that RaisePriority caps at.
		/// </summary>
		private int priority = 9;

		public JobDispatcher(int ownerId)
		{
			this.ownerId = ownerId;
		}

		/// <summary>
		/// -1 lowers the priority by one and any other value replaces it; only the floor of 0 is
		/// applied here, e.g. priority 0 with -1 gives -1, which is raised back to 0.
		/// </summary>
		public int AdjustPriority(int value)
		{
			if (value == -1)
			{
				this.priority--;
			}
			else
			{
				this.priority = value;
			}
			if (this.priority < 0)
			{
				this.priority = 0;
			}
			return this.priority;
		}

		/// <summary>
		/// Counterpart of AdjustPriority: -1 raises by one, other values replace it, and results
		/// above 9 are cut to 9, e.g. 9 with -1 gives 10, then 9.
		/// </summary>
		public int RaisePriority(int value)
		{
			if (value == -1)
			{
				this.priority++;
			}
			else
			{
				this.priority = value;
			}
			if (this.priority > 9)
			{
				this.priority = 9;
			}
			return this.priority;
		}

		/// <summary>
		/// Fixes the sequence for the following jobs and sets step to -1 so the next QueueJob
		/// starts at kind times 100; a value of 0 still makes QueueJob read the sequence from the
		/// database.
		/// </summary>
		public void SetSequence(int value)
		{
			this.sequence = value;
			this.step = -1;
		}

		/// <summary>
		/// With sequence 0 the next QueueJob reloads it from the database; step 0 is not the -1
		/// marker, so steps then run 0, 1, 2 without a kind base.
		/// </summary>
		public void Reset()
		{
			this.sequence = 0;
			this.step = 0;
		}

		/// <summary>
		/// Polls until no pending rows remain for the server or more than five update passes have
		/// run; while the first query returns any row it only sleeps one second and retries, and
		/// that wait does not count as an attempt.
		/// </summary>
		public void ProcessPendingFiles(ref DatabaseConnector database, int serverId)
		{
			int attempts = 0;
			while (true)
			{
				// Both queries share the same leading text and embed serverId as decimal text,
				// differing only in their trailing text.
				string[] busy = (string[])database.CustomQueryMulti(StringTable.Get(1795935340) + serverId.ToString() + StringTable.Get(1795935319));
				if (busy.Length != 0)
				{
					System.Threading.Thread.Sleep(1000);
				}
				else
				{
					string[] pending = (string[])database.CustomQueryMulti(StringTable.Get(1795935340) + serverId.ToString() + StringTable.Get(1795935413));
					// attempts counts completed passes, so passes 0 to 5 run and the next check
					// breaks, giving at most six passes.
					if (pending.Length == 0 || attempts > 5)
					{
						break;
					}
					string[] rows = pending;
					for (int i = 0; i < rows.Length; i++)
					{
						string row = rows[i];
						// Each returned row value is passed as the last argument to
						// UpdateDataDefault, with the other four arguments fixed.
						database.UpdateDataDefault(StringTable.Get(1795935361), StringTable.Get(1795932270), StringTable.Get(1795915097), StringTable.Get(1795911140), row);
					}
					attempts++;
					System.Threading.Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Returns the sequence the job was written under; UploadFile and FtpDownload queue the
		/// same way but return nothing.
		/// </summary>
		public int RunWorkshopInstaller(ref DatabaseConnector database, int serverId, string source, string destination)
		{
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.workShopInstaller, System.Text.Encoding.UTF8.GetBytes(source), System.Text.Encoding.UTF8.GetBytes(destination), null, null);
			return this.sequence;
		}

		public int StartServer(ref DatabaseConnector database, int serverId, string arguments)
		{
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.startServer, System.Text.Encoding.UTF8.GetBytes(arguments), null, null, null);
			return this.sequence;
		}

		public int CopyDirectory(ref DatabaseConnector database, int serverId, string source, string destination)
		{
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.copyDirContents, System.Text.Encoding.UTF8.GetBytes(source), System.Text.Encoding.UTF8.GetBytes(destination), null, null);
			return this.sequence;
		}

		public int CheckFileCurrent(ref DatabaseConnector database, int serverId, string path, string checksum, string target)
		{
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.checkIfFileIsCurrent, System.Text.Encoding.UTF8.GetBytes(path), System.Text.Encoding.UTF8.GetBytes(checksum), System.Text.Encoding.UTF8.GetBytes(target), null);
			return this.sequence;
		}

		public void UploadFile(ref DatabaseConnector database, int serverId, string localPath, string remotePath, string name)
		{
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.uploadFile, System.Text.Encoding.UTF8.GetBytes(localPath), System.Text.Encoding.UTF8.GetBytes(remotePath), System.Text.Encoding.UTF8.GetBytes(name), null);
		}

		public void FtpDownload(ref DatabaseConnector database, int serverId, string host, string remotePath, string localPath, int port)
		{
			// The port travels as its decimal text in UTF-8, e.g. 21 becomes the two bytes of
			// "21".
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.ftpDownload, System.Text.Encoding.UTF8.GetBytes(host), System.Text.Encoding.UTF8.GetBytes(remotePath), System.Text.Encoding.UTF8.GetBytes(localPath), System.Text.Encoding.UTF8.GetBytes(port.ToString()));
		}

		public int DownloadFile(ref DatabaseConnector database, int serverId, string url, string localPath, string name, byte[] data)
		{
			// data is stored as the fourth blob as given, unlike the other arguments, which are
			// UTF-8 encoded here.
			this.QueueJob(ref database, serverId, JobDispatcher.JobKind.downloadfile, System.Text.Encoding.UTF8.GetBytes(url), System.Text.Encoding.UTF8.GetBytes(localPath), System.Text.Encoding.UTF8.GetBytes(name), data);
			return this.sequence;
		}

		/// <summary>
		/// Unused data slots arrive as null and are passed on to InsertBlob that way.
		/// </summary>
		private void QueueJob(ref DatabaseConnector database, int serverId, JobDispatcher.JobKind kind, byte[] firstData, byte[] secondData, byte[] thirdData, byte[] fourthData)
		{
			Logger logger = new Logger(string.Empty);
			if (this.sequence == 0)
			{
				// A null or empty result starts at 0, so the first sequence is 1; a stored "41"
				// gives 42.
				string lastSequence = (string)database.CustomQuery(StringTable.Get(1795935381));
				if (string.IsNullOrEmpty(lastSequence))
				{
					this.sequence = 0;
				}
				else
				{
					this.sequence = System.Convert.ToInt32(lastSequence);
				}
				this.sequence++;
			}
			// Example: after SetSequence, a copyDirContents job (kind 3) is written with step 300,
			// and a following job of any kind with 301.
			if (this.step == -1)
			{
				this.step = (int)kind * 100;
			}
			// The row text joins timestamp, sequence, step, priority, numeric kind and server id,
			// then a literal 0 and the owner id, with fixed separators between them.
			database.InsertBlob(StringTable.Get(1795935475) + logger.GetTimestamp().ToString() + StringTable.Get(1795936114) + this.sequence.ToString() + StringTable.Get(1795936114) + this.step.ToString() + StringTable.Get(1795936114) + this.priority.ToString() + StringTable.Get(1795936114) + ((int)kind).ToString() + StringTable.Get(1795936114) + serverId.ToString() + StringTable.Get(1795936123) + 0.ToString() + StringTable.Get(1795936114) + this.ownerId.ToString() + StringTable.Get(1795936161), firstData, secondData, thirdData, fourthData);
			this.step++;
		}


		/// <summary>
		/// Declaration order gives the numbers 0 to 7 written into rows and used as step base, so
		/// reordering changes what stored rows mean.
		/// </summary>
		public enum JobKind : int
		{
				checkIfFileIsCurrent,
				uploadFile,
				downloadfile,
				copyDirContents,
				workShopInstaller,
				startServer,
				uploadDirContents,
				ftpDownload
		}

		/// <summary>
		/// Numbered 0 to 4 in declaration order.
		/// </summary>
		public enum JobStatus : int
		{
				Queued,
				Running,
				Failed,
				Completed,
				Retry
		}
}
