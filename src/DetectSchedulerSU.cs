/*
 * Reads the scheduler's registry settings under HKLM and decides whether to randomize the
 * scheduled run time, then mirrors the chosen time into the install's default.reg file (and
 * Start.reg on a first install). Main runs four detection methods in a fixed order, then picks one
 * action from their results: nothing, a monthly or weekly minute randomization, or a RunAt
 * reformat. The methods share instance fields: the log writer, the chosen day, hour and minute,
 * the formatted newRunAtTime and installDir, which the detection and randomizing steps set for the
 * file rewriters to read. Every step catches its own exceptions and logs them, so Main never sees
 * a failure and returns only 0 or 99.
 */
using System;

namespace DetectSchedulerSetting
{
	/// <summary>
	/// Detects the scheduler settings of System Update and randomizes the run time.
	/// </summary>
	public class DetectSchedulerSU
	{
		
        /// <summary>
        /// Log file opened relative to the working directory when the object is built; every path
        /// through Main ends in CleanUp, which must be the last call because later writes would
        /// fail on a closed writer.
        /// </summary>
        System.IO.StreamWriter sw = new System.IO.StreamWriter("DetectSU.txt");
        
        //Keys
        readonly string policy = @"software\policies\evritra\scheduler\tasks\system update";
        readonly string helpcenter = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\General";
        readonly string scheduler = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler";
        readonly string schedulerTask = @"SOFTWARE\Evritra\Scheduler\Tasks\System Update";
        readonly string systemUpdate = @"SOFTWARE\Evritra\System Update";

        //Default settings
        int day = 1;
        /// <summary>
        /// Defaults used when nothing overrides them; minute 0 with hour 11 matches newRunAtTime
        /// "11:00".
        /// </summary>
        int hour = 11;
        int minute = 0;
        string newRunAtTime = "11:00";
        string installDir = String.Empty;
        /// <summary>
        /// One shared generator for all random picks, so the day, hour and minute in SetScheduler
        /// come from one seeded sequence.
        /// </summary>
        System.Random rd = new System.Random();
		
		[STAThread]
		public static int Main(string[] args)
		{	
			//To randomize the Minute in the System Update scheduler.
			DetectSchedulerSU detect = new DetectSchedulerSU();
			

			// All four checks run before any branch, so even on a first install the later checks
			// still execute and log; FirstInstall must come first because it may create the
			// scheduler settings that FindReplacableDate then reads.
			bool bFirstInstall = detect.FirstInstall();
			bool bHasPolicy = detect.FindPolicySetting();
			bool bHelpCenterSch = detect.FindHelpCenter();
			// Status 3 (other frequency) or 99 (unreadable) matches none of the branches below and
			// falls through to UpdateTime, as does any case with a policy or outside the help
			// center.
			int nSchSettingStatus = detect.FindReplacableDate();
				
			//First install and set the scheduler options
			if (bFirstInstall)
			{
				detect.CleanUp();
				return 99;
			}
			
			// No Policy has found and running in help center, install packages from SU website, or LDU PKG file, or the install has not run before.
			if( (! bHasPolicy) && (bHelpCenterSch) && (nSchSettingStatus == 0))
			{
				detect.CleanUp();
				return 0;
			}

			// No Policy has found and running in help center and the settings is at fixed date.
			if((!bHasPolicy) && (bHelpCenterSch) && (nSchSettingStatus == 1))
			{
				detect.RandomizeMinuteMonthly();
				detect.CleanUp();
				return 99;
			}

			// No Policy has found and running in help center and the settings is weekly.
			if((!bHasPolicy) && (bHelpCenterSch) && (nSchSettingStatus == 2))
			{
				detect.RandomizeMinuteWeekly();
				detect.CleanUp();
				return 99;
			}
						
			//Policy found, update the Runat time as the new runat time change in scheduler settings UI.
			detect.UpdateTime();
			detect.CleanUp();
			return 99;		
		}
		
		/// <summary>
		/// Flushes and closes the log; called exactly once on each return path of Main.
		/// </summary>
		private void CleanUp()
		{
			if(sw != null)
			{
				sw.Flush();
	            sw.Close();
			}
		}
		
		/// <summary>
		/// Normalizes RunAt to hour:minute form, e.g. "14" becomes "14:00" and is written back,
		/// while "14:30" is kept as is; then only the RunAt line of default.reg is rewritten,
		/// leaving RunOn untouched.
		/// </summary>
		private void UpdateTime()
		{
			try
			{
				
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( scheduler, true );
			
				// A missing key or value throws here (null reference) and is caught below, so
				// nothing is written in that case.
				string runattime = (string) key.GetValue("RunAt");
				if ( (runattime.IndexOf(":")) < 0 )
				{
					newRunAtTime = runattime + ":00";
					key.SetValue("RunAt", newRunAtTime);
				}
				else
				{
					newRunAtTime = runattime;
				}
				key.Close();
				this.UpdateDefaultRegRunAt();
				
				sw.WriteLine("Get scheduled day and hour from registry, RunAt = " + runattime);
			}
			catch(Exception e)
			{
				sw.WriteLine("An error is occurred when updating default.reg or updating registry, error message: " + e.Message);
			}
		}
		
		/// <summary>
		/// Treats a missing scheduler settings key as a first install; in that case it randomizes
		/// day, hour and minute, formats newRunAtTime, rewrites RunOn and RunAt in default.reg and
		/// copies it to Start.reg.
		/// </summary>
		private bool FirstInstall()
		{
			//
			//  return true -- first to install the SU and scheduler need to set the Day, Hour and Minute.
			//  return false -- scheduler settings have been set
			//
			
			bool result = false;
			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(scheduler);
				
				//If there is no scheduler settings key, that means first to install the SU. Need to set random time
				if ( key == null)
				{
					this.SetScheduler();
					// Pads only the minute: hour 9, minute 5 gives "9:05"; hour 14, minute 37
					// gives "14:37".
					if (minute.ToString().Length < 2)
					{
						newRunAtTime = hour.ToString() + ":0" + minute.ToString();
					}
					else
					{
						newRunAtTime = hour.ToString() + ":" + minute.ToString();
					}
					// UpdateDefaultReg sets installDir, which UpdateStartReg relies on, so these
					// two calls must stay in this order.
					this.UpdateDefaultReg();
					this.UpdateStartReg();
					result = true;
					sw.WriteLine("The installation is first time running");
				}
				else
				{
					result = false;
				}
			}
			catch (System.Exception exception)
			{
				sw.WriteLine("an error in detect first installation, error message: " + exception.Message);
				result = false;
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
			sw.WriteLine("the flag of first install is: " + result);
			return result;
		}
		
		/// <summary>
		/// True only when the policy key exists; an exception opening it is logged and counted as
		/// no policy.
		/// </summary>
		private bool FindPolicySetting()
		{
			//
			//  return true : find SU in LCS and LEA
			//  return faulse : SU doesn't be found in LCS and LEA
			//
			bool result = false;
			Microsoft.Win32.RegistryKey policyKey = null;
			
			try
			{
				policyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(policy);
				
				if ( policyKey != null)
				{
					sw.WriteLine("Find policies from: " + policy);
					result = true;
				}
				else
				{
					sw.WriteLine("Can't find policies from: " + policy);
				}
			}
			catch (Exception exception)
			{
				sw.WriteLine("An error is occured in searching policies: " + exception.Message);
				
				result = false;
			}
			finally
			{
				if (policyKey != null)
				{
					policyKey.Close();
				}
			}
			return result;
		}
		
        /// <summary>
        /// True when a value named repositorymode, or any value whose name starts with
        /// repositorylocation, equals SUPPORTCENTER ignoring case; the loop stops at the first
        /// match.
        /// </summary>
        private bool FindHelpCenter()
        {
        	//
        	//  Return Value:
			//  true   - The install is running in SU help center
			//  false  - The install is running in other place except the SU help center
			//  E.g. The install is running in ClientSecurity, DDRT...
			//
			
			bool result = false;
			
			string repositorymode = "repositorymode";
			string repositorylocation = "repositorylocation";
			string target = "SUPPORTCENTER";
			
			Microsoft.Win32.RegistryKey key = null;
			
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(helpcenter);
				
				// If the General key is absent, key is null and this throws; the catch turns that
				// into false.
				string[] names = key.GetValueNames();
				
				foreach(string name in names)
				{
					if (name.ToLower() == repositorymode)
					{
						// A non-string value makes this cast throw, which also ends the search
						// with false.
						string value = (string) key.GetValue(name);
						
						//Compare case insensitively
						if (value.ToUpper() == target)
						{
							sw.WriteLine("Find help center from: " + key.Name);
							result = true;
							break;
						}
					}
					else if (name.ToLower().StartsWith(repositorylocation))
					{
						string value = (string) key.GetValue(name);
						
						//Compare case insensitively
						if (value.ToUpper() == target)
						{
							sw.WriteLine("Find help center from: " + key.Name);
							result = true;
							break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				sw.WriteLine("An error is occured in searching help center: " + exception.Message);
				
				result = false;
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Only a monthly schedule still at the UI defaults (RunOn "1", RunAt "11" or "11:00") with
		/// NotifyOptions "notify" returns 0; any other monthly setup returns 1.
		/// </summary>
		private int FindReplacableDate()
		{
			//
			//  Return Value:
			//  0   - means the scheduler settings have not been custom by user
			//        and notify mode is notify only(monthly).
			//  1   - means the scheduler settings  have been custom by user 
			//        or notify mode is DOWNLOAD or INSTALL(monthly)
			//  2   - means the scheduler settings is weekly.
			//  3   - means other frequency modes
			//  99  - means the scheduler settings could not be read
			//
			
			//Default values
			string hourValue = "11";
			string timeValue = "11:00";
			string dayValue = "1";
			string monthly = "monthly";
			string weekly = "weekly";
			string notify = "notify";
			
			// Stays 99 only when reading fails, e.g. a missing key or a missing Frequency or
			// NotifyOptions value throws before a status is set.
			int status = 99;
			
			Microsoft.Win32.RegistryKey key = null;
			
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(scheduler);
				
				string RunOn = (string) key.GetValue("RunOn");
				string RunAt = (string) key.GetValue("RunAt");
				string Frequency = (string) key.GetValue("Frequency");
				string NUValue = (string) key.GetValue("NotifyOptions");
				
				if (Frequency.ToLower() == monthly)
				{
					//default settings on user interface
					if (RunOn == dayValue)
					{
						if ((RunAt == hourValue) || (RunAt == timeValue))
						{
							if (NUValue.ToLower() == notify)
							{
								sw.WriteLine("scheduler settings have not been randomized before and NotifyOptions=NOTIFY.");
								status = 0;
							}
							else
							{
								sw.WriteLine("scheduler settings have been randomized before or NotifyOptions=DOWNLOAD or INSTALL.");
								status = 1;
							}
						}
						else
						{
							sw.WriteLine("scheduler settings have been randomized before or NotifyOptions=DOWNLOAD or INSTALL.");
							status = 1;							
						}
					}
					else
					{
						sw.WriteLine("scheduler settings have been randomized before or NotifyOptions=DOWNLOAD or INSTALL.");
						status = 1;
					}
				}
				else if (Frequency.ToLower() == weekly)
				{
					sw.WriteLine("Frequency mode of scheduler is weekly.");
					status = 2;					
				}
				else
				{
					sw.WriteLine("other circumstances of scheduler settings");
					status = 3;
				}
			}
			catch (Exception exception)
			{
				sw.WriteLine("An error is occured in searching scheduler settings: " + exception.Message);
				
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}	
			return status;		
		}
		
		/// <summary>
		/// Rewrites default.reg by building the whole new text in memory, replacing each line that
		/// starts (after trimming) with "RunOn" or "RunAt" by the current day and newRunAtTime, and
		/// keeping all other lines; every line is rejoined with CRLF.
		/// </summary>
		private void UpdateDefaultReg()
		{
			try
			{
				Microsoft.Win32.RegistryKey rkSU = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(systemUpdate);
				if (rkSU != null)
				{
					// installDir is stored in the field so UpdateStartReg can find the same
					// directory afterwards; if the install key is missing, the field keeps its
					// earlier value.
					installDir = (string)rkSU.GetValue("InstallationDir");
					rkSU.Close();
					if (installDir == null || installDir.Length == 0)
					{
						//default install directory
						installDir = @"C:\Program Files\Evritra\System Update\";
					}
					if ( System.IO.File.Exists( System.IO.Path.Combine(installDir, @"default\default.reg") ) )
					{
						System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.Path.Combine(installDir, @"default\default.reg"));
						System.IO.StreamWriter backWriter = new System.IO.StreamWriter(System.IO.Path.Combine(installDir, @"default\default_back.reg"));
						
						string sumsg = String.Empty;
						string tmpmsg = String.Empty;
						// Peek returns -1 at end of stream, so the loop reads every line of the
						// file.
						while (sr.Peek() >= 0)
						{
							tmpmsg = sr.ReadLine();
							if (tmpmsg.Trim().StartsWith("\"RunOn\""))
							{
								sumsg = sumsg + "\"RunOn\"=\"" + day + "\"\r\n";
							}
							else if (tmpmsg.Trim().StartsWith("\"RunAt\""))
							{
								sumsg = sumsg + "\"RunAt\"=\"" + newRunAtTime + "\"\r\n";
							}
							else
							{
								sumsg = sumsg + tmpmsg + "\r\n";
							}
						}
						
						// The new text goes to default_back.reg first; the original is deleted and
						// replaced by a copy of the backup, then the backup is removed.
						backWriter.Write(sumsg);
						backWriter.Flush();
						backWriter.Close();
						sr.Close();
						
						System.IO.File.Delete( System.IO.Path.Combine(installDir, @"default\default.reg") );
						System.IO.File.Copy(System.IO.Path.Combine(installDir, @"default\default_back.reg"), System.IO.Path.Combine(installDir, @"default\default.reg"), true);
						System.IO.File.Delete(System.IO.Path.Combine(installDir, @"default\default_back.reg"));
					}
					sw.WriteLine("update default.reg successfully ");
				}
			}
			catch (Exception exception)
			{
				sw.WriteLine("error in updating default.reg, error message: " + exception.Message);
			}
		}
		
		/// <summary>
		/// Copies the freshly rewritten default.reg over Start.reg in the install directory,
		/// overwriting any existing file.
		/// </summary>
		private void UpdateStartReg()
        {
        		if ( System.IO.File.Exists( System.IO.Path.Combine(installDir, @"default\default.reg") ) )
				{
        			System.IO.File.Copy( System.IO.Path.Combine(installDir, @"default\default.reg"), System.IO.Path.Combine(installDir, @"Start.reg"), true );
           			sw.WriteLine("update start.reg successfully");
				}
        }
        
        /// <summary>
        /// Random.Next excludes its upper bound, so hour is 1 to 22 and minute 1 to 58; any other
        /// type string returns 0.
        /// </summary>
        private int RandomGenerator(string type)
        {
        		int result = 0;
            	if ( type == "day" )
            	{
            		int dayOfMonth = DateTime.Today.Day;
            		
            		// Picks a day later in the month when possible: on the 10th the result is 11
            		// to 27, on the 24th it is 25 to 27; from the 25th on it wraps to early days,
            		// 2 to 23 through the 28th and 2 to 27 after it.
            		if ( (1 <= dayOfMonth) && (dayOfMonth < 25) )
            		{
                		result = rd.Next(dayOfMonth + 1, 28);
            		}
            		else if ( (25 <= dayOfMonth) && (dayOfMonth <= 28) )
            		{
            			result = rd.Next(2, 24);
            		}
            		else if ( (28 < dayOfMonth) && (dayOfMonth <= 31) )
            		{
            			result = rd.Next(2, 28);
            		}
            	}
            	else if ( type == "hour" )
            	{
           			result = rd.Next(1,23);
            	}
            	else if ( type == "minute" )
            	{
               		result = rd.Next(1,59);
            	}
				return result;
        }
        
		/// <summary>
		/// Writes Mode 8 and the random day, hour and minute into the scheduler task key, then runs
		/// reloadsched.exe and waits for it to exit.
		/// </summary>
		private void SetScheduler()
		{
			Microsoft.Win32.RegistryKey key = null;
			
			try
			{
				// The fields are set before the key is opened, so even if the task key is missing
				// and SetValue throws, FirstInstall still formats newRunAtTime from these values.
				day = RandomGenerator("day");
				hour = RandomGenerator("hour");
				minute = RandomGenerator("minute");
			
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( schedulerTask, true );
			
				//install task, stginst mode is 8
				key.SetValue("Mode", 8);
				key.SetValue("DayOfMonth", day);
                key.SetValue("Hour", hour);
                key.SetValue("Minute", minute);
				
				string path = @"Common Files\Evritra\Scheduler\reloadsched.exe";
				path = System.IO.Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), path);
			
				System.Diagnostics.Process proc = new System.Diagnostics.Process();
				proc.StartInfo.FileName = path;
				proc.Start();
				proc.WaitForExit();
				proc.Close();
			
				sw.WriteLine("update scheduler day = " + day + " hour = " + hour + " minute = " + minute);
			}
			catch (Exception exception)
			{
				sw.WriteLine("An error is occurred when setting scheduler, error message:  " + exception.Message);
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
		}
		
		/// <summary>
		/// For a monthly schedule: keeps the stored day by parsing RunOn into the day field, and if
		/// RunAt has no minute part, adds a random one, e.g. "11" with minute 7 becomes "11:07".
		/// </summary>
		private void RandomizeMinuteMonthly()
		{	
			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( scheduler, true );
				// Loading day from the registry is what keeps UpdateDefaultReg from writing the
				// default day 1 into the RunOn line.
				day = int.Parse((string)key.GetValue("RunOn"));
				string runattime = (string) key.GetValue("RunAt");
				if ( (runattime.IndexOf(":")) < 0 )
				{
					this.SetMinuteScheduler();
					if (minute.ToString().Length < 2)
					{
						newRunAtTime = runattime + ":0" + minute.ToString();
					}
					else
					{
						newRunAtTime = runattime + ":" + minute.ToString();
					}
					key.SetValue("RunAt", newRunAtTime);
				}
				else
				{
					newRunAtTime = runattime;
				}
				
				// Runs even when RunAt already had a minute, so default.reg is still synced to the
				// current RunOn and RunAt.
				this.UpdateDefaultReg();
			}
			catch(Exception e)
			{
				sw.WriteLine("An error is occurred when randomizing minute scheduler, error message:  " + e.Message);
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
			
		}
		
		/// <summary>
		/// Same as the monthly variant but never reads RunOn, so it uses UpdateDefaultRegRunAt;
		/// UpdateDefaultReg would write the field's default day into RunOn.
		/// </summary>
		private void RandomizeMinuteWeekly()
		{	
			Microsoft.Win32.RegistryKey key = null;
			try
			{
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( scheduler, true );
				string runattime = (string) key.GetValue("RunAt");
				if ( (runattime.IndexOf(":")) < 0 )
				{
					this.SetMinuteScheduler();
					if (minute.ToString().Length < 2)
					{
						newRunAtTime = runattime + ":0" + minute.ToString();
					}
					else
					{
						newRunAtTime = runattime + ":" + minute.ToString();
					}
					key.SetValue("RunAt", newRunAtTime);
				}
				else
				{
					newRunAtTime = runattime;
				}
				
				this.UpdateDefaultRegRunAt();
			}
			catch(Exception e)
			{
				sw.WriteLine("An error is occurred when randomizing minute scheduler, error message:  " + e.Message);
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
		}
		
		/// <summary>
		/// Randomizes only the minute in the task key and reloads the scheduler; the minute field
		/// it sets is what the callers then append to RunAt.
		/// </summary>
		private void SetMinuteScheduler()
		{
			Microsoft.Win32.RegistryKey key = null;
			
			try
			{
				minute = RandomGenerator("minute");
			
				key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( schedulerTask, true );
			
				//just to change minute settings.
				key.SetValue("Minute", minute);
				
				string path = @"Common Files\Evritra\Scheduler\reloadsched.exe";
				path = System.IO.Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), path);
			
				System.Diagnostics.Process proc = new System.Diagnostics.Process();
				proc.StartInfo.FileName = path;
				proc.Start();
				proc.WaitForExit();
				proc.Close();
			
				sw.WriteLine("update scheduler minute = " + minute);
			}
			catch (Exception exception)
			{
				sw.WriteLine("An error is occurred when setting minute scheduler, error message:  " + exception.Message);
			}
			finally
			{
				if (key != null)
				{
					key.Close();
				}
			}
		}
		
		/// <summary>
		/// Like UpdateDefaultReg, but replaces only lines starting with "RunAt" by newRunAtTime;
		/// RunOn and all other lines are copied unchanged through the same write-backup, delete,
		/// copy and delete sequence.
		/// </summary>
		private void UpdateDefaultRegRunAt()
		{
			try
			{
				Microsoft.Win32.RegistryKey rkSU = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(systemUpdate);
				if (rkSU != null)
				{
					// Also refreshes the installDir field, though only UpdateStartReg reads it and
					// that runs only on a first install.
					installDir = (string)rkSU.GetValue("InstallationDir");
					rkSU.Close();
					if (installDir == null || installDir.Length == 0)
					{
						//default install directory
						installDir = @"C:\Program Files\Evritra\System Update\";
					}
					if (System.IO.File.Exists(System.IO.Path.Combine(installDir, @"default\default.reg") ) )
					{
						System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.Path.Combine(installDir, @"default\default.reg"));
						System.IO.StreamWriter backWriter = new System.IO.StreamWriter(System.IO.Path.Combine(installDir, @"default\default_back.reg"));
						
						string sumsg = String.Empty;
						string tmpmsg = String.Empty;
						while (sr.Peek() >= 0)
						{
							tmpmsg = sr.ReadLine();
							if (!tmpmsg.Trim().StartsWith("\"RunAt\""))
							{
								sumsg = sumsg + tmpmsg + "\r\n";
							}
							else
							{
								sumsg = sumsg + "\"RunAt\"=\"" + newRunAtTime + "\"\r\n";
							}
						}
						
						backWriter.Write(sumsg);
						backWriter.Flush();
						backWriter.Close();
						sr.Close();
						
						System.IO.File.Delete(System.IO.Path.Combine(installDir, @"default\default.reg"));
						System.IO.File.Copy(System.IO.Path.Combine(installDir, @"default\default_back.reg"), System.IO.Path.Combine(installDir, @"default\default.reg"), true);
						System.IO.File.Delete(System.IO.Path.Combine(installDir, @"default\default_back.reg"));
					}
					sw.WriteLine("update default.reg successfully ");
				}
			}
			catch (Exception exception)
			{
				sw.WriteLine("error in updating default.reg, error message: " + exception.Message);
			}	
		}
	}
}
