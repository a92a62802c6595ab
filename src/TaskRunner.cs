/*
 * Checks each configured task for an available update and, when one is due, runs the update around
 * the task's process. RunTasks wraps ProcessTasks, which reads task ids and settings rows from the
 * DatabaseConnector and then decides for each task whether an update is due. That decision comes
 * either from a key=value file read by CheckConfigFile, backed by CheckCachedConfig, ReadConfigXml
 * and their per-instance cache, or from a package folder checked by CheckInstalledVersion.
 * CheckInstalledVersion runs an external tool and gathers its output through a static buffer. When
 * an update is due, ProcessTasks checks instance and player limits, stops a registered process,
 * runs ProcessRunner2, stores the history and restarts the process.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;

internal sealed class TaskRunner
{
	/// <summary>
	/// basePath is handed to every Logger and ReportWriter created here, and it anchors the tool
	/// path in CheckInstalledVersion.
	/// </summary>
	public TaskRunner(string basePath)
	{
		this.basePath = basePath;
	}

	/// <summary>
	/// The first block calls TryGetToolPath only so that any exception it throws gets logged;
	/// ProcessTasks repeats the call to make its own decision. No exception leaves this method:
	/// both kinds of failure are logged without a task id.
	/// </summary>
	public void RunTasks(ref DatabaseConnector db, bool useFilter, string filterId)
	{
		Logger logger = new Logger(this.basePath);
		try
		{
			string text = string.Empty;
			logger.TryGetToolPath(ref text);
		}
		catch (Exception ex)
		{
			logger.WriteEntry(StringTable.Get(1795885986) + ex.Message + ex.StackTrace, string.Empty, string.Empty);
		}
		try
		{
			this.ProcessTasks(ref db, useFilter, filterId);
		}
		catch (Exception ex2)
		{
			logger.WriteEntry(StringTable.Get(1795885981) + ex2.Message + ex2.StackTrace, string.Empty, string.Empty);
		}
	}

	/// <summary>
	/// Reads key=value lines and keeps the text after the first '=' for two keys. A later line with
	/// the same key wins, and any text after a second '=' is dropped. The two values are then
	/// filled into a path template that is passed to CheckCachedConfig. If a key is absent, name or
	/// version keeps the value passed in.
	/// </summary>
	private bool CheckConfigFile(string path, ref string name, ref string version, ref string latest)
	{
		string line = string.Empty;
		TextReader reader = new StreamReader(path);
		while ((line = reader.ReadLine()) != null)
		{
			string[] parts = line.Split(new char[]
			{
				'='
			});
			if (parts[0] == StringTable.Get(1795886034) && parts.Length > 1)
			{
				name = parts[1];
			}
			if (parts[0] == StringTable.Get(1795885606) && parts.Length > 1)
			{
				version = parts[1];
			}
		}
		reader.Close();
		string configPath = StringTable.Get(1795885621);
		configPath = configPath.Replace(StringTable.Get(1795885659), name);
		configPath = configPath.Replace(StringTable.Get(1795885741), version);
		return this.CheckCachedConfig(configPath, ref latest, name, version);
	}

	/// <summary>
	/// Doubles every single quote so the value can sit inside a quoted SQL string literal; null
	/// passes through as null.
	/// </summary>
	private static string EscapeSql(string value)
	{
		if (value == null)
		{
			return null;
		}
		return value.Replace("'", "''");
	}

	/// <summary>
	/// A result of false from either check means an update is due. A result of true, including when
	/// a check throws, skips the task. Each task runs inside its own try, so one failure is logged
	/// and the loop moves on to the next task.
	/// </summary>
	private void ProcessTasks(ref DatabaseConnector db, bool useFilter, string filterId)
	{
		Logger logger = new Logger(this.basePath);
		string text = string.Empty;
		bool canCheckFolders = false;
		if (logger.TryGetToolPath(ref text))
		{
			canCheckFolders = true;
		}
		string message = string.Empty;
		bool firstCheck = true;
		string[] tasks;
		if (useFilter)
		{
			// filterId is escaped because it is concatenated into the query text.
			tasks = (string[])db.CustomQueryMulti(StringTable.Get(1795885745) + TaskRunner.EscapeSql(filterId) + StringTable.Get(1795885774));
		}
		else
		{
			tasks = (string[])db.CustomQueryMulti(StringTable.Get(1795885784));
		}
		foreach (string task in tasks)
		{
			bool usesFolder = false;
			bool result = false;
			try
			{
				// The settings row is read by position. Index 0 is a folder, 1 a count for
				// IsInstanceRunning, 2 a process name, 3 a limit mode, 4 a maximum player count, 5
				// a mode flag, and 6 and 7 two folders.
				string[] settings = (string[])db.CustomQueryMulti(StringTable.Get(1795886457) + TaskRunner.EscapeSql(task));
				string configFile = settings[0];
				string localFolder = settings[6];
				string remoteFolder = settings[7];
				// Folder mode needs settings[5] to match and at least one folder to be set. If
				// both folders are empty, an entry is logged and the config file path is used
				// instead.
				if (settings[5] == StringTable.Get(1795914684))
				{
					if (localFolder != string.Empty || remoteFolder != string.Empty)
					{
						remoteFolder = logger.ReplaceTokens(remoteFolder, ref db, task);
						usesFolder = true;
					}
					else
					{
						logger.WriteEntry(ref db, StringTable.Get(1795886540), task, string.Empty);
					}
				}
				bool registered = false;
				string packageName = string.Empty;
				string localVersion = string.Empty;
				string remoteVersion = string.Empty;
				if (!usesFolder)
				{
					configFile = Path.Combine(configFile, StringTable.Get(1795886206));
					configFile = logger.ReplaceTokens(configFile, ref db, task);
					// A missing file is skipped here only when settings[5] holds the compared
					// value. In other cases CheckConfigFile still runs, and a missing file ends in
					// the catch below with result true.
					if (settings[5] == StringTable.Get(1795915097) && !File.Exists(configFile))
					{
						logger.WriteEntry(ref db, StringTable.Get(1795886158) + configFile + StringTable.Get(1795886263) + task + StringTable.Get(1795886223), task, string.Empty);
						continue;
					}
					try
					{
						result = this.CheckConfigFile(configFile, ref packageName, ref localVersion, ref remoteVersion);
					}
					catch (Exception ex)
					{
						logger.WriteEntry(StringTable.Get(1795886293) + ex.Message + ex.StackTrace, task, string.Empty);
						result = true;
					}
				}
				else
				{
					// Folder checks need the tool path found at the start; without it, folder
					// tasks are skipped without a log entry.
					if (!canCheckFolders)
					{
						continue;
					}
					// The local folder is preferred, and the token-replaced remote folder is the
					// fallback.
					string versionFolder = localFolder;
					if (versionFolder == string.Empty)
					{
						versionFolder = remoteFolder;
					}
					try
					{
						// firstCheck turns false after the first folder check that does not throw,
						// so CheckInstalledVersion clears its cache file at most once per run.
						result = this.CheckInstalledVersion(versionFolder, firstCheck, ref packageName, ref localVersion, ref remoteVersion);
						firstCheck = false;
					}
					catch (Exception ex2)
					{
						logger.WriteEntry(StringTable.Get(1795886897) + ex2.Message + ex2.StackTrace, task, string.Empty);
						result = true;
					}
				}
				if (!result)
				{
					logger.WriteEntry(ref db, StringTable.Get(1795903867) + task + StringTable.Get(1795886873) + packageName + StringTable.Get(1795886952) + localVersion + StringTable.Get(1795886914) + remoteVersion, task, string.Empty);
					string processLimit = settings[1];
					// The instance check is skipped when settings[1] equals the compared value.
					// Otherwise settings[1] must parse as an int, or the task's catch logs the
					// error.
					if (processLimit != StringTable.Get(1795915097))
					{
						string processName = settings[2];
						processName = logger.ReplaceTokens(processName, ref db, task);
						if (logger.IsInstanceRunning(Convert.ToInt32(processLimit), processName))
						{
							logger.WriteEntry(ref db, StringTable.Get(1795903974) + task + StringTable.Get(1795903944), task, string.Empty);
							continue;
						}
					}
					registered = logger.IsProcessRunning(task, ref db);
					ReportWriter report = new ReportWriter(this.basePath);
					if (registered)
					{
						string limitMode = settings[3];
						int maxPlayers = Convert.ToInt32(settings[4]);
						int players = logger.GetPlayerCount(ref db, task);
						logger.WriteEntry(ref db, StringTable.Get(1795887010) + limitMode + StringTable.Get(1795886993) + maxPlayers.ToString() + StringTable.Get(1795887093) + players.ToString() + StringTable.Get(1795907989), task, string.Empty);
						// With the limit mode enabled and a positive maximum, the task is skipped
						// when the player count reaches the maximum or is reported as -1; each
						// case gets its own log entry.
						if (limitMode == StringTable.Get(1795915097) && maxPlayers > 0 && (players >= maxPlayers || players == -1))
						{
							if (players == -1)
							{
								logger.WriteEntry(ref db, StringTable.Get(1795887057) + task + StringTable.Get(1795886651), task, string.Empty);
							}
							else
							{
								logger.WriteEntry(ref db, StringTable.Get(1795887057) + task + StringTable.Get(1795886619), task, string.Empty);
							}
							continue;
						}
						logger.WriteEntry(ref db, StringTable.Get(1795886760) + task + StringTable.Get(1795886728), task, string.Empty);
						// A false result from KillProcess skips the task and logs the returned
						// message.
						result = logger.KillProcess(task, ref db, ref message, true, true, true, Logger.pending_action.update, false, false);
						if (!result)
						{
							logger.WriteEntry(ref db, StringTable.Get(1795886829) + message, task, string.Empty);
							continue;
						}
						Logger.ProcessState state = logger.GetProcessState(Convert.ToInt32(task), ref db, ref message);
						// If the process is left in pending_update, the update-started report is
						// sent and ProcessRunner2 is not started for this task here.
						if (state == Logger.ProcessState.pending_update)
						{
							logger.WriteEntry(ref db, StringTable.Get(1795944745), task, string.Empty);
							report.SendUpdateStarted(ref db, task);
							continue;
						}
					}
					string history = StringTable.Get(1795903527) + DateTime.UtcNow.ToString() + StringTable.Get(1795909419);
					ProcessRunner2 runner = new ProcessRunner2();
					result = runner.TryStart(task, false, ref db, ref message);
					if (result)
					{
						report.SendUpdateStarted(ref db, task);
						// The connection is dropped while ProcessRunner2 works and reopened before
						// the history is written. IsDone is polled once a second, and the wait has
						// no timeout.
						db.Disconnect();
						while (!runner.IsDone)
						{
							System.Threading.Thread.Sleep(1000);
						}
						db.Reconnect();
						// The history is built newest first: the finish stamp and separator, then
						// the start entry, then the runner output.
						history = StringTable.Get(1795903493) + DateTime.UtcNow.ToString() + StringTable.Get(1795909419) + history + runner.Output;
						logger.WriteEntry(ref db, StringTable.Get(1795903514) + task + StringTable.Get(1795903556) + DateTime.Now.ToString(), task, string.Empty);
						try
						{
							// A failed history write is swallowed, so the restart and the report
							// below still happen.
							db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795903563), history, StringTable.Get(1795911140), task);
						}
						catch
						{
						}
					}
					else
					{
						logger.WriteEntry(ref db, StringTable.Get(1795903579) + task + StringTable.Get(1795903675) + message, task, string.Empty);
					}
					// Only a process that was found registered before the update is started again,
					// whether or not the update succeeded.
					if (registered)
					{
						logger.StartServer(task, ref db);
					}
					report.SendUpdateReport(ref db, task, history.Replace(StringTable.Get(1795909419), StringTable.Get(1795903616)));
				}
			}
			catch (Exception ex3)
			{
				logger.WriteEntry(ref db, StringTable.Get(1795944816) + task + StringTable.Get(1795912493) + ex3.Message + ex3.StackTrace, task, string.Empty);
			}
		}
	}

	/// <summary>
	/// Returns false only when both version strings parse as ints and the installed one is smaller,
	/// for example 100 against 105. Every missing folder, manifest, key, tool, output or unparsable
	/// value returns true. packageId is set once a manifest is read, while the two version refs are
	/// set only after a remote version is found.
	/// </summary>
	private bool CheckInstalledVersion(string folder, bool clearCache, ref string packageId, ref string installedVersion, ref string availableVersion)
	{
		string toolPath = Path.Combine(this.basePath, StringTable.Get(1795888156));
		// The tool file name differs between Unix and other platforms, and the cache file sits in
		// a folder next to the tool.
		if (Environment.OSVersion.Platform == PlatformID.Unix)
		{
			toolPath = Path.Combine(toolPath, StringTable.Get(1795888367));
		}
		else
		{
			toolPath = Path.Combine(toolPath, StringTable.Get(1795888244));
		}
		string cachePath = Path.Combine(Path.GetDirectoryName(toolPath), StringTable.Get(1795944868));
		cachePath = Path.Combine(cachePath, StringTable.Get(1795944887));
		string arguments = StringTable.Get(1795944837);
		string packageFolder = folder;
		string manifestFolder = Path.Combine(packageFolder, StringTable.Get(1795944494));
		string manifestFile = string.Empty;
		string manifest = string.Empty;
		string versionKey = StringTable.Get(1795944510);
		string localVersion = string.Empty;
		string output = string.Empty;
		string remoteVersion = string.Empty;
		string sourceName = StringTable.Get(1795944462);
		Process process = new Process();
		if (Directory.Exists(Path.Combine(packageFolder, StringTable.Get(1795944494))))
		{
			string[] files = Directory.GetFiles(manifestFolder, StringTable.Get(1795944467));
			// When several files match, the last one enumerated that lacks the excluded substring
			// is used.
			foreach (string file in files)
			{
				if (!file.Contains(StringTable.Get(1795944554)))
				{
					manifestFile = file;
				}
			}
			if (string.IsNullOrEmpty(manifestFile))
			{
				return true;
			}
			TextReader reader = new StreamReader(manifestFile);
			manifest = reader.ReadToEnd();
			reader.Close();
			// The package id is the second-to-last piece of the full path split on '_' and '.';
			// for example "x_42.y" gives "42".
			string[] nameParts = manifestFile.Split(new char[]
			{
				'_',
				'.'
			});
			packageId = nameParts[nameParts.GetUpperBound(0) - 1];
			// The version is the text between the first two delimiter strings after the key. If
			// the key is absent, the task counts as current.
			int start = manifest.IndexOf(versionKey);
			if (start == -1)
			{
				return true;
			}
			start = manifest.IndexOf(StringTable.Get(1795889104), start + versionKey.Length + 1);
			int end = manifest.IndexOf(StringTable.Get(1795889104), start + 1);
			localVersion = manifest.Substring(start + 1, end - start - 1);
			if (localVersion == StringTable.Get(1795915097))
			{
				return true;
			}
			// When this key is present, its delimited value replaces the default sourceName used
			// to find the right block in the tool output.
			if (manifest.Contains(StringTable.Get(1795944575)))
			{
				start = manifest.IndexOf(StringTable.Get(1795944575));
				start = manifest.IndexOf(StringTable.Get(1795889104), start + 10);
				end = manifest.IndexOf(StringTable.Get(1795889104), start + 1);
				sourceName = manifest.Substring(start + 1, end - start - 1);
			}
			if (File.Exists(toolPath))
			{
				process.StartInfo.FileName = toolPath;
				process.StartInfo.Arguments = arguments.Replace(StringTable.Get(1795944527), packageId.Replace("\"", string.Empty));
				process.StartInfo.WorkingDirectory = Path.GetDirectoryName(toolPath);
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardInput = true;
				process.StartInfo.RedirectStandardError = true;
				process.OutputDataReceived += TaskRunner.OnOutputDataReceived;
				// The cache file is deleted only on the first check of a run, and a failed delete
				// is ignored.
				if (clearCache && File.Exists(cachePath))
				{
					try
					{
						File.Delete(cachePath);
					}
					catch
					{
					}
				}
				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// Lines arrive through OnOutputDataReceived into the static processOutput.
				// WaitForExit lets the asynchronous reads finish before the buffer is read and
				// cleared. Standard error is redirected and read but has no handler, so only
				// standard output is collected.
				while (!process.HasExited)
				{
					System.Threading.Thread.Sleep(100);
				}
				process.WaitForExit();
				process.Close();
				output = TaskRunner.processOutput;
				TaskRunner.processOutput = string.Empty;
				if (!string.IsNullOrEmpty(output))
				{
					// The search moves forward through a marker, then the delimited source name,
					// then the version key, then the delimited value after it. The value is taken
					// only if it is non-empty.
					start = output.IndexOf(StringTable.Get(1795944530));
					start = output.IndexOf(StringTable.Get(1795889104) + sourceName + StringTable.Get(1795889104), start + 1);
					start = output.IndexOf(StringTable.Get(1795944510), start + 1);
					start = output.IndexOf(StringTable.Get(1795889104), start + 9);
					end = output.IndexOf(StringTable.Get(1795889104), start + 1);
					if (start >= 0 && end - start - 1 > 0)
					{
						remoteVersion = output.Substring(start + 1, end - start - 1);
					}
					else
					{
						return true;
					}
					installedVersion = localVersion;
					availableVersion = remoteVersion;
					int installed;
					if (!int.TryParse(localVersion, out installed))
					{
						return true;
					}
					int available;
					if (!int.TryParse(remoteVersion, out available))
					{
						return true;
					}
					if (installed < available)
					{
						return false;
					}
					return true;
				}
				return true;
			}
		}
		return true;
	}

	/// <summary>
	/// Appends each non-null line plus a separator to the static buffer, which is shared by all
	/// TaskRunner instances until CheckInstalledVersion clears it.
	/// </summary>
	private static void OnOutputDataReceived(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
		{
			TaskRunner.processOutput = TaskRunner.processOutput + e.Data + StringTable.Get(1795909419);
		}
	}

	/// <summary>
	/// Looks for an earlier entry with the same name and version in the four cache lists, which
	/// share their indexes. On a hit it sets value and returns the stored result without opening
	/// path; otherwise ReadConfigXml reads the file and adds the entry.
	/// </summary>
	private bool CheckCachedConfig(string path, ref string value, string name, string version)
	{
		int index = -1;
		while ((index = this.cacheNames.IndexOf(name, index + 1)) > -1)
		{
			if (this.cacheVersions[index].ToString() == version)
			{
				value = this.cacheValues[index].ToString();
				return Convert.ToBoolean(this.cacheResults[index]);
			}
		}
		return this.ReadConfigXml(path, ref value, name, version);
	}

	/// <summary>
	/// Flattens the XML into lists of element names and text values. When an element's first child
	/// is itself an element, an empty value is added for the parent so that the two lists stay
	/// paired by index.
	/// </summary>
	private bool ReadConfigXml(string path, ref string value, string name, string version)
	{
		ArrayList elementNames = new ArrayList();
		ArrayList elementValues = new ArrayList();
		XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
		xmlReaderSettings.IgnoreComments = true;
		xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
		xmlReaderSettings.IgnoreProcessingInstructions = true;
		xmlReaderSettings.IgnoreWhitespace = true;
		XmlReader xmlReader = XmlReader.Create(path, xmlReaderSettings);
		while (xmlReader.Read())
		{
			if (xmlReader.IsStartElement() && !xmlReader.IsEmptyElement)
			{
				elementNames.Add(xmlReader.Name);
				xmlReader.Read();
				if (xmlReader.IsStartElement())
				{
					elementValues.Add(string.Empty);
					elementNames.Add(xmlReader.Name);
				}
				string content = xmlReader.ReadString();
				elementValues.Add(content);
			}
		}
		xmlReader.Close();
		xmlReader.Dispose();
		// value is set from this element if it exists; otherwise it keeps what the caller passed
		// in.
		int index = elementNames.IndexOf(StringTable.Get(1795944611));
		if (index > -1)
		{
			value = elementValues[index].ToString();
		}
		// The result is false only when the first flag element holds the compared value and a
		// second element exists with a different value. Every outcome is cached, including true
		// when the first flag is missing.
		index = elementNames.IndexOf(StringTable.Get(1795944634));
		if (index > -1 && elementValues[index].ToString() == StringTable.Get(1795944588))
		{
			index = elementNames.IndexOf(StringTable.Get(1795944595));
			if (index < 0 || elementValues[index].ToString() == StringTable.Get(1795944588))
			{
				this.cacheNames.Add(name);
				this.cacheResults.Add(true);
				this.cacheVersions.Add(version);
				this.cacheValues.Add(value);
				return true;
			}
			this.cacheNames.Add(name);
			this.cacheResults.Add(false);
			this.cacheVersions.Add(version);
			this.cacheValues.Add(value);
			return false;
		}
		else
		{
			this.cacheNames.Add(name);
			this.cacheResults.Add(true);
			this.cacheVersions.Add(version);
			this.cacheValues.Add(value);
			return true;
		}
	}

	private string basePath = string.Empty;

	/// <summary>
	/// These four lists are kept in step, so entry i in each describes one name and version pair.
	/// They belong to one TaskRunner instance and are only ever appended to.
	/// </summary>
	private ArrayList cacheNames = new ArrayList();

	private ArrayList cacheVersions = new ArrayList();

	private ArrayList cacheResults = new ArrayList();

	private ArrayList cacheValues = new ArrayList();

	private static string processOutput = string.Empty;
}
