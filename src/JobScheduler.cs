/*
 * Runs periodic maintenance over server entries kept in a database, with every method working
 * through the DatabaseConnector passed by ref and a fresh Logger built from configPath.
 * ProcessEntries polls active entries and stops those that fail too often or report too high a
 * value, then starts inactive ones, optionally running an updater, installing items and stopping
 * linked entries first. RunScheduledJobs, StopExpiredJobs and StartPendingJobs restart, stop or
 * hand off entries by clock slot, elapsed time or stored start time. SyncConfigFiles writes stored
 * values back into section-based files, and ScheduleRenewals mails reminders a week and a day
 * before a due day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

public sealed class JobScheduler
{
	/// <summary>
	/// Set once by the constructor and handed to every Logger and ReportWriter this class creates.
	/// </summary>
	private readonly string configPath;

	/// <summary>
	/// When true, extra progress lines are written; errors and state-changing events are logged
	/// whether or not it is set.
	/// </summary>
	public bool LogEnabled;

	public JobScheduler(string path)
	{
		configPath = path;
	}

	/// <summary>
	/// useFilter picks the query that embeds filterId; isStartup skips the update step and the
	/// saving of the start count, and adds a pause of startDelaySeconds after each successful
	/// start; notifyFlag is passed on to SendJobNotification.
	/// </summary>
	public void ProcessEntries(ref DatabaseConnector db, bool useFilter, string filterId, bool isStartup, bool notifyFlag, int startDelaySeconds)
	{
		Logger logger = new Logger(configPath);
		string[] entryIds;
		string overrideHost = string.Empty;
		if (useFilter)
		{
			// filterId is joined straight into the query text between two fixed table strings.
			entryIds = (string[])db.CustomQueryMulti(StringTable.Get(1795909690) + filterId + StringTable.Get(1795909759));
		}
		else
		{
			entryIds = (string[])db.CustomQueryMulti(StringTable.Get(1795909723));
		}
		// With no entries the method returns before the failure threshold is read from settings.
		if (entryIds.Length == 0)
		{
			if (LogEnabled)
			{
				logger.WriteEntry(ref db, StringTable.Get(1795909886), string.Empty, string.Empty);
			}
			return;
		}
		if (LogEnabled)
		{
			logger.WriteEntry(ref db, StringTable.Get(1795909842) + entryIds.Length.ToString(), string.Empty, string.Empty);
		}
		// Read once per call; int.Parse throws on a non-integer setting, which ends the whole pass
		// before any entry is handled.
		int maxFailures = int.Parse(db.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795910453)));
		foreach (string entryId in entryIds)
		{
			if (LogEnabled)
			{
				logger.WriteEntry(ref db, StringTable.Get(1795910401) + entryId, string.Empty, string.Empty);
			}
			// Entry row read by position; columns 1 to 27 are used below, and each column's
			// meaning is known only from how it is used here.
			string[] row = (string[])db.CustomQueryMulti(StringTable.Get(1795910426) + entryId);
			bool isActive = false;
			string stateError = string.Empty;
			// Running and the three pending states count as active; any other state leaves
			// isActive false, so the entry goes to the start path.
			Logger.ProcessState state = logger.GetProcessState(Convert.ToInt32(entryId), ref db, ref stateError);
			if (state == Logger.ProcessState.running || state == Logger.ProcessState.pending_update || state == Logger.ProcessState.pending_stop || state == Logger.ProcessState.pending_restart)
			{
				isActive = true;
			}
			if (LogEnabled)
			{
				logger.WriteEntry(ref db, StringTable.Get(1795910237) + state.ToString(), string.Empty, string.Empty);
			}
			// Entries in the updating state are skipped completely, including the start-count
			// handling at the end of the loop.
			if (state == Logger.ProcessState.updating)
			{
				continue;
			}
			string monitorFlag = row[1];
			// Cleared only when a failed query is counted below the threshold, so such an entry
			// does not get its start count lowered at the end of the loop.
			bool resetStartCount = true;
			// Only active entries whose column 1 matches the fixed flag are polled; other active
			// entries go straight to the start-count step.
			if (isActive && monitorFlag == StringTable.Get(1795914684))
			{
				int graceMinutes;
				int.TryParse(row[2], out graceMinutes);
				// Grace period after the time in column 3: with grace 5 and a time of 12:00 UTC, a
				// pass at 12:03 sees 12:05 > 12:03 and skips. An unparseable grace leaves 0 and
				// turns the check off.
				if (graceMinutes > 0 && logger.ParseDate(row[3]).AddMinutes(graceMinutes) > DateTime.UtcNow)
				{
					if (LogEnabled)
					{
						logger.WriteEntry(ref db, StringTable.Get(1795910316), entryId, string.Empty);
					}
					continue;
				}
				AppConfig query = new AppConfig
				{
					Enabled = true,
					Host = row[4],
					QueryType = row[5],
					QueryString = row[24]
				};
				query.QueryString = logger.ReplaceTokens(query.QueryString, ref db, entryId);
				// Column 6 replaces the host from column 4 unless it is empty or equals the fixed
				// table value.
				overrideHost = row[6];
				if (!string.IsNullOrEmpty(overrideHost) && overrideHost != StringTable.Get(1795915097))
				{
					query.Host = overrideHost;
				}
				try
				{
					// int.Parse throws on a bad port and lands in the catch, while Timeout and
					// Retries use TryParse and just stay 0 on bad text.
					query.GamePort = int.Parse(row[7]);
					query.QueryPort = int.Parse(row[8]);
					int.TryParse(row[25], out query.Timeout);
					int.TryParse(row[26], out query.Retries);
				}
				catch
				{
					// A bad port is logged, a field of the entry is updated, and the entry is
					// skipped for this pass.
					logger.WriteEntry(ref db, StringTable.Get(1795910377) + entryId + StringTable.Get(1795910361), entryId, string.Empty);
					db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911063), StringTable.Get(1795915097), StringTable.Get(1795911140), entryId);
					continue;
				}
				// An empty host after the override is treated like a bad port.
				if (query.Host == string.Empty)
				{
					logger.WriteEntry(ref db, StringTable.Get(1795910377) + entryId + StringTable.Get(1795911149), entryId, string.Empty);
					db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911063), StringTable.Get(1795915097), StringTable.Get(1795911140), entryId);
					continue;
				}
				try
				{
					query.Query();
					// A reply whose player and maximum fields both equal the same table value is
					// counted as no reply.
					if (query.Answered && query.Players == StringTable.Get(1795915097) && query.MaxPlayers == StringTable.Get(1795915097))
					{
						logger.WriteEntry(ref db, StringTable.Get(1795910662), entryId, string.Empty);
						query.Answered = false;
					}
				}
				catch (Exception ex)
				{
					logger.WriteEntry(ref db, StringTable.Get(1795910831) + ex.Message, entryId, string.Empty);
					// A thrown query counts as answered, so exceptions never add to the failure
					// count.
					query.Answered = true;
				}
				// Stored consecutive failure count; int.Parse throws if column 10 is not a number.
				int failCount = int.Parse(row[10]);
				if (!query.Answered)
				{
					failCount++;
					// With maxFailures 3 and a stored count of 2, this failure makes 3 and
					// triggers a stop; the stored count is reset before the stop is tried.
					if (failCount >= maxFailures)
					{
						string restartError = string.Empty;
						logger.WriteEntry(ref db, StringTable.Get(1795910809) + entryId + StringTable.Get(1795910902) + failCount.ToString() + StringTable.Get(1795910866), entryId, string.Empty);
						db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911478), StringTable.Get(1795915097), StringTable.Get(1795911140), entryId);
						bool stopped = logger.KillProcess(entryId, ref db, ref restartError, false, false, true, Logger.pending_action.nothing, true, false);
						if (!stopped)
						{
							logger.WriteEntry(ref db, StringTable.Get(1795911428) + restartError, entryId, string.Empty);
							// The stop failed, so the entry stays active and is not started again
							// in this pass.
							isActive = true;
						}
						else
						{
							// After a successful stop, isActive is false, so the same pass goes on
							// to the start path after a ten-second wait.
							isActive = false;
							db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911495), StringTable.Get(1795915097), StringTable.Get(1795911140), entryId);
							Thread.Sleep(10000);
						}
					}
					else
					{
						// Below the threshold, only the raised count is stored.
						db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911478), failCount.ToString(), StringTable.Get(1795911140), entryId);
						resetStartCount = false;
					}
				}
				else
				{
					if (failCount > 0)
					{
						// A good reply clears a nonzero stored failure count.
						db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911478), StringTable.Get(1795915097), StringTable.Get(1795911140), entryId);
					}
					string stopError = string.Empty;
					int currentValue;
					if (!int.TryParse(query.MaxPlayers, out currentValue))
					{
						// An unparseable maximum becomes 32000, so any positive limit below that
						// value is treated as exceeded.
						currentValue = 32000;
					}
					// Convert.ToInt16 throws if column 11 is outside the Int16 range or not a
					// number.
					int limitValue = Convert.ToInt16(row[11]);
					// With limit 20 and a reported 24, 24 > 20, so the entry is stopped and a
					// notice is sent; isActive stays true, so it is not restarted in this pass.
					if (limitValue > 0 && currentValue > limitValue)
					{
						logger.WriteEntry(ref db, StringTable.Get(1795910809) + entryId + StringTable.Get(1795911497) + limitValue.ToString() + StringTable.Get(1795911671) + currentValue.ToString(), entryId, string.Empty);
						if (!logger.KillProcess(entryId, ref db, ref stopError, false, false, true, Logger.pending_action.nothing, false, false))
						{
							logger.WriteEntry(ref db, StringTable.Get(1795911621) + entryId + StringTable.Get(1795911205) + stopError, entryId, string.Empty);
						}
						logger.SendSlotNotice(ref db, entryId, true, limitValue);
						isActive = true;
					}
				}
			}
			// Start counting only happens when column 12 is exactly 1; otherwise startCount stays
			// 0 and is never stored.
			int countStarts = int.Parse(row[12]);
			int startCount = 0;
			if (countStarts == 1)
			{
				startCount = int.Parse(row[13]);
			}
			if (!isActive)
			{
				startCount++;
				if (LogEnabled)
				{
					logger.WriteEntry(ref db, StringTable.Get(1795911219) + entryId, string.Empty, string.Empty);
				}
				bool canStart = true;
				string parentId = row[14];
				// If the parent entry from column 14 has the checked field at the table value,
				// this entry is flagged and not started.
				if (db.GetDataBasic(StringTable.Get(1795911177), StringTable.Get(1795911197), StringTable.Get(1795911140), parentId) == StringTable.Get(1795915097))
				{
					logger.WriteEntry(ref db, StringTable.Get(1795911279) + entryId, entryId, string.Empty);
					db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911495), StringTable.Get(1795914684), StringTable.Get(1795911140), entryId);
					canStart = false;
				}
				// The count is raised before this check: a stored 5 becomes 6 and blocks the
				// start, and the log shows 5; the flag field is set and the stored count cleared
				// in one update.
				if (canStart && countStarts == 1 && startCount > 5)
				{
					logger.WriteEntry(ref db, StringTable.Get(1795910809) + entryId + StringTable.Get(1795911311) + (startCount - 1).ToString() + StringTable.Get(1795911395), entryId, string.Empty);
					canStart = false;
					db.UpdateMultiData(StringTable.Get(1795911045), new string[2]
					{
						StringTable.Get(1795911495),
						StringTable.Get(1795903852)
					}, new string[2]
					{
						StringTable.Get(1795914684),
						StringTable.Get(1795915097)
					}, StringTable.Get(1795911140), entryId);
				}
				if (canStart)
				{
					string updateFlag = row[15];
					// The updater only runs outside startup and when column 15 matches the flag.
					if (!isStartup && updateFlag == StringTable.Get(1795914684))
					{
						logger.WriteEntry(ref db, StringTable.Get(1795903867) + entryId + StringTable.Get(1795903907), entryId, string.Empty);
						string updateSetting = db.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795903894), StringTable.Get(1795911140), entryId);
						if (updateSetting != StringTable.Get(1795915097))
						{
							string updateCommand = row[16];
							updateCommand = logger.ReplaceTokens(updateCommand, ref db, entryId);
							if (state == Logger.ProcessState.updating)
							{
								logger.WriteEntry(ref db, StringTable.Get(1795903974) + entryId + StringTable.Get(1795903944), entryId, string.Empty);
							}
						}
						string runError = string.Empty;
						string updateLog = StringTable.Get(1795903527) + DateTime.UtcNow.ToString() + StringTable.Get(1795909419);
						ReportWriter report = new ReportWriter(configPath);
						report.SendUpdateStarted(ref db, entryId);
						// The flag field is set before the updater starts and cleared after it
						// finishes, so other readers can see an update is in progress.
						db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911495), StringTable.Get(1795914684), StringTable.Get(1795911140), entryId);
						ProcessRunner2 runner = new ProcessRunner2();
						bool started = runner.TryStart(entryId, false, ref db, ref runError);
						if (started)
						{
							// The connection is released during the wait, which polls once a
							// second with no timeout, and is reopened before any further database
							// call.
							db.Disconnect();
							while (!runner.IsDone)
							{
								Thread.Sleep(1000);
							}
							db.Reconnect();
							db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795911495), StringTable.Get(1795915097), StringTable.Get(1795911140), entryId);
							// The finish time is put before the start line and the runner output
							// is appended; the separator is later swapped for the report.
							updateLog = StringTable.Get(1795903493) + DateTime.UtcNow.ToString() + StringTable.Get(1795909419) + updateLog + runner.Output;
							logger.WriteEntry(ref db, StringTable.Get(1795903514) + entryId + StringTable.Get(1795903556) + DateTime.Now.ToString(), entryId, string.Empty);
							try
							{
								// A failure to store the update log is ignored so the start can
								// still go ahead.
								db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795903563), updateLog, StringTable.Get(1795911140), entryId);
							}
							catch
							{
							}
						}
						else
						{
							logger.WriteEntry(ref db, StringTable.Get(1795903579) + entryId + StringTable.Get(1795903675) + runError, entryId, string.Empty);
						}
						// The report is sent whether or not the updater started.
						report.SendUpdateReport(ref db, entryId, updateLog.Replace(StringTable.Get(1795909419), StringTable.Get(1795903616)));
					}
					logger.WriteEntry(ref db, StringTable.Get(1795910809) + entryId + StringTable.Get(1795903639), entryId, string.Empty);
					// Item ids in column 27 are comma separated with empty parts dropped; on
					// non-Unix platforms Convert.ToInt32 throws on an id that is not numeric.
					if (row[22] == StringTable.Get(1795914684) && !string.IsNullOrEmpty(row[27]))
					{
						string[] itemIds = row[27].Split(new char[1]
						{
							','
						}, StringSplitOptions.RemoveEmptyEntries);
						foreach (string itemId in itemIds)
						{
							if (Environment.OSVersion.Platform != PlatformID.Unix)
							{
								logger.InstallWorkshopItem(Convert.ToInt32(itemId), Convert.ToInt32(entryId));
							}
							else
							{
								logger.InstallWorkshopItemUnix(itemId, entryId);
							}
						}
					}
					// Linked entries found through entryId and filterId are stopped before this
					// entry starts; a failed stop is logged and the start still goes ahead.
					if (row[21] == StringTable.Get(1795914684))
					{
						string[] linkedIds = db.GetMultiData(StringTable.Get(1795911045), StringTable.Get(1795911140), StringTable.Get(1795903730), entryId, StringTable.Get(1795903737), filterId, string.Empty, false, 0);
						foreach (string linkedId in linkedIds)
						{
							string linkedError = string.Empty;
							logger.WriteEntry(ref db, StringTable.Get(1795903690) + linkedId + StringTable.Get(1795904311) + entryId + StringTable.Get(1795904257), entryId.ToString(), string.Empty);
							if (!logger.KillProcess(linkedId, ref db, ref linkedError, false, false, true, Logger.pending_action.nothing, false, false))
							{
								logger.WriteEntry(ref db, StringTable.Get(1795904362) + linkedId + StringTable.Get(1795911205) + linkedError, entryId.ToString(), string.Empty);
							}
						}
					}
					bool startedOk = logger.StartServer(entryId, ref db);
					// The raised start count is saved only outside startup.
					if (!isStartup && countStarts == 1)
					{
						db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795903852), startCount.ToString(), StringTable.Get(1795911140), entryId);
					}
					if (startedOk & !isStartup && row[17] == StringTable.Get(1795914684))
					{
						SendJobNotification(ref db, entryId, notifyFlag);
					}
					// On startup, each successful start blocks the loop for startDelaySeconds
					// before the next entry.
					if (isStartup && startedOk)
					{
						Thread.Sleep(startDelaySeconds * 1000);
					}
				}
				// Started or blocked entries skip the start-count decrement below.
				continue;
			}
			// An active entry that passed its checks lowers its stored start count by one per
			// pass, for example 3 to 2, and never below 0.
			if (resetStartCount && countStarts == 1 && startCount > 0)
			{
				startCount--;
				db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795903852), startCount.ToString(), StringTable.Get(1795911140), entryId);
			}
			if (LogEnabled)
			{
				logger.WriteEntry(ref db, StringTable.Get(1795904338), string.Empty, string.Empty);
			}
		}
	}

	/// <summary>
	/// For each file id, compares two stored values with the values under a fixed section of the
	/// file; on a difference it stops the entry's process, keeps a backup and writes the changed
	/// content.
	/// </summary>
	public void SyncConfigFiles(ref DatabaseConnector db)
	{
		Logger logger = new Logger(configPath);
		string[] fileIds = db.GetMultiDataBasic(StringTable.Get(1795904430), StringTable.Get(1795911140), string.Empty, string.Empty);
		if (fileIds.Length == 0)
		{
			logger.WriteEntry(ref db, StringTable.Get(1795904432), string.Empty, string.Empty);
			return;
		}
		for (int i = 0; i < fileIds.Length; i++)
		{
			string content = string.Empty;
			bool changed = false;
			string displayName = string.Empty;
			string filePath = db.GetDataBasic(StringTable.Get(1795904430), StringTable.Get(1795904395), StringTable.Get(1795911140), fileIds[i]);
			string storedFirst = db.GetDataBasic(StringTable.Get(1795904430), StringTable.Get(1795904401), StringTable.Get(1795911140), fileIds[i]);
			string storedSecond = db.GetDataBasic(StringTable.Get(1795904430), StringTable.Get(1795904484), StringTable.Get(1795911140), fileIds[i]);
			string entryId = fileIds[i];
			// Each call reopens the file; StreamReader throws if the path does not exist.
			string fileFirst = ReadSectionValue(filePath, StringTable.Get(1795904490), StringTable.Get(1795904449));
			string fileSecond = ReadSectionValue(filePath, StringTable.Get(1795904490), StringTable.Get(1795904036));
			if (storedFirst != fileFirst || storedSecond != fileSecond)
			{
				changed = true;
				TextReader textReader = new StreamReader(filePath);
				content = textReader.ReadToEnd();
				textReader.Close();
				displayName = db.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795904056), StringTable.Get(1795911140), entryId);
				Logger nameLogger = new Logger(configPath);
				displayName = nameLogger.ReplaceTokens(displayName, ref db, entryId);
				logger.WriteEntry(ref db, StringTable.Get(1795904023) + displayName + StringTable.Get(1795908015), string.Empty, string.Empty);
			}
			// These replacements only take effect when changed is true, because each condition
			// implies the one above; the key prefix is kept and only the value after it is
			// swapped.
			if (storedFirst != fileFirst)
			{
				content = ReplaceInSection(content, StringTable.Get(1795904112) + fileFirst, StringTable.Get(1795904112) + storedFirst, StringTable.Get(1795904490));
			}
			if (storedSecond != fileSecond)
			{
				content = ReplaceInSection(content, StringTable.Get(1795904084) + fileSecond, StringTable.Get(1795904084) + storedSecond, StringTable.Get(1795904490));
			}
			if (!changed)
			{
				continue;
			}
			if (logger.IsProcessRunning(entryId, ref db))
			{
				// The process is found by the id stored for the entry and is awaited so the file
				// is no longer in use before it is moved.
				Process process = Process.GetProcessById(Convert.ToInt32(db.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795904169), StringTable.Get(1795911140), entryId)));
				logger.WriteEntry(ref db, StringTable.Get(1795904191) + displayName, string.Empty, string.Empty);
				process.Kill();
				process.WaitForExit();
			}
			if (File.Exists(filePath))
			{
				// Any earlier backup is deleted so that File.Move, which fails when the target
				// exists, can rename the current file.
				if (File.Exists(filePath + StringTable.Get(1795904143)))
				{
					File.Delete(filePath + StringTable.Get(1795904143));
				}
				File.Move(filePath, filePath + StringTable.Get(1795904143));
			}
			// The original was moved away, so opening in append mode creates a new file holding
			// only the new content.
			TextWriter textWriter = new StreamWriter(filePath, append: true);
			textWriter.Write(content);
			textWriter.Close();
			logger.WriteEntry(ref db, StringTable.Get(1795904146), string.Empty, string.Empty);
		}
	}

	/// <summary>
	/// A line starting with "[" switches section, and it only matches when the whole line equals
	/// section. Inside it, the first line starting with "key=" returns the rest of that line:
	/// section "[S]", key "a", line "a=5" gives "5". Returns empty when no line matches.
	/// </summary>
	private string ReadSectionValue(string filePath, string section, string key)
	{
		TextReader textReader = new StreamReader(filePath);
		string line = string.Empty;
		bool inSection = false;
		while ((line = textReader.ReadLine()) != null)
		{
			if (line.StartsWith("["))
			{
				inSection = line == section;
			}
			if (inSection && line.StartsWith(key + "="))
			{
				textReader.Close();
				return line.Substring(key.Length + 1, line.Length - key.Length - 1);
			}
		}
		textReader.Close();
		return string.Empty;
	}

	/// <summary>
	/// Finds the first occurrence of section, then the first oldValue after it, and accepts that
	/// match only if it lies before the next line starting with "["; that one occurrence is
	/// replaced by newValue.
	/// </summary>
	private string ReplaceInSection(string content, string oldValue, string newValue, string section)
	{
		int sectionIndex = content.IndexOf(section);
		int valueIndex = content.IndexOf(oldValue, sectionIndex);
		int sectionEnd = content.IndexOf("\n[", sectionIndex);
		valueIndex = (sectionEnd < 0 || valueIndex < sectionEnd) ? valueIndex : -1;
		string result = content.Substring(0, valueIndex);
		result += newValue;
		return result + content.Substring(valueIndex + oldValue.Length);
	}

	public void ScheduleRenewals(ref DatabaseConnector db)
	{
		// Settings row: column 0 is the sender, 1 the body template and 2 the subject, shared by
		// every mail in this pass.
		string[] settings = (string[])db.CustomQueryMulti(StringTable.Get(1795904224));
		string subject = settings[2];
		string bodyTemplate = settings[1];
		string sender = settings[0];
		string contactId = string.Empty;
		object dueDay = string.Empty;
		DateTime lastDay = default(DateTime);
		string recipient = string.Empty;
		string itemName = string.Empty;
		string dayMonth = string.Empty;
		string monthDay = string.Empty;
		Logger logger = new Logger(configPath);
		string mailError = string.Empty;
		// Ids of entries whose checked field equals the fixed table value.
		object[] renewalIds = db.GetMultiDataBasic(StringTable.Get(1795911045), StringTable.Get(1795911140), StringTable.Get(1795904877), StringTable.Get(1795915097));
		foreach (object renewalId in renewalIds)
		{
			lastDay = new DateTime(1990, 1, 1, 1, 1, 1);
			string[] item = (string[])db.CustomQueryMulti(StringTable.Get(1795904892) + renewalId);
			dueDay = item[2];
			contactId = item[3];
			string[] contact = (string[])db.CustomQueryMulti(StringTable.Get(1795904899) + contactId);
			recipient = contact[0];
			// When the contact's column 2 does not match the flag, the due day is replaced by the
			// same fallback value used for unparseable days.
			if (contact[2] != StringTable.Get(1795914684))
			{
				dueDay = StringTable.Get(1795915097);
			}
			try
			{
				// Only a parse test: a day that is not an Int16 is logged and replaced by the
				// fallback.
				Convert.ToInt16(dueDay);
			}
			catch
			{
				dueDay = StringTable.Get(1795915097);
				logger.WriteEntry(ref db, StringTable.Get(1795910809) + renewalId + StringTable.Get(1795905018), renewalId.ToString(), string.Empty);
			}
			if (Convert.ToInt16(dueDay) > 0)
			{
				// Last day of this month, found as the first of next month minus one day, with
				// December rolling into January of the next year; in a 28-day February a due day
				// of 31 is clamped to 28.
				lastDay = ((DateTime.Now.Month != 12) ? new DateTime(DateTime.Now.Year, DateTime.Now.Month + 1, 1) : new DateTime(DateTime.Now.Year + 1, 1, 1));
				lastDay = lastDay.AddDays(-1.0);
				if (lastDay.Day < Convert.ToInt16(dueDay))
				{
					dueDay = lastDay.Day.ToString();
				}
				ReportWriter writer = new ReportWriter(configPath);
				itemName = item[0];
				string description = item[1];
				Logger descriptionLogger = new Logger(configPath);
				description = descriptionLogger.ReplaceTokens(description, ref db, renewalId.ToString());
				// The date seven days ahead, in month-day and day-month order joined by a fixed
				// separator, for the template placeholders.
				monthDay = (DateTime.Now.AddDays(7.0).Month.ToString() + StringTable.Get(1795912110) + DateTime.Now.AddDays(7.0).Day);
				dayMonth = (DateTime.Now.AddDays(7.0).Day.ToString() + StringTable.Get(1795912110) + DateTime.Now.AddDays(7.0).Month);
				// Mails a week ahead when the day seven days from now equals the due day: on the
				// 24th of a 31-day month, a due day of 31 matches.
				if (DateTime.Now.AddDays(7.0).Day == Convert.ToInt16(dueDay))
				{
					string weekBody = bodyTemplate.Replace(StringTable.Get(1795904626), monthDay);
					weekBody = weekBody.Replace(StringTable.Get(1795904578), dayMonth);
					weekBody = weekBody.Replace(StringTable.Get(1795904606), itemName);
					weekBody = weekBody.Replace(StringTable.Get(1795904680), description);
					weekBody = weekBody.Replace(StringTable.Get(1795904647), renewalId.ToString());
					writer.SendMail(ref db, recipient, sender, subject, weekBody, ref mailError);
				}
				// The day-before mail uses the same template with both date placeholders filled
				// with a fixed text instead of a date.
				if (DateTime.Now.AddDays(1.0).Day == Convert.ToInt16(dueDay))
				{
					string dayBody = bodyTemplate.Replace(StringTable.Get(1795904626), StringTable.Get(1795904650));
					dayBody = dayBody.Replace(StringTable.Get(1795904578), StringTable.Get(1795904650));
					dayBody = dayBody.Replace(StringTable.Get(1795904606), itemName);
					dayBody = dayBody.Replace(StringTable.Get(1795904680), description);
					dayBody = dayBody.Replace(StringTable.Get(1795904647), renewalId.ToString());
					writer.SendMail(ref db, recipient, sender, subject, dayBody, ref mailError);
				}
			}
		}
	}

	public void RunScheduledJobs(ref DatabaseConnector db, bool useFilter, string filterId)
	{
		Logger logger = new Logger(configPath);
		string error = string.Empty;
		// Both parts are read from UTC, while the expiry and retention cutoffs below use local
		// time.
		int minute = DateTime.UtcNow.Minute;
		int hour = DateTime.UtcNow.Hour;
		int slot = 0;
		// Floors the minute to its ten-minute slot: minute 37 gives 30, minute 59 gives 50.
		if (minute >= 0 && minute < 10)
		{
			slot = 0;
		}
		if (minute >= 10 && minute < 20)
		{
			slot = 10;
		}
		if (minute >= 20 && minute < 30)
		{
			slot = 20;
		}
		if (minute >= 30 && minute < 40)
		{
			slot = 30;
		}
		if (minute >= 40 && minute < 50)
		{
			slot = 40;
		}
		if (minute >= 50 && minute <= 59)
		{
			slot = 50;
		}
		// Housekeeping runs only in the first slot of UTC hour 0: entries expired before now are
		// stopped and flagged, then, if retention is positive, entries older than now minus that
		// many days are stopped and deleted.
		if (minute < 10 && hour == 0)
		{
			// The cutoff timestamp is cast to int before being joined into the query.
			object[] expiredIds = db.CustomQueryMulti(StringTable.Get(1795904669) + filterId + StringTable.Get(1795904704) + ((int)logger.GetTimestamp(DateTime.Now)));
			logger.WriteEntry(ref db, StringTable.Get(1795905285) + expiredIds.Length + StringTable.Get(1795905302), string.Empty, string.Empty);
			foreach (string expiredId in expiredIds)
			{
				if (logger.IsProcessRunning(expiredId, ref db))
				{
					logger.KillProcess(expiredId, ref db, ref error, true, false, true, Logger.pending_action.nothing, false, true);
				}
				db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795904877), StringTable.Get(1795914684), StringTable.Get(1795911140), expiredId);
				logger.WriteEntry(ref db, StringTable.Get(1795905404) + expiredId, expiredId, string.Empty);
			}
			string retentionSetting = db.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795905363));
			int retentionDays = 0;
			// A missing or non-numeric retention setting means 0, which skips the deletion step.
			if (!int.TryParse(retentionSetting, out retentionDays))
			{
				retentionDays = 0;
			}
			if (retentionDays > 0)
			{
				expiredIds = db.CustomQueryMulti(StringTable.Get(1795904669) + filterId + StringTable.Get(1795905455) + ((int)logger.GetTimestamp(DateTime.Now.AddDays(-retentionDays))));
				logger.WriteEntry(ref db, StringTable.Get(1795905285) + expiredIds.Length + StringTable.Get(1795905504), string.Empty, string.Empty);
				foreach (string removeId in expiredIds)
				{
					// These log lines use the overload that takes no connector.
					logger.WriteEntry(StringTable.Get(1795905480) + removeId + StringTable.Get(1795905058), string.Empty, string.Empty);
					if (logger.IsProcessRunning(removeId, ref db))
					{
						logger.KillProcess(removeId, ref db, ref error, true, false, true, Logger.pending_action.nothing, false, true);
					}
					error = string.Empty;
					if (logger.DeleteServer(ref db, removeId, ref error))
					{
						logger.WriteEntry(StringTable.Get(1795910809) + removeId + StringTable.Get(1795905084), string.Empty, string.Empty);
					}
					else
					{
						logger.WriteEntry(StringTable.Get(1795910809) + removeId + StringTable.Get(1795905043) + error, string.Empty, string.Empty);
					}
				}
			}
		}
		object[] jobIds;
		if (useFilter)
		{
			jobIds = db.CustomQueryMulti(StringTable.Get(1795905136) + filterId + StringTable.Get(1795905171) + slot.ToString());
		}
		else
		{
			jobIds = db.CustomQueryMulti(StringTable.Get(1795905273) + slot.ToString());
		}
		foreach (string jobId in jobIds)
		{
			string[] job = (string[])db.CustomQueryMulti(StringTable.Get(1795905860) + jobId);
			string startHour = job[0];
			string intervalHours = job[1];
			// A job runs when the UTC hour equals its start hour, or when the interval is positive
			// and the hour difference divides evenly: start 2 with interval 6 runs at 14 (12 % 6 =
			// 0) but not at 13.
			if (DateTime.UtcNow.Hour.ToString() != startHour && (Convert.ToInt16(intervalHours) <= 0 || (DateTime.UtcNow.Hour - Convert.ToInt16(startHour)) % Convert.ToInt16(intervalHours) != 0))
			{
				continue;
			}
			// Skips a job that last ran within 11 minutes, so a job cannot fire twice in one
			// ten-minute slot: a last run at 12:05 seen at 12:14 gives 12:03 < 12:05, so it is
			// skipped.
			if (DateTime.UtcNow.AddMinutes(-11.0) < logger.ParseDate(job[2]))
			{
				logger.WriteEntry(ref db, StringTable.Get(1795905556) + jobId, jobId, string.Empty);
				continue;
			}
			Logger.ProcessState state = logger.GetProcessState(Convert.ToInt32(jobId), ref db, ref error);
			// Only entries that are running are restarted or stopped here.
			if (state != Logger.ProcessState.running)
			{
				continue;
			}
			string dayOfWeek = string.Empty;
			// Unless column 3 equals a fixed table value, it is read as a DayOfWeek number (0 is
			// Sunday) and must match the current UTC day.
			if ((dayOfWeek = job[3]) != StringTable.Get(1795905625) && (DayOfWeek)Convert.ToInt16(dayOfWeek) != DateTime.UtcNow.DayOfWeek)
			{
				continue;
			}
			int maxCount = 0;
			// With a positive maximum in column 4 and column 9 not matching the table value, a
			// count at or above the maximum, or -1, postpones the action and flags the entry.
			if ((maxCount = Convert.ToInt32(job[4])) > 0 && job[9] != StringTable.Get(1795905697))
			{
				int currentCount = logger.GetPlayerCount(ref db, jobId);
				if (maxCount <= currentCount || currentCount == -1)
				{
					if (currentCount >= 0)
					{
						logger.WriteEntry(ref db, StringTable.Get(1795905716) + jobId + StringTable.Get(1795905691), jobId, string.Empty);
					}
					else
					{
						logger.WriteEntry(ref db, StringTable.Get(1795905716) + jobId + StringTable.Get(1795906421), jobId, string.Empty);
					}
					db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795906461), StringTable.Get(1795914684), StringTable.Get(1795911140), jobId);
					continue;
				}
			}
			// The run time is stored before acting, which feeds the 11-minute check on later
			// passes.
			db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795906548), logger.GetTimestamp().ToString(), StringTable.Get(1795911140), jobId);
			bool done = false;
			// Column 8 picks a restart when it equals the table value and a stop otherwise.
			if (job[8] == StringTable.Get(1795915097))
			{
				logger.WriteEntry(ref db, StringTable.Get(1795906498) + jobId, jobId, string.Empty);
				done = logger.RestartProcess(jobId, ref db, ref error, false);
			}
			else
			{
				logger.WriteEntry(ref db, StringTable.Get(1795906100) + jobId, jobId, string.Empty);
				done = logger.StopProcess(jobId, ref db, ref error);
			}
			// Only a failure that returned error text is logged.
			if (!done && error != string.Empty)
			{
				logger.WriteEntry(ref db, StringTable.Get(1795906154) + error, jobId, string.Empty);
			}
		}
	}

	/// <summary>
	/// Handles the stop list before the timed list; the same error variable is shared by both loops
	/// and is cleared before each restart or stop.
	/// </summary>
	public void StopExpiredJobs(ref DatabaseConnector db, bool useFilter, string filterId)
	{
		Logger logger = new Logger(configPath);
		string error = string.Empty;
		object[] timedIds;
		object[] stopIds;
		if (useFilter)
		{
			timedIds = db.CustomQueryMulti(StringTable.Get(1795906125) + filterId + StringTable.Get(1795906197));
			stopIds = db.CustomQueryMulti(StringTable.Get(1795906125) + filterId + StringTable.Get(1795906243));
		}
		else
		{
			timedIds = db.CustomQueryMulti(StringTable.Get(1795906853));
			stopIds = db.CustomQueryMulti(StringTable.Get(1795906896));
		}
		foreach (string stopId in stopIds)
		{
			Logger.ProcessState state = logger.GetProcessState(Convert.ToInt32(stopId), ref db, ref error);
			if (state == Logger.ProcessState.running)
			{
				int maxCount = 0;
				// Same count rule as the scheduled jobs, but a skip here flags nothing and logs a
				// count at or above the limit only when LogEnabled is set.
				if ((maxCount = Convert.ToInt32(db.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795907056), StringTable.Get(1795911140), stopId))) > 0)
				{
					int currentCount = logger.GetPlayerCount(ref db, stopId);
					if (maxCount <= currentCount || currentCount == -1)
					{
						if (currentCount >= 0)
						{
							if (LogEnabled)
							{
								logger.WriteEntry(ref db, StringTable.Get(1795907016) + stopId + StringTable.Get(1795906620), stopId, string.Empty);
							}
						}
						else
						{
							logger.WriteEntry(ref db, StringTable.Get(1795906716) + stopId + StringTable.Get(1795906767), stopId, string.Empty);
						}
						continue;
					}
				}
				logger.WriteEntry(ref db, StringTable.Get(1795907385) + stopId, stopId, string.Empty);
				// The flag is cleared and the action time stored before the restart or stop is
				// tried.
				db.UpdateMultiData(StringTable.Get(1795911045), new string[2]
				{
					StringTable.Get(1795906461),
					StringTable.Get(1795906548)
				}, new string[2]
				{
					StringTable.Get(1795915097),
					logger.GetTimestamp().ToString()
				}, StringTable.Get(1795911140), stopId);
				error = string.Empty;
				if (db.GetDataBasic(StringTable.Get(1795911045), StringTable.Get(1795907444), StringTable.Get(1795911140), stopId) == StringTable.Get(1795915097))
				{
					if (!logger.RestartProcess(stopId, ref db, ref error, false))
					{
						logger.WriteEntry(ref db, StringTable.Get(1795907404) + stopId + StringTable.Get(1795903675) + error, stopId, string.Empty);
					}
				}
				else if (!logger.StopProcess(stopId, ref db, ref error))
				{
					logger.WriteEntry(ref db, StringTable.Get(1795907509) + stopId + StringTable.Get(1795903675) + error, stopId, string.Empty);
				}
			}
		}
		foreach (string timedId in timedIds)
		{
			string[] job = (string[])db.CustomQueryMulti(StringTable.Get(1795907574) + timedId);
			Logger.ProcessState timedState = logger.GetProcessState(Convert.ToInt32(timedId), ref db, ref error);
			// Acts only on running entries whose start time in column 3 plus the minutes in column
			// 4 is already past: 10:00 plus 90 minutes is 11:30, which is earlier than 11:31, so
			// an 11:31 pass acts.
			if (timedState != Logger.ProcessState.running || !(logger.ParseDate(job[3]).AddMinutes(Convert.ToInt32(job[4])) < DateTime.UtcNow))
			{
				continue;
			}
			int maxCount = 0;
			if ((maxCount = Convert.ToInt32(job[5])) > 0 && job[7] != StringTable.Get(1795905697))
			{
				int currentCount = logger.GetPlayerCount(ref db, timedId);
				if (maxCount <= currentCount || currentCount == -1)
				{
					if (currentCount >= 0)
					{
						logger.WriteEntry(ref db, StringTable.Get(1795907237) + job[4] + StringTable.Get(1795907201) + timedId + StringTable.Get(1795905691), timedId, string.Empty);
					}
					else
					{
						logger.WriteEntry(ref db, StringTable.Get(1795907237) + job[4] + StringTable.Get(1795907201) + timedId + StringTable.Get(1795906421), timedId, string.Empty);
					}
					// A skip caused by the count flags the entry, as in RunScheduledJobs.
					db.UpdateDataDefault(StringTable.Get(1795911045), StringTable.Get(1795906461), StringTable.Get(1795914684), StringTable.Get(1795911140), timedId);
					continue;
				}
			}
			logger.WriteEntry(ref db, StringTable.Get(1795907306) + timedId + StringTable.Get(1795907280) + job[4] + StringTable.Get(1795899652), timedId, string.Empty);
			db.UpdateMultiData(StringTable.Get(1795911045), new string[1]
			{
				StringTable.Get(1795906461)
			}, new string[1]
			{
				StringTable.Get(1795915097)
			}, StringTable.Get(1795911140), timedId);
			error = string.Empty;
			if (job[6] == StringTable.Get(1795915097))
			{
				if (!logger.RestartProcess(timedId, ref db, ref error, false))
				{
					logger.WriteEntry(ref db, StringTable.Get(1795899668) + timedId + StringTable.Get(1795903675) + error, timedId, string.Empty);
				}
			}
			else if (!logger.StopProcess(timedId, ref db, ref error))
			{
				logger.WriteEntry(ref db, StringTable.Get(1795907509) + timedId + StringTable.Get(1795903675) + error, timedId, string.Empty);
			}
		}
	}

	/// <summary>
	/// The query returns a flat array with ten values per entry, so entry k starts at index 10k: 20
	/// values give entries at 0 and 10.
	/// </summary>
	public void StartPendingJobs(ref DatabaseConnector db, bool useFilter, string filterId)
	{
		Logger logger = new Logger(configPath);
		int stride = 10;
		object[] rows;
		if (useFilter)
		{
			rows = db.CustomQueryMulti(StringTable.Get(1795899712) + filterId + StringTable.Get(1795899422));
		}
		else
		{
			rows = db.CustomQueryMulti(StringTable.Get(1795899466));
		}
		if (rows.GetLength(0) == 0)
		{
			return;
		}
		for (int i = 0; i < rows.GetLength(0); i += stride)
		{
			// Column i+1 holds the start time and is compared against the Logger's current
			// timestamp.
			long startTicks = Convert.ToInt64(rows[i + 1]);
			double now = logger.GetTimestamp();
			double remaining = (double)startTicks - now;
			// A start time already reached resets four fields of the entry and starts no thread.
			if (remaining <= 0.0)
			{
				string[] names = new string[4]
				{
					StringTable.Get(1795900234),
					StringTable.Get(1795900322),
					StringTable.Get(1795911495),
					StringTable.Get(1795900350)
				};
				string[] values = new string[4]
				{
					StringTable.Get(1795915097),
					StringTable.Get(1795915097),
					StringTable.Get(1795915097),
					StringTable.Get(1795915097)
				};
				db.UpdateMultiData(StringTable.Get(1795911045), names, values, StringTable.Get(1795911140), rows[i].ToString());
				logger.WriteEntry(ref db, StringTable.Get(1795900299), rows[i].ToString(), string.Empty);
				continue;
			}
			List<string> messages = new List<string>();
			// Warning messages are loaded only when column i+5 matches the flag.
			if (rows[i + 5].ToString() == StringTable.Get(1795914684))
			{
				logger.LoadWarningMessages(Convert.ToUInt32(rows[i + 6]), Convert.ToInt32(rows[i]), ref messages);
			}
			// The agent gets the connection string and type instead of the shared connector, so
			// its thread can open its own connection.
			ResourceAgent agent = new ResourceAgent
			{
				connectionString = db.connectionString,
				databaseType = db.databaseType,
				serverId = rows[i].ToString(),
				userName = rows[i + 2].ToString(),
				startTicks = startTicks,
				password = rows[i + 4].ToString(),
				retryCount = Convert.ToInt16(rows[i + 3]),
				messages = messages,
				defaultSection = rows[i + 7].ToString(),
				fallbackMessage = rows[i + 8].ToString(),
				maxWaitSeconds = Convert.ToInt32(rows[i + 9])
			};
			// Background threads are not joined and will not keep the process alive at exit; this
			// method returns without waiting for them.
			Thread thread = new Thread(agent.RunSafely)
			{
				IsBackground = true
			};
			thread.Start();
			logger.WriteEntry(ref db, StringTable.Get(1795899937) + rows[i].ToString(), rows[i].ToString(), string.Empty);
		}
	}

	public void ReservedHook(ref DatabaseConnector db, bool useFilter, string filterId)
	{
	}

	/// <summary>
	/// Fills a settings template with the entry owner's name, the token-replaced message from the
	/// entry and the current local time, then mails it to the owner's address; any exception from
	/// sending is logged against the entry instead of being thrown.
	/// </summary>
	private void SendJobNotification(ref DatabaseConnector db, string entryId, bool notifyFlag)
	{
		DateTime now = DateTime.Now;
		string[] array = (string[])db.CustomQueryMulti(StringTable.Get(1795899928) + entryId);
		string userId = array[0];
		string message_text = array[1];
		string[] contact = (string[])db.CustomQueryMulti(StringTable.Get(1795899987) + userId);
		string email = contact[0];
		string userName = contact[1];
		Logger logger = new Logger(configPath);
		message_text = logger.ReplaceTokens(message_text, ref db, entryId);
		string body = db.GetDataBasic(StringTable.Get(1795914709), StringTable.Get(1795914278), StringTable.Get(1795914293), StringTable.Get(1795900037));
		body = body.Replace(StringTable.Get(1795900048), userName);
		body = body.Replace(StringTable.Get(1795904680), message_text);
		body = body.Replace(StringTable.Get(1795900129), now.ToString());
		string error_text = string.Empty;
		ReportWriter writer = new ReportWriter(configPath);
		try
		{
			writer.SendMail(ref db, email, string.Empty, StringTable.Get(1795900158) + now, body, ref error_text);
		}
		catch (Exception ex)
		{
			Logger errorLogger = new Logger(configPath);
			errorLogger.WriteEntry(ref db, StringTable.Get(1795900104) + ex.Message, entryId, string.Empty);
		}
	}
}
